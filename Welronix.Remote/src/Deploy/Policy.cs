/*
 * A Policy is a package-like entity whose payload is an XML fragment kept as text in data, plus a
 * profile string. New creates one with a fresh GUID id and the current time as a file-time
 * creation stamp. When the policy is written for a device, XmlWriteToTarget pastes the fragment
 * into the target element. ProcessParameters then replaces every text or attribute value that
 * starts with '$' with the device metadata value named by the rest of it. XmlWrite and XmlRead
 * keep the profile as an attribute and the fragment inside a "data" element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.Xml;
using Welronix.Util;
using Welronix.Remote.Device;

namespace Welronix.Remote.Deploy
{
    [Welronix (WelronixAttributeFlag.Search)]
    public class Policy : PackageBase, IPolicy, IPackageBase
    {
        public static String XMLNODENAME = "policy";

        /// <summary>
        /// Used by Clone, which fills the fresh instance through ClonePackageBase.
        /// </summary>
        private Policy() { }

        public Policy(string id)
        {
            Init();
            this.meta = new Metadata(id, this.XmlNodeName);
            this.id = id;
        }

        public Policy(string domainName, string id)
            : this(id)
        {
            this.domain = domainName;
        }

        /// <summary>
        /// When the base read leaves meta unset, a Metadata entry is built from NodeId and the
        /// element name.
        /// </summary>
        public Policy(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");

            if (meta == null)
                meta = new Metadata(NodeId, XmlNodeName);
        }

        /// <summary>
        /// Instance form of the static New that also sets the name.
        /// </summary>
        public override object New(string domainName, string name)
        {
            Policy p = Policy.New(domainName);
            p.name = name;
            return p;
        }

        /// <param name="domainName"></param>
        /// <returns></returns>
        public static Policy New(string domainName)
        {
            // Created holds the current local time as a file time.
            Policy p = new Policy(domainName, StringUtil.GuidToString(Guid.NewGuid()));
            p.Created = DateTime.Now.ToFileTime();
            return p;
        }

        public override EntityType EntityType
        {
            get { return EntityType.Policy; }
        }

        public String Data
        {
            get { return this.data; }
            set {
                data = (value == null) ? "" : value;
            }
        }

        public String Profile
        {
            get { return this.profile; }
            set {
                profile = value;
            }
        }

        public override string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        /// <param name="node"></param>
        protected void ProcessParameters(XmlNode node, IDevice device)
        {
            /* Check if the text correspond to a parameter */
            if (!node.HasChildNodes && (node.InnerText != null) && (node.InnerText.Length > 0) && (node.InnerText[0] == '$'))
            {
                // Example: the text "$serial" queries the metadata key "serial", and the value
                // found replaces the text, while a missing key gives "[NO DATA]". A found value
                // must be a string, or the cast throws. Only nodes without children are tested,
                // which in practice means the text nodes that the recursion below reaches.
                String query = node.InnerText.Remove(0, 1);
                object val = device.Metadata.GetValue(query);

                if (val != null)
                    node.InnerText = (string)val;
                else
                    node.InnerText = "[NO DATA]";
            }

            // Attribute values follow the same rule. Only each value changes, so the attribute
            // collection being iterated keeps its size.
            if ((node.Attributes != null) && (node.Attributes.Count > 0))
            {
                foreach (XmlAttribute attrib in node.Attributes)
                {
                    /* Check if the text correspond to a parameter */
                    if ((attrib.Value != null) && (attrib.Value.Length > 0) && (attrib.Value[0] == '$'))
                    {
                        String query = attrib.Value.Remove(0, 1);
                        object val = device.Metadata.GetValue(query);

                        if (val != null)
                            attrib.Value = (string)val;
                        else
                            attrib.Value = "[NO DATA]";
                    }
                }
            }

            // Recursion visits every descendant, so placeholders at any depth are resolved.
            if (node.HasChildNodes == true)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    ProcessParameters(child, device);
                }
            }
        }

        /// <summary>
        /// Setting InnerXml replaces whatever children the base wrote with the stored fragment, and
        /// the placeholders in it are then resolved against the given device.
        /// </summary>
        public override XmlNode XmlWriteToTarget(XmlDocument doc, IDevice device, Welronix.Remote.User.IUser user)
        {
            XmlNode targetNode = base.XmlWriteToTarget(doc, device, user);
            targetNode.InnerXml = this.data;

            this.ProcessParameters(targetNode, device);

            return targetNode;
        }

        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode policyNode = base.XmlWrite(doc, wt);
            XmlHelper.AppendAttribute(doc, policyNode, "profile", this.Profile);
            XmlHelper.AppendElementInnerXml(doc, policyNode, "data", data);
            return policyNode;
        }

        /// <summary>
        /// A missing profile attribute keeps the current Profile value.
        /// </summary>
        public override bool XmlRead(XmlNode node)
        {
            if (!base.XmlRead(node))
                return false;

            Profile = XmlHelper.GetAttribute(node, "profile", Profile);
            this.data = XmlHelper.GetElementInnerXml(node, "data");
            return true;
        }

        public override object Clone()
        {
            Policy cloneDevice = ClonePackageBase(new Policy()) as Policy;

            cloneDevice.profile = this.profile;
            cloneDevice.data = this.data;

            return cloneDevice;
        }

        /// <summary>
        /// meta is cloned rather than shared, while profile and data are copied as string
        /// references.
        /// </summary>
        public void Update(Policy p)
        {
            base.Update((PackageBase)p);
            this.profile = p.profile;
            this.data = p.data;
            this.meta = (Metadata)p.meta.Clone();
        }

        private string profile = "";
        private string data = "";
    }
}
