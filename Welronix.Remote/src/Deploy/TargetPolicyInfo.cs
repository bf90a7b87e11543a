/*
 * Records how one policy stands on a target: its id, name, a DeployStatus, a status text and a
 * file-time status time. Like the package entry, it is carried by binary serialization or by its
 * own XML form, whose "status" element holds the code and time as attributes and the text as
 * content. It can also be read from the element-based form a device sends. TargetDeploymentInfo
 * keeps a list of these, fills them from its "policy" children, and derives its overall status
 * from their Status values.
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
    public class TargetPolicyInfo : ISerializable, IXmlReadWrite
    {
        /// <summary>
        /// The same name "policy" is what TargetDeploymentInfo.XmlRead selects through
        /// Policy.XMLNODENAME, so the two must stay equal for written policy entries to be read
        /// back.
        /// </summary>
        internal static string XMLNODENAME = "policy";

        private string policyName;
        private string policyId;
        private DeployStatus status;
        private long statusTime;
        private string statusInfo = "";

        public TargetPolicyInfo()
        {
        }

        public TargetPolicyInfo(string id, string name, DeployStatus status, long statustime)
        {
            this.policyId = id;
            this.policyName = name;
            this.status = status;
            this.statusTime = statustime;
        }

        public TargetPolicyInfo(string id, string name, DeployStatus status, string info, long time)
            : this(id, name, status, time)
        {
            this.statusInfo = info;
        }

        public TargetPolicyInfo(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }
        
        #region ISerializable Members

        /// <summary>
        /// Reads the keys GetObjectData writes. The status name is parsed case-sensitively, and a
        /// missing "stime" entry makes GetInt64 throw inside the try, leaving statusTime at 0.
        /// </summary>
        protected TargetPolicyInfo(SerializationInfo info, StreamingContext context)
        {
            this.policyName = info.GetString("name");
            this.policyId = info.GetString("id");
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
            info.AddValue("name", this.policyName);
            info.AddValue("id", this.policyId);
            info.AddValue("scode", this.status.ToString());
            info.AddValue("sinfo", this.statusInfo);
            info.AddValue("stime", this.statusTime);
        }
        #endregion

        public string PolicyId
        {
            get
            {
                return policyId;
            }
            set
            {
                policyId = value;
            }
        }

        public string PolicyName
        {
            get
            {
                return policyName;
            }
            set
            {
                policyName = value;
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
        /// Converts the stored file time to local time. Setting a time before the file-time epoch
        /// makes ToFileTime throw.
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
            XmlHelper.AppendAttribute(doc, targetNode, "id", policyId);
            XmlHelper.AppendAttribute(doc, targetNode, "name", policyName);
            // The status text becomes the inner text of the status element, and the code and time
            // are attributes of that element.
            XmlElement xe = XmlHelper.AppendElementInnerText(doc, targetNode, "status", statusInfo);
            XmlHelper.AppendAttribute(doc, xe, "code", this.status.ToString());
            XmlHelper.AppendAttribute(doc, xe, "time", this.statusTime.ToString());            			

            return targetNode;
        }
        

        /// <summary>
        /// The element name test ignores case, but unlike the package variant the code is parsed
        /// case-sensitively, so "finished" is rejected where "Finished" parses. Returns false when
        /// the name differs or there is no status element, after id and name are already set. An
        /// unknown code throws rather than returning false.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                policyId = XmlHelper.GetAttribute(node, "id");
                policyName = XmlHelper.GetAttribute(node, "name");

                XmlNode statusNode = node.SelectSingleNode("status");
                if (statusNode != null)
                {
                    status = (DeployStatus)Enum.Parse(typeof(DeployStatus), XmlHelper.GetAttribute(statusNode, "code"));
                    statusTime = XmlHelper.GetAttributeAsLong(statusNode, "time", 0);
                    statusInfo = ((statusNode.InnerText != null) ? statusNode.InnerText : "");

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This read the policy info from the deviceinfo data sent from the device
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static TargetPolicyInfo XmlReadFromDeviceInfo(XmlNode node)
        {
            // Any exception while parsing, such as an unknown code, yields null, and
            // TargetDeploymentInfo drops that entry. Here the code is parsed ignoring case. A node
            // with another name returns an empty entry, and a missing status element leaves status
            // at its default. statusTime always stays 0 in this form.
            TargetPolicyInfo tpi = null;
            try
            {
                tpi = new TargetPolicyInfo();
                if (node.Name.ToLower().Equals(XMLNODENAME))
                {
                    tpi.policyId = XmlHelper.GetElementInnerText(node, "id");
                    tpi.policyName = XmlHelper.GetElementInnerText(node, "name");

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
