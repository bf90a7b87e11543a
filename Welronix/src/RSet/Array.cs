/*
 * Holds an ordered list of RSetObject values in a concurrent queue. Typed Add overloads wrap plain
 * values in String, Integer, Real, Bool, Date or Data before queuing them. Count, enumeration,
 * Clone and XmlWrite all read the one shared queue field, while Remove and XmlRead replace that
 * field instead of editing it in place. XmlWrite emits an "array" element with one child per item,
 * and XmlRead rebuilds the queue from such children.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using RvXml=Welronix.Xml;

namespace Welronix.RSet
{
    public class Array : RSetObject, IEnumerable<RSetObject>
    {
        public const string Name = "array";
        public Array()
        {
        }

        public void Add(RSetObject setObject)
        {
            values.Enqueue(setObject);
        }

        public void Add(string value)
        {
            // The cast makes the call resolve to Add(RSetObject), which does the queuing.
            Add((RSetObject)new String(value));
        }
        public void Add(int value)
        {
            Add((RSetObject)new Integer(value));
        }
        public void Add(long value)
        {
            // int and long both become Integer, and float and double both become Real.
            Add((RSetObject)new Integer(value));
        }
        public void Add(double value)
        {
            Add((RSetObject)new Real(value));
        }
        public void Add(float value)
        {
            Add((RSetObject)new Real(value));
        }
        public void Add(bool value)
        {
            Add((RSetObject)new Bool(value));
        }
        public void Add(DateTime value)
        {
            Add((RSetObject)new Date(value));
        }
        public void Add(byte[] value)
        {
            Add((RSetObject)new Data(value));
        }

        /// <summary>
        /// ConcurrentQueue cannot remove a chosen item, so this rebuilds the queue from a snapshot
        /// without it. Matching is by reference, not Equals, and only one occurrence is dropped
        /// even if the same object was added twice.
        /// </summary>
        public bool Remove(RSetObject setObject)
        {
            RSetObject[] items = values.ToArray();
            ConcurrentQueue<RSetObject> kept = new ConcurrentQueue<RSetObject>();
            bool removed = false;
            for (int i = 0; i < items.Length; i++)
            {
                if (!removed && ReferenceEquals(items[i], setObject))
                {
                    removed = true;
                }
                else
                {
                    kept.Enqueue(items[i]);
                }
            }
            // Swapping the field means an enumeration already running keeps walking the old queue.
            values = kept;
            return removed;
        }

        public int Count
        {
            get { return values.Count; }
        }

        /// <summary>
        /// Enumerates a snapshot of the queue, so adding or removing items during a loop does not
        /// disturb it.
        /// </summary>
        public IEnumerator<RSetObject> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return values.GetEnumerator();
        }

        public override object Clone()
        {
            // Each item is cloned, so editing an item in the copy leaves the original's items
            // unchanged.
            Array cln = new Array();
            foreach (RSetObject item in values)
            {
                cln.Add((RSetObject)item.Clone());
            }
            return cln;
        }

        public override string XmlNodeName
        {
            get { return Name; }
        }

        public override XmlNode XmlWrite(XmlDocument doc, RvXml.XmlWriteType wt)
        {
            XmlNode node = doc.CreateElement(Name);

            foreach (var item in values)
            {
                // Every child is written with the same write type, so nested arrays recurse with
                // it.
                node.AppendChild(item.XmlWrite(doc, wt));
            }
            return node;
        }

        public override bool XmlRead(XmlNode node)
        {
            if (node.Name.Equals(Name))
            {
                // Old contents are dropped before reading, so a read where every child fails
                // leaves the array empty yet still returns true.
                values = new ConcurrentQueue<RSetObject>();
                RSetObject rsobj;
                foreach (XmlNode item in node.ChildNodes)
                {
                    RSetObject tmp = RSetObject.Create(item.Name);
                    // A child whose name Create doesn't recognise (null) or whose XmlRead fails is
                    // skipped. For example, three children with one unknown name yield a Count of
                    // 2.
                    if ((rsobj = tmp) != null && rsobj.XmlRead(item))
                    {
                        values.Enqueue(rsobj);
                    }
                }
                return true;
            }
            // Returns false when the element is not named "array", and the current items stay as
            // they were.
            return false;
        }

        protected ConcurrentQueue<RSetObject> values = new ConcurrentQueue<RSetObject>();
    }
}
