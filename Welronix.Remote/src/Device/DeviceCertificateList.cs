/*
 * Specialises the checksum-keyed device item list for DeviceCertificate entries, adding a lookup
 * by issuer, subject and expiry and a typed copy.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.Util;

namespace Welronix.Remote.Device
{

    /// <summary>
    /// List representing a collection of DeviceCertificate
    /// </summary>
    public class DeviceCertificateList : DeviceItemList<DeviceCertificate>
    {
        public static string XMLNODENAME = "certs";

        public DeviceCertificateList() { }        

        public DeviceCertificateList(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new System.Exception("Failed to read XmlNode!");
            }
        }

        /// <summary>
        /// Needs only one of issuer or subject to have content, and the expiry is part of the key,
        /// so a certificate with the same names but a different expiry is not found; otherwise
        /// returns null.
        /// </summary>
        public DeviceCertificate Get(string issuer, string subject, long expires)
        {
            DeviceCertificate cert = null;
            if (StringUtil.HasContent(issuer) || StringUtil.HasContent(subject))
            {
                uint checksum = DeviceCertificate.CalculateChecksum(issuer, subject, expires);
                lock (collection)
                {
                        
                    collection.TryGetValue(checksum, out cert);   
                }
            }
            return cert;
        }

        #region IXmlReadWrite
        public override string XmlNodeName { get { return XMLNODENAME; } }
        #endregion

        #region ICloneable
        /// <summary>
        /// As with the application list, a checksum of 0 yields an empty clone, and otherwise the
        /// new dictionary shares the same certificate objects.
        /// </summary>
        public override object Clone()
        {
            DeviceCertificateList result = new DeviceCertificateList();
            if (this.checksum > 0)
            {
                result.collection = new Dictionary<uint, DeviceCertificate>(this.collection);
                result.checksum = this.checksum;
            }
            return result;
        }
        #endregion
    }

}
