/*
 * Represents a directory group node that builds on DirectoryNode for identity, metadata, cloning
 * and XML. It adds a read-only flag and a description, which XmlWrite appends after the base
 * attributes and XmlRead reads back after the base read succeeds. Factory methods create groups
 * whose id is a new GUID formatted by StringUtil.GuidToString.
 */
using System;
using System.Xml;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote.User
{
    public class UserGroup : DirectoryNode
    {
        public static string XMLNODENAME = "group";

        protected bool readOnly = false;
        protected string description = "";

        #region Constructors
        /// <summary>
        /// Gives Clone an empty instance for CloneBase to fill.
        /// </summary>
        private UserGroup() { }

        public UserGroup(string id) {
            meta = new Metadata(id, XmlNodeName);
            this.id = id;
        }
        public UserGroup(string id, Metadata meta)
        {
            this.meta = meta;
            this.id = id;
        }        
        /// <summary>
        /// When the base read leaves no metadata, new metadata is built from NodeId and the group
        /// element name.
        /// </summary>
        public UserGroup(XmlNode node)
        {
            if(!XmlRead(node)) { throw new Exception("Failed to read XmlNode!"); }
            if (meta == null) meta = new Metadata(NodeId, XmlNodeName);
        }
        #endregion


        // factory methods
        public override object New(string domain, string name)
        {
            // This factory takes domain before name, while the static three-argument New takes
            // name first. It assigns the domain field directly, whereas the other factory goes
            // through the Domain property.
            UserGroup usr = UserGroup.New();
            usr.NodeName = name;
            usr.domain = domain;
            return usr;
        }


        public static UserGroup New() { return new UserGroup(StringUtil.GuidToString(Guid.NewGuid())); }
        public static UserGroup New(string name, string domain, NodeAttribute attrib)
        {
            UserGroup usr = UserGroup.New();
            usr.NodeName = name;
            usr.Domain = domain;
            usr.NodeAttributes = attrib;
            return usr;
        }

        public override EntityType EntityType { get { return EntityType.Group; } }


        /// <summary>
        /// CloneBase copies the base state into the fresh instance; the two group-specific fields
        /// are copied afterwards.
        /// </summary>
        public override object Clone()
        {
            UserGroup clone = (UserGroup) CloneBase(new UserGroup());
            clone.readOnly = readOnly;
            clone.Description = description;
            return clone;
        }

        #region AdditionalProperties

        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        #endregion


        #region XMLReadWrite
        public override string XmlNodeName { get { return XMLNODENAME; } }

        

        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode n = base.XmlWrite(doc, wt);
            XmlHelper.AppendAttribute(doc, n, "readonly", readOnly.ToString());
            XmlHelper.AppendAttribute(doc, n, "description", description);
            return n;
        }
        /// <summary>
        /// The group attributes are read only when the base read succeeds. A missing readonly
        /// attribute means False and a missing description means an empty string; non-boolean
        /// readonly text makes bool.Parse throw.
        /// </summary>
        public override bool XmlRead(XmlNode node)
        {
            if (base.XmlRead(node))
            {
                readOnly = bool.Parse(XmlHelper.GetAttribute(node, "readonly", "False"));
                description = XmlHelper.GetAttribute(node, "description", "");
                return true;
            }
            return false;
        }
        #endregion
    }
}
