/*
 * Specialises the checksum-keyed device item list for DeviceApplication entries, adding a lookup
 * by id, version and profile id and a typed copy.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote.Device
{

    /// <summary>
    /// List representing a collection of DeviceApplication
    /// </summary>
    public class DeviceApplicationList : DeviceItemList<DeviceApplication>
    {
        public static string XMLNODENAME = "applications";

        public DeviceApplicationList() { }        

        public DeviceApplicationList(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new System.Exception("Failed to read XmlNode!");
            }
        }

        /// <summary>
        /// Returns null when any of the three arguments is empty or no entry is found; a hit
        /// requires a stored item whose Checksum equals the value
        /// DeviceApplication.CalculateChecksum gives for these arguments.
        /// </summary>
        public DeviceApplication Get(string id, string version, string profileid)
        {
            DeviceApplication app = null;
            if (StringUtil.HasContent(id) && StringUtil.HasContent(version) && StringUtil.HasContent(profileid))
            {
                uint checksum = DeviceApplication.CalculateChecksum(id, version, profileid);
                // Takes the same lock the base list holds while changing the dictionary.
                lock (collection)
                {
                        
                    collection.TryGetValue(checksum, out app);   
                }
            }
            return app;
        }

        #region IXmlReadWrite
        public override string XmlNodeName { get { return XMLNODENAME; } }
        #endregion

        #region ICloneable
        /// <summary>
        /// A list whose checksum is 0 clones to an empty list; otherwise the dictionary is copied,
        /// so the items themselves are shared but adding or removing entries on one list does not
        /// affect the other.
        /// </summary>
        public override object Clone()
        {
            DeviceApplicationList result = new DeviceApplicationList();
            if (this.checksum > 0)
            {
                result.collection = new Dictionary<uint, DeviceApplication>(this.collection);
                result.checksum = this.checksum;
            }
            return result;
        }
        #endregion
    }

}
