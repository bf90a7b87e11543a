/*
 * Keeps a count through its base Counter and also records each counted message as a pair of
 * timestamp and message name. Add appends a pair under a lock on the list and then calls
 * Increment. List hands out a copy of the pairs. The pairs are saved alongside the base state in
 * two forms: binary serialization uses a "list" value, and XML uses a "list" element holding "msg"
 * children with time and name attributes. XmlRead clears the pairs and rebuilds them from those
 * children.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.Collection;
using Welronix.Xml;

namespace Welronix.Remote
{
    [Serializable]
    public class MessageCounter : Counter, IXmlReadWrite, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Pairs are kept in insertion order as (file-time timestamp, message name), and every
        /// access locks on this list object.
        /// </summary>
        protected List<Pair<long, string>> list = new List<Pair<long, string>>();

        /// <summary>
        /// The base restores the Counter state first; the pairs then come from the "list" key that
        /// GetObjectData writes.
        /// </summary>
        protected MessageCounter(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            list = (List<Pair<long, string>>)info.GetValue("list", typeof(List<Pair<long, string>>));
        }
        
		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter=true)]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("list", list);
        }

        public MessageCounter(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Throws when XmlRead returns false, for example when the base rejects the node.
        /// </summary>
        public MessageCounter(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        public Pair<long, string>[] List
        {
            get
            {
                Pair<long, string>[] result;
                lock (list)
                {
                    // The copy is taken under the lock, so callers can iterate it while other
                    // threads keep adding, and changing the array leaves the counter untouched.
                    result = list.ToArray();
                }
                return result;
            }
            
        }

        public void Add(string msgName)
        {
            // The timestamp is the current time as a Windows file time, the same long form that
            // the timed overload and XmlWrite use.
            Add(DateTime.Now.ToFileTime(), msgName);
        }

        public void Add(long time, string msgName)
        {
            lock (list)
            {
                list.Add(new Pair<long, string>(time, msgName));
            }
            // Increment runs after the lock is released, so the list and the count are updated in
            // two separate steps.
            Increment();
        }

        public override string XmlNodeName
        {
            get { return "mcounter"; }
        }

        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode node = base.XmlWrite(doc, wt);
            // The "list" element is appended even when there are no pairs, which gives XmlRead an
            // empty element to find.
            XmlElement lnode = XmlHelper.AppendElement(doc, node, "list");
            lock (list)
            {
                foreach (Pair<long, string> p in list)
                {
                    XmlElement item = XmlHelper.AppendElement(doc, lnode, "msg");
                    XmlHelper.AppendAttribute(doc, item, "time", p.First.ToString());
                    XmlHelper.AppendAttribute(doc, item, "name", p.Second);
                }
            }
            return node;
        }

        public override bool XmlRead(XmlNode node)
        {
            if (base.XmlRead(node))
            {
                lock (list)
                {
                    // Clearing first means a read replaces the pairs rather than appending to
                    // them; they are cleared even when the node has no "list" element.
                    list.Clear();
                    XmlNode lnode = node.SelectSingleNode("list");
                    if (lnode != null && lnode.ChildNodes != null && lnode.ChildNodes.Count > 0)
                    {
                        // Every child is treated as a message entry. A time that is not an integer
                        // makes long.Parse throw out of XmlRead, leaving only the pairs read so
                        // far.
                        foreach (XmlNode child in lnode.ChildNodes)
                        {
                            long time = long.Parse(XmlHelper.GetAttribute(child, "time"));
                            string name = XmlHelper.GetAttribute(child, "name");
                            list.Add(new Pair<long, string>(time, name));
                        }
                    }
                }
                return true;
            }
            // The base rejected the node, so the pairs are left as they were.
            return false;
        }
    }
}
