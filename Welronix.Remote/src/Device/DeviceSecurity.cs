/*
 * Records a device's security state as tri-state integers (-1 unknown, 0 false, positive true), a
 * minimum passcode length, two enum statuses and an update time. XML uses one child element per
 * field and maps the tri-states to "True", "False" or empty text through GetXmlString and back
 * through GetXmlValue. Equals, GetHashCode and Update cover only the seven state fields, so
 * Updated and StorageId never affect comparison and Update leaves them unchanged. StorageId is not
 * written to XML.
 */
using System;
using System.Xml;

namespace Welronix.Remote.Device
{
    public class DeviceSecurity : ICloneable, Welronix.Xml.IXmlReadWrite
    {
        public const string XMLNODENAME = "security";

        public long Updated { get; set; }
        public long StorageId { get; set; }
        public int Rooted { get; set; }
        public int SideLoadingApps { get; set; }
        public int DeviceAdmin { get; set; }
        public int EncryptionEnabled { get; set; }
        public int PasscodeMinLength { get; set; }
        public Welronix.DeviceInfo.PasscodeStatus PasscodeStatus { get; set; }
        public Welronix.DeviceInfo.DeviceEncryption HardwareEncryption { get; set; }

        /// <summary>
        /// Starts each tri-state and the passcode length at -1 so that values not yet reported read
        /// as unknown.
        /// </summary>
        public DeviceSecurity()
        {
            this.Updated = 0;
            this.StorageId = 0;
            this.Rooted = -1;
            this.SideLoadingApps = -1;
            this.DeviceAdmin = -1;
            this.EncryptionEnabled = -1;
            this.PasscodeMinLength = -1;
            this.PasscodeStatus = Welronix.DeviceInfo.PasscodeStatus.NONE;
            this.HardwareEncryption = Welronix.DeviceInfo.DeviceEncryption.NONE;
        }

        public DeviceSecurity(long storageId, int rooted, int sideloadingapps, int deviceadmin, int encryptionenabled, int passcodeminlength,
            Welronix.DeviceInfo.PasscodeStatus passcodestatus, Welronix.DeviceInfo.DeviceEncryption hardwareencryption, long updated)
        {
            this.StorageId = storageId;
            this.Rooted = rooted;
            this.SideLoadingApps = sideloadingapps;
            this.DeviceAdmin = deviceadmin;
            this.EncryptionEnabled = encryptionenabled;
            this.PasscodeMinLength = passcodeminlength;
            this.PasscodeStatus = passcodestatus;
            this.HardwareEncryption = hardwareencryption;
            this.Updated = updated;
        }

        /// <summary>
        /// Positive values all map to "True", so 7 is written as "True" and read back as 1; any
        /// negative value maps to empty text.
        /// </summary>
        public static string GetXmlString(int val)
        {
            string ret = "";
            if (val == 0)
            {
                ret = "False";
            }
            else if (val > 0)
            {
                ret = "True";
            }
            return ret;
        }

        /// <summary>
        /// Case-insensitive, so "TRUE" gives 1; anything else, including empty text, gives -1. A
        /// null argument would throw because Equals is called on it.
        /// </summary>
        public static int GetXmlValue(string val)
        {
            int ret = -1;
            if (val.Equals("false", System.StringComparison.CurrentCultureIgnoreCase))
            {
                ret = 0;
            }
            else if (val.Equals("true", System.StringComparison.CurrentCultureIgnoreCase))
            {
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Does not run the parameterless constructor, so fields start at 0 rather than -1 before
        /// XmlRead sets every field except StorageId.
        /// </summary>
        public DeviceSecurity(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new System.Exception("Failed to read XmlNode!");
            }
        }

        #region IXmlReadWrite
        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            XmlElement ret = doc.CreateElement(XMLNODENAME);
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, ret, "rooted", GetXmlString(this.Rooted));
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, ret, "sideloadingapps", GetXmlString(this.SideLoadingApps));
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, ret, "deviceadmin", GetXmlString(this.DeviceAdmin));
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, ret, "encryptionenabled", GetXmlString(this.EncryptionEnabled));
            // An unknown length of -1 is written as empty text rather than as a number.
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, ret, "passcodeminlength", PasscodeMinLength > -1 ? PasscodeMinLength.ToString() : "");
            // Enums are written as their integer values, which XmlRead casts back.
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, ret, "passcodestatus", ((int)this.PasscodeStatus).ToString());
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, ret, "hardwareencryption", ((int)this.HardwareEncryption).ToString());
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, ret, "updated", this.Updated.ToString());
            return ret;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                this.Rooted = GetXmlValue(Welronix.Xml.XmlHelper.GetElementInnerText(node, "rooted", ""));
                this.SideLoadingApps = GetXmlValue(Welronix.Xml.XmlHelper.GetElementInnerText(node, "sideloadingapps", ""));
                this.DeviceAdmin = GetXmlValue(Welronix.Xml.XmlHelper.GetElementInnerText(node, "deviceadmin", ""));
                this.EncryptionEnabled = GetXmlValue(Welronix.Xml.XmlHelper.GetElementInnerText(node, "encryptionenabled", ""));
                this.PasscodeMinLength = Welronix.Xml.XmlHelper.GetElementInnerTextAsInt(node, "passcodeminlength", -1);
                // A missing value falls back to 0 before the cast to the enum.
                this.PasscodeStatus = (Welronix.DeviceInfo.PasscodeStatus)Welronix.Xml.XmlHelper.GetElementInnerTextAsInt(node, "passcodestatus", 0);
                this.HardwareEncryption = (Welronix.DeviceInfo.DeviceEncryption)Welronix.Xml.XmlHelper.GetElementInnerTextAsInt(node, "hardwareencryption", 0);
                // Falls back to the current Updated value, which keeps the earlier time when
                // XmlRead runs on an existing instance.
                this.Updated = Welronix.Xml.XmlHelper.GetElementInnerTextAsLong(node, "updated", this.Updated);
                return true;
            }
            return false;
        }
        #endregion

        #region ICloneable
        public object Clone()
        {
            return new DeviceSecurity(this.StorageId, this.Rooted, this.SideLoadingApps, this.DeviceAdmin, this.EncryptionEnabled, this.PasscodeMinLength,
                this.PasscodeStatus, this.HardwareEncryption, this.Updated);
        }
        #endregion

        /// <summary>
        /// The argument must not be null; Updated and StorageId are left as they are.
        /// </summary>
        public void Update(DeviceSecurity s)
        {
            this.Rooted = s.Rooted;
            this.SideLoadingApps = s.SideLoadingApps;
            this.DeviceAdmin = s.DeviceAdmin;
            this.EncryptionEnabled = s.EncryptionEnabled;
            this.PasscodeMinLength = s.PasscodeMinLength;
            this.PasscodeStatus = s.PasscodeStatus;
            this.HardwareEncryption = s.HardwareEncryption;
        }

        public override bool Equals(object obj)
        {
            DeviceSecurity compare = obj as DeviceSecurity;

            if (     compare != null
                 &&           Rooted == compare.Rooted
                 &&  SideLoadingApps == compare.SideLoadingApps
                 &&      DeviceAdmin == compare.DeviceAdmin
                 && EncryptionEnabled == compare.EncryptionEnabled
                 &&  PasscodeMinLength == compare.PasscodeMinLength
                 &&     PasscodeStatus == compare.PasscodeStatus
                 &&  HardwareEncryption == compare.HardwareEncryption)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Built from the same seven fields Equals compares, so equal instances hash alike; the
            // enums enter the string by name.
            return (int)Welronix.Checksum.Crc32.GetStringCRC32(String.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", Rooted, SideLoadingApps, DeviceAdmin, EncryptionEnabled, PasscodeMinLength, PasscodeStatus, HardwareEncryption), System.Text.Encoding.UTF8);
        }
    }
}
