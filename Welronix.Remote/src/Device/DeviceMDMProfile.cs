/*
 * Models the MDM profiles reported for a device and the configurations each profile holds, and
 * converts both to and from XML. Each class computes a CRC-based checksum when constructed, after
 * every field is set and, for a profile, after all its configurations are loaded. A profile's
 * checksum folds in its configurations' checksums, and profile equality and hashing rest on that
 * checksum alone. Two XML shapes are read: the attribute-based form that XmlWrite produces and
 * XmlRead consumes, and a client form built from child elements, which CreateFromClientXML
 * handles. ReadConfigurationsFromXml and WriteConfigurationsToXml move a bare configuration list
 * through a "configurations" root element.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using Welronix.Util;
using Welronix.Xml;
using Welronix.Checksum;

namespace Welronix.Remote.Device
{
    public class DeviceMDMProfileConfiguration : IXmlReadWrite, ICloneable
    {
        public const string XMLNODENAME = "mdmprofileconfig";

        public string Name { get; set; }
        public string Description{ get; set; }
        public string Organization{ get; set; }
        public string Version { get; set; }
        public string ProfileId { get; set; }
        public string ProfileType { get; set; }
        /// <summary>
        /// Computed once by the constructors; changing Name, ProfileId, ProfileType or Version
        /// through their setters afterwards does not recompute it.
        /// </summary>
        public int Checksum {get;set;}
  
        private DeviceMDMProfileConfiguration()
        {
        }

        public DeviceMDMProfileConfiguration(string name, string profileId, string profileType, string description, string organization, string version)
        {
            // Every text argument goes through NotNull before it is stored, and the checksum below
            // is then taken from the stored values.
            this.Name = name.NotNull();
            this.ProfileId = profileId.NotNull();
            this.ProfileType = profileType.NotNull();
            this.Version = version.NotNull();
            this.Description = description.NotNull();
            this.Organization = organization.NotNull();
            Checksum = GetChecksum(this);
        }

        public DeviceMDMProfileConfiguration(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
            // Must run after XmlRead, because the checksum is taken from the fields XmlRead has
            // just filled.
            this.Checksum = GetChecksum(this);
        }

        /// <summary>
        /// Only Name, ProfileId, ProfileType and Version feed the CRC; Description and Organization
        /// do not. For example, name "A", id "p1", type "t" and version "2" hash the UTF-8 bytes of
        /// "A_p1_t_2". The unsigned CRC is then converted to int, so in the default unchecked
        /// context values of 2^31 and above come out negative.
        /// </summary>
        public static int GetChecksum(DeviceMDMProfileConfiguration c)
        {
            return (int)Crc32.GetStringCRC32(string.Format("{0}_{1}_{2}_{3}", 
                c.Name, 
                c.ProfileId,
                c.ProfileType,
                c.Version), Encoding.UTF8);
        }


        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement ne = doc.CreateElement(XMLNODENAME);
            // Name, profile id, type and version are attributes, while description and
            // organization are child elements, and XmlRead reads each back from the same place.
            XmlHelper.AppendAttribute(doc, ne, "name", this.Name);
            XmlHelper.AppendAttribute(doc, ne, "pid", this.ProfileId);
            XmlHelper.AppendAttribute(doc, ne, "ptype", this.ProfileType);
            XmlHelper.AppendAttribute(doc, ne, "version", this.Version);
            XmlHelper.AppendElementInnerText(doc, ne, "description", this.Description);
            XmlHelper.AppendElementInnerText(doc, ne, "organization", this.Organization);
            return ne;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                this.Name = XmlHelper.GetAttribute(node, "name");
                this.ProfileId = XmlHelper.GetAttribute(node, "pid");
                this.ProfileType = XmlHelper.GetAttribute(node, "ptype");
                this.Version = XmlHelper.GetAttribute(node, "version");
                this.Description = XmlHelper.GetElementInnerText(node, "description");
                this.Organization = XmlHelper.GetElementInnerText(node, "organization");

                return true;
            }

            return false;
        }
        #endregion

        #region ICloneable Members

        /// <summary>
        /// Goes through the public constructor, so the copy's checksum is recomputed from the same
        /// four fields and matches the original's.
        /// </summary>
        public object Clone()
        {
            return new DeviceMDMProfileConfiguration(Name, ProfileId, ProfileType, Description, Organization, Version);
        }
        #endregion
    }

    public class DeviceMDMProfile : IXmlReadWrite, ICloneable
    {
        public const string XMLNODENAME = "mdmprofile";

        /// <summary>
        /// Identifies profile attributes
        /// </summary>
        public int StorageId { get; set; }

        /// <summary>
        /// Unique profile identifier
        /// </summary>
        public string ProfileId { get; private set; }

        /// <summary>
        /// Human reabable name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// App store assigned Unique Identifier
        /// </summary>
        public string UniqueId { get; private set; }
        public string Version { get; private set; }
        public DeviceMDMProfileAttributes Attributes { get; private set; }
        /// <summary>
        /// Never null: the private and public constructors both assign a list, and the XmlNode
        /// constructor chains to the private one.
        /// </summary>
        public List<DeviceMDMProfileConfiguration> Configurations { get; private set; }
        public string Description { get; private set; }
        public string Organization { get; private set; }
        public DateTime Expires { get; private set; }

        /// <summary>
        /// The high 32 bits hold the configurations' summed checksums and the low 32 bits the
        /// profile's own CRC; see GetChecksum.
        /// </summary>
        public long Checksum { get; private set; }

        private DeviceMDMProfile()
        {
            // to ensure configurations always get initialized
            Configurations = new List<DeviceMDMProfileConfiguration>();
        }

        public DeviceMDMProfile(int storageId, 
            string uniqueId,
            string name, 
            string profileId,
            string version, 
            string description, 
            string organization,
            DeviceMDMProfileAttributes attr,
            List<DeviceMDMProfileConfiguration> configurations,
            DateTime expires)
        {
            this.Name = name.NotNull();
            this.StorageId = storageId;
            this.UniqueId = uniqueId;
            this.ProfileId = profileId.NotNull();
            this.Version = version.NotNull();
            this.Description = description.NotNull();
            this.Organization = organization.NotNull();
            this.Attributes = attr;
            // The list itself is copied, so later changes to the caller's list don't reach this
            // profile, but the configuration objects in it are shared.
            this.Configurations = configurations != null ? new List<DeviceMDMProfileConfiguration>(configurations) : new List<DeviceMDMProfileConfiguration>();
            this.Expires = expires;
            Checksum = GetChecksum(this);
        }

        /// <summary>
        /// Chains to the private constructor so Configurations exists before XmlRead adds to it,
        /// and the checksum is computed only after the configurations are loaded.
        /// </summary>
        public DeviceMDMProfile(XmlNode node) : this()
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
            Checksum = GetChecksum(this);
        }

        /// <summary>
        /// Description, Expires and StorageId play no part, so profiles that differ only in these
        /// have the same checksum and compare equal.
        /// </summary>
        public static long GetChecksum(DeviceMDMProfile p)
        {
            // Attributes enters through the enum's ToString, so its text form feeds the CRC rather
            // than its raw integer.
            uint chk1 = Crc32.GetStringCRC32(string.Format("{0}_{1}_{2}_{3}_{4}_{5}",
                p.UniqueId,
                p.Name,
                p.ProfileId,
                p.Version,
                p.Organization,
                p.Attributes.ToString()), Encoding.UTF8);

            // sum all config checksums
            long chk2 = 0;
            foreach (DeviceMDMProfileConfiguration c in p.Configurations)
            {
                // Each configuration checksum is an int, so negative ones subtract from the sum,
                // and the order of configurations doesn't change the result.
                chk2 += c.Checksum;
            }

            // Casting through uint keeps the sum's low 32 bits, and the shift moves them into the
            // high half, leaving the low half for chk1. For example, configurations with checksums
            // 5 and 7 and a chk1 of 16 give (12 << 32) + 16 = 51539607568. With no configurations
            // the result equals chk1.
            return (((long)(uint)chk2) << 32) + chk1;
        }

        public override string ToString()
        {
            return string.Format("{0}({1})", Name, ProfileId);
        }

        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement ne = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, ne, "name", this.Name);
            XmlHelper.AppendAttribute(doc, ne, "uid", this.UniqueId);
            XmlHelper.AppendAttribute(doc, ne, "pid", this.ProfileId);
            XmlHelper.AppendAttribute(doc, ne, "version", this.Version);
            // Attributes is written as its integer value, and XmlRead casts that integer back.
            XmlHelper.AppendAttribute(doc, ne, "attributes", ((int)this.Attributes).ToString());
            // Expires is stored as a Windows file time, counted in 100-nanosecond intervals.
            // XmlRead turns it back with FromFileTime, which returns local time. A value earlier
            // than the file-time epoch makes ToFileTime throw.
            XmlHelper.AppendAttribute(doc, ne, "expires", this.Expires.ToFileTime().ToString());
            XmlHelper.AppendElementInnerText(doc, ne, "description", this.Description);
            XmlHelper.AppendElementInnerText(doc, ne, "organization", this.Organization);
            // The configurations container is written even for an empty list.
            XmlNode nodeConfigurations = XmlHelper.AppendElement(doc, ne, "configurations");
            foreach (DeviceMDMProfileConfiguration c in this.Configurations)
            {
                nodeConfigurations.AppendChild(c.XmlWrite(doc, wt));
            }
            return ne;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                this.Name = XmlHelper.GetAttribute(node, "name");
                this.UniqueId = XmlHelper.GetAttribute(node, "uid");
                this.ProfileId = XmlHelper.GetAttribute(node, "pid");
                this.Version = XmlHelper.GetAttribute(node, "version");
                this.Attributes = (DeviceMDMProfileAttributes)XmlHelper.GetAttributeAsInt(node, "attributes", 0);
                // When the attribute is missing, the fallback 0 is passed, so Expires becomes the
                // start of the file-time epoch in local time.
                this.Expires = DateTime.FromFileTime(XmlHelper.GetAttributeAsLong(node, "expires", 0));
                this.Description = XmlHelper.GetElementInnerText(node, "description");
                this.Organization = XmlHelper.GetElementInnerText(node, "organization");

                XmlNode nodeConfigurations = XmlHelper.GetElement(node, "configurations");
                // Each child of the configurations element is handed to the configuration
                // constructor, which throws for any child not named "mdmprofileconfig" and so
                // aborts the whole read.
                if (nodeConfigurations != null && nodeConfigurations.HasChildNodes)
                {
                    foreach (XmlNode c in nodeConfigurations.ChildNodes)
                    {
                        this.Configurations.Add(new DeviceMDMProfileConfiguration(c));
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Read device MDM profile configurations
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static List<DeviceMDMProfileConfiguration> ReadConfigurationsFromXml(string xml)
        {
            List<DeviceMDMProfileConfiguration> ret = new List<DeviceMDMProfileConfiguration>();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Only "mdmprofileconfig" elements directly under a root element named
            // "configurations" are picked up. Any other root gives an empty list, and malformed
            // input makes LoadXml throw.
            XmlNodeList nl = doc.SelectNodes("/configurations/" + DeviceMDMProfileConfiguration.XMLNODENAME);
                if (nl != null && nl.Count > 0)
            {
                foreach (XmlNode n in nl)
                {
                    ret.Add(new DeviceMDMProfileConfiguration(n));
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns XML representation of MDM profile configurations
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static string WriteConfigurationsToXml(List<DeviceMDMProfileConfiguration> list)
        {
            // Produces a "configurations" root with one child per entry, in list order, which is
            // the shape ReadConfigurationsFromXml selects; a null list throws.
            XmlDocument d = new XmlDocument();
            XmlNode rootNode = d.CreateElement("configurations");
            foreach (DeviceMDMProfileConfiguration c in list)
            {
                rootNode.AppendChild(c.XmlWrite(d, XmlWriteType.All));
            }
            // The root is never attached to the document, but OuterXml still serializes it
            // together with its children.
            return rootNode.OuterXml;
        }

        /// <summary>
        /// Reads the client form, where every field is a child element with longer names such as
        /// uniqueid and profileid, rather than the attributes XmlRead uses; the name of node itself
        /// is not checked.
        /// </summary>
        public static DeviceMDMProfile CreateFromClientXML(XmlNode node)
        {
            DeviceMDMProfile dmp = new DeviceMDMProfile();

            dmp.Name = XmlHelper.GetElementInnerText(node, "name").NotNull();
            dmp.UniqueId = XmlHelper.GetElementInnerText(node, "uniqueid").NotNull();
            dmp.ProfileId = XmlHelper.GetElementInnerText(node, "profileid").NotNull();
            dmp.Version = XmlHelper.GetElementInnerText(node, "version").NotNull();
            dmp.Description = XmlHelper.GetElementInnerText(node, "description").NotNull();
            dmp.Organization = XmlHelper.GetElementInnerText(node, "organization").NotNull();
            dmp.Attributes = (DeviceMDMProfileAttributes)XmlHelper.GetElementInnerTextAsInt(node, "attributes", 0);
            dmp.Expires = DateTime.FromFileTime(XmlHelper.GetElementInnerTextAsLong(node, "expires", 0));
            // Relative path: configuration elements under a configurations child of node. Each one
            // is built through the public constructor, so its own checksum is ready before the
            // profile's is taken.
            XmlNodeList nodeconfigs = node.SelectNodes("configurations/configuration");
            if (nodeconfigs != null && nodeconfigs.Count > 0)
            {
                foreach (XmlNode n in nodeconfigs)
                {
                    DeviceMDMProfileConfiguration conf = new DeviceMDMProfileConfiguration(
                        XmlHelper.GetElementInnerText(n, "name").NotNull(),
                        XmlHelper.GetElementInnerText(n, "profileid").NotNull(),
                        XmlHelper.GetElementInnerText(n, "profiletype").NotNull(),
                        XmlHelper.GetElementInnerText(n, "description").NotNull(),
                        XmlHelper.GetElementInnerText(n, "organization").NotNull(),
                        XmlHelper.GetElementInnerText(n, "version").NotNull());

                    dmp.Configurations.Add(conf);
                }
            } 

            // Computed only after every configuration is added, because their checksums make up
            // the high half.
            dmp.Checksum = GetChecksum(dmp);
            return dmp;
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            return new DeviceMDMProfile(this.StorageId, this.UniqueId, this.Name, this.ProfileId, this.Version, this.Description, this.Organization, this.Attributes, this.Configurations, this.Expires);
        }

        public override bool Equals(object obj)
        {
            // A null or non-profile argument is never equal.
            DeviceMDMProfile dm = obj as DeviceMDMProfile;

            // Compares the checksum alone, so two profiles differing only in Description, Expires
            // or StorageId are equal.
            return dm != null && Checksum == dm.Checksum;
        }

        public override int GetHashCode()
        {
            // Runs CRC32 over all 8 bytes of the checksum, so both halves affect the hash; equal
            // profiles share a checksum and therefore a hash.
            return unchecked((int)Crc32.GetBytesCRC32(BitConverter.GetBytes(this.Checksum)));
        }


        #endregion
    }
}
