/*
 * Stores device items in a dictionary keyed by each item's own Checksum, so a second item with the
 * same key is ignored or rejected, and keeps a list checksum that two copies can compare to see
 * whether their contents match. Each mutation locks the dictionary and then calls
 * CalculateChecksum, which sums the keys and, for DeviceApplication entries, also adds a CRC32 of
 * their attributes. Subclasses supply the XML element name and Clone. XmlRead rebuilds the
 * dictionary by creating a new T for each child element and keeping the ones that read
 * successfully.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Welronix.Xml;
using Welronix.Util;
using Welronix.Checksum;

namespace Welronix.Remote.Device
{
    /// <summary>
    /// collection of objects deriving from IDeviceItem
    /// used to sync devices across the network,
    /// fast compares on item keys by using the checksum as hash lookout
    /// </summary>
    public abstract class DeviceItemList<T> : IXmlReadWrite, IEnumerable<T>, ICloneable where T : class, IDeviceItem, new()
    {
        /// <summary>
        /// Sum of all keys plus any attribute CRCs; 0 for an empty list and after Clear.
        /// </summary>
        protected ulong checksum;
        public abstract string XmlNodeName { get; }
        public abstract object Clone();

        /// <summary>
        /// Also serves as the lock object for every member that touches the list.
        /// </summary>
        protected Dictionary<uint, T> collection = new Dictionary<uint, T>();

        public DeviceItemList() { }

        /// <summary>
        /// Constructurs a network collection from a xml node
        /// </summary>
        public DeviceItemList(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new System.Exception("Failed to read XmlNode!");
            }
        }

        public ulong Checksum { get { return this.checksum; } }
        /// <summary>
        /// Returns null rather than an empty array when the list is empty.
        /// </summary>
        public T[] ToArray()
        {
            lock (collection)
            {
                return collection.Count > 0 ? collection.Values.ToArray() : null;
            }
        }
        /// <summary>
        /// Replaces the whole content; unlike Add it neither filters invalid items nor skips
        /// duplicates, and Dictionary.Add throws ArgumentException on a second item with the same
        /// Checksum. A null array leaves the list empty.
        /// </summary>
        public void FromArray(T[] arr)
        {
            lock (collection)
            {
                collection.Clear();
                if (arr != null)
                {
                    foreach (T m in arr)
                    {
                        collection.Add(m.Checksum, m);
                    }
                }
            }
            CalculateChecksum();
        }

        public void Clear()
        {
            lock (collection)
            {
                collection.Clear();
                checksum = 0;
            }
        }
        /// <summary>
        /// Null or invalid items are ignored; for a duplicate key the stored item stays and the new
        /// one is dropped.
        /// </summary>
        public void Add(T item)
        {
            if (item != null && item.IsValid())
            {
                lock (collection)
                {
                    if (!collection.ContainsKey(item.Checksum))
                    {
                        collection.Add(item.Checksum, item);
                    }
                }
                CalculateChecksum();
            }
        }

        /// <summary>
        /// Removes by key, so any valid item with an equal Checksum removes the stored entry.
        /// </summary>
        public void Remove(T item)
        {
            if (item != null && item.IsValid())
            {
                lock (collection)
                {
                    collection.Remove(item.Checksum);
                }
                CalculateChecksum();
            }
        }

        public bool Has(T item)
        {
            if (item != null && item.IsValid())
            {
                lock (collection)
                {
                    return collection.ContainsKey(item.Checksum);
                }
            }
            return false;
        }

        public bool Diff(DeviceItemList<T> compare)
        {
            return false;
        }

        /// <summary>
        /// Serilize the list to xml
        /// </summary>
        #region IXmlReadWrite
        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement ret = doc.CreateElement(XmlNodeName);
            lock (collection)
            {
                foreach (T item in collection.Values)
                {
                    // An item whose XmlWrite throws is left out of the output and the remaining
                    // items are still written.
                    try
                    {
                        ret.AppendChild(item.XmlWrite(doc, wt));
                    }
                    catch (System.Exception )
                    {
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Serilize the list from xml
        /// </summary>
        public virtual bool XmlRead(XmlNode node)
        {
            // Only the node name is lowercased, so XmlNodeName must be lowercase to ever match.
            if (node.Name.ToLower().Equals(XmlNodeName))
            {
                lock (collection)
                {
                    collection.Clear();
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        // Each child is offered to a fresh T; children it does not recognise are
                        // skipped, and IsValid is not checked on this path.
                        T item = new T();
                        if (item.XmlRead(child))
                        {
                            if (!collection.ContainsKey(item.Checksum))
                            {
                                collection.Add(item.Checksum, item);
                            }
                        }
                    }
                }
                // Runs after the lock is released; CalculateChecksum takes the lock again itself.
                CalculateChecksum();
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Recalculate the checksum over the entire collection
        /// to check for sync
        /// </summary>
        private ulong CalculateChecksum()
        {
            lock (collection)
            {
                checksum = 0;
                // Addition makes the result independent of key order; for example keys 10 and 20
                // give 30, plus one attribute CRC for each application entry.
                foreach (uint key in collection.Keys)
                {
                    checksum += key;

                    // hack to resync network if storage content changes but app kv's are the same
                    if (collection[key] is Welronix.Remote.Device.DeviceApplication)
                    {

                        // The cast goes through object because a generic T cannot be cast straight
                        // to a class type.
                        string attribString = ((Welronix.Remote.Device.DeviceApplication)(object)(collection[key])).Attributes.ToString();
                        checksum += Crc32.GetStringCRC32(String.Format("{0}", StringUtil.NotNull(attribString).ToLower()), Encoding.UTF8);
                    
                    }
                }
            }
            return checksum;
        }

        #region IEnumerable
        /// <summary>
        /// Enumerates the live dictionary values without taking the lock, so changing the list
        /// during a foreach makes the enumerator throw InvalidOperationException.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return this.collection.Values.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }

}
