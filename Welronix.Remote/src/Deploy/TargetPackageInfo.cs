/*
 * Records how one package stands on a target: its id, name, a DeployStatus, a status text and a
 * status time stored as a Windows file-time long. It travels by binary serialization, or by its
 * own XML form of id and name attributes plus a "status" element. That element's code and time
 * attributes hold the status and time, and its text holds the status text. It can also be read
 * from the element-based form a device sends, which carries no time. XmlRead reads back exactly
 * what XmlWrite produces.
 */
using System;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;
using Welronix.Xml;
using Welronix.Remote.Device;
using Welronix.Util;
using Welronix.Serialization;


namespace Welronix.Remote.Deploy
{
    [Serializable()]
    public class TargetPackageInfo : ISerializable, IXmlReadWrite
    {
        public static string XMLNODENAME = "package";

        private string packageName;
        private string packageId;
        /// <summary>
        /// Keeps default(DeployStatus) when no constructor or reader assigns it.
        /// </summary>
        private DeployStatus status;
        /// <summary>
        /// Kept as a file time; StatusTime converts it to and from DateTime.
        /// </summary>
        private long statusTime;
        private string statusInfo = "";

        public TargetPackageInfo()
        {
        }

        public TargetPackageInfo(string id, string name, DeployStatus status, long statustime)
        {
            this.packageId = id;
            this.packageName = name;
            this.status = status;
            this.statusTime = statustime;
        }

        public TargetPackageInfo(string id, string name, DeployStatus status, string info, long time)
            :this(id, name, status, time)
        {
            this.statusInfo = info;
        }

        public TargetPackageInfo(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        #region ISerializable Members

        /// <summary>
        /// Status is stored as its name and parsed back case-sensitively, matching what
        /// GetObjectData writes. "stime" is read inside try because data without it makes GetInt64
        /// throw, and statusTime then stays 0.
        /// </summary>
        protected TargetPackageInfo(SerializationInfo info, StreamingContext context)
        {
            this.packageName = info.GetString("name");
            this.packageId = info.GetString("id");
            this.status = (DeployStatus)Enum.Parse(typeof(DeployStatus), info.GetString("scode"));
            this.statusInfo = info.GetString("sinfo");
            try
            {
                this.statusTime = info.GetInt64("stime");
            }
            catch (Exception) { }
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("name", this.packageName);
            info.AddValue("id", this.packageId);
            info.AddValue("scode", this.status.ToString());
            info.AddValue("sinfo", this.statusInfo);
            info.AddValue("stime", this.statusTime);
        }
        #endregion

        public string PackageId
        {
            get
            {
                return packageId;
            }
            set
            {
                packageId = value;
            }
        }

        public string PackageName
        {
            get
            {
                return packageName;
            }
            set
            {
                packageName = value;
            }
        }

        public DeployStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        /// <summary>
        /// FromFileTime returns local time and ToFileTime converts to UTC first. A value before the
        /// file-time epoch makes ToFileTime throw.
        /// </summary>
        public DateTime StatusTime
        {
            get
            {
                return DateTime.FromFileTime(statusTime);
            }
            set
            {
                statusTime = value.ToFileTime();
            }
        }

        public string StatusInfo
        {
            get
            {
                return statusInfo;
            }
            set
            {
                statusInfo = value;
            }
        }

        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement targetNode = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, targetNode, "id", packageId);
            XmlHelper.AppendAttribute(doc, targetNode, "name", packageName);
            // The status text becomes the inner text of the status element, and the code and time
            // go on as attributes of that element.
            XmlElement xe = XmlHelper.AppendElementInnerText(doc, targetNode, "status", statusInfo);
            XmlHelper.AppendAttribute(doc, xe, "code", this.status.ToString());
            XmlHelper.AppendAttribute(doc, xe, "time", this.statusTime.ToString());
            return targetNode;
        }
        

        /// <summary>
        /// Both the element name test and the status code parse ignore case. Returns false when the
        /// name differs or no status element exists, though id and name are already assigned by
        /// then. An unknown code makes Enum.Parse throw instead of returning false.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                packageId = XmlHelper.GetAttribute(node, "id");
                packageName = XmlHelper.GetAttribute(node, "name");

                XmlNode statusNode = node.SelectSingleNode("status");
                if (statusNode != null)
                {
                    status = (DeployStatus)Enum.Parse(typeof(DeployStatus), XmlHelper.GetAttribute(statusNode, "code"), true);
                    statusTime = XmlHelper.GetAttributeAsLong(statusNode, "time", 0);
                    statusInfo = StringUtil.NotNull(statusNode.InnerText);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This read the package info from the deviceinfo data sent from the device
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static TargetPackageInfo XmlReadFromDeviceInfo(XmlNode node)
        {
            // Any exception while parsing, such as an unknown status code, yields null. A node
            // with another name returns an empty entry rather than null. A missing status element
            // leaves status at its default and the text as initialized. statusTime always stays 0
            // in this form.
            TargetPackageInfo tpi = null;
            try
            {
                tpi = new TargetPackageInfo();
                if (node.Name.ToLower().Equals(XMLNODENAME))
                {
                    tpi.packageId = XmlHelper.GetElementInnerText(node, "id");
                    tpi.packageName = XmlHelper.GetElementInnerText(node, "name");

                    XmlNode statusNode = node.SelectSingleNode("status");
                    if (statusNode != null)
                    {
                        tpi.status = (DeployStatus)Enum.Parse(typeof(DeployStatus), XmlHelper.GetElementInnerText(statusNode, "code"), true);
                        tpi.statusInfo = XmlHelper.GetElementInnerText(statusNode, "message", "");
                    }
                }
            }
            catch (Exception)
            {
                tpi = null;
            }
            return tpi;
        }
        #endregion
    }
}
