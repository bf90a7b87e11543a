/*
 * Holds usage figures for one domain, with an XML form: file count and total file size, device and
 * user counts, and monthly backup figures keyed by date. XmlWrite writes the counts as attributes,
 * adds a creation stamp, and writes each monthly entry as a child element named from the date's
 * file time. XmlRead reverses this, except for the creation stamp.
 */
using System;
using System.Collections.Generic;
using Welronix.Xml;
using System.Xml;

namespace Welronix.Remote.Storage
{
    public class StorageStats : IXmlReadWrite
    {
        public string Domain { get; set; }

        public long FileSize { get; set; }

        public long Files { get; set; }

        public long Devices { get; set; }

        public long Users { get; set; }

        /// <summary>
        /// Private so that callers go through the public constructors. Both chain to this one, so
        /// BackupMonthly is never null.
        /// </summary>
        private StorageStats()
        {
            FileSize = 0;
            Files = 0;
            Devices = 0;
            Users = 0;
            this.BackupMonthly = new Dictionary<DateTime, long>();
        }
        public StorageStats(string domain) : this()
        {
            this.Domain = domain;
        }

        public StorageStats(System.Xml.XmlNode node) : this()
        {
            if (!this.XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        public string XmlNodeName
        {
            get { return StorageStats.XMLNODENAME; }
        }
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement ele = doc.CreateElement(StorageStats.XMLNODENAME);
            XmlHelper.AppendAttribute(doc, ele, "domain", this.Domain);
            // The current local time as a Windows file time. XmlRead does not read it back.
            XmlHelper.AppendAttribute(doc, ele, "created", DateTime.Now.ToFileTime().ToString());
            XmlHelper.AppendAttribute(doc, ele, "files", this.Files.ToString());
            XmlHelper.AppendAttribute(doc, ele, "filesize", this.FileSize.ToString());
            XmlHelper.AppendAttribute(doc, ele, "devices", this.Devices.ToString());
            XmlHelper.AppendAttribute(doc, ele, "users", this.Users.ToString());
            {
                XmlNode backups_monthly = XmlHelper.AppendElement(doc, ele, "backups_monthly");
                foreach (KeyValuePair<DateTime, long> scan in this.BackupMonthly)
                {
                    // XML element names cannot start with a digit, so the file time is prefixed
                    // with "m_". ToFileTime treats a key whose Kind is not Utc as local time.
                    XmlHelper.AppendElementInnerText(doc, backups_monthly, string.Format("m_{0}", scan.Key.ToFileTime()), scan.Value.ToString());
                }
            }
            return ele;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(StorageStats.XMLNODENAME))
            {
                // Unlike the counts, the domain has no default value given here.
                this.Domain = XmlHelper.GetAttribute(node, "domain");
                this.Users = XmlHelper.GetAttributeAsLong(node, "users", 0);
                this.Devices = XmlHelper.GetAttributeAsLong(node, "devices", 0);
                this.Files = XmlHelper.GetAttributeAsLong(node, "files", 0);
                this.FileSize = XmlHelper.GetAttributeAsLong(node, "filesize", 0);
                XmlNode backups_monthly = node.SelectSingleNode("backups_monthly");
                foreach (XmlNode child in backups_monthly.ChildNodes)
                {
                    // Substring(2) strips the "m_" prefix. FromFileTime returns local time,
                    // matching how ToFileTime read the key when writing.
                    DateTime d = DateTime.FromFileTime(long.Parse(child.Name.Substring(2)));
                    // The indexer is used, so a repeated date overwrites the earlier entry, and
                    // entries already in the dictionary are kept, which merges the new data into
                    // them.
                    this.BackupMonthly[d] = long.Parse(child.InnerText);
                }
                return true;
            }
            return false;
        }

        public static string XMLNODENAME = "storagestats";

        public Dictionary<DateTime, long> BackupMonthly { get; private set; }
    }
}
