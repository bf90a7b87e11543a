/*
 * Role entity with an id, name, domain, description, archived and read-only flags, a storage id
 * and a list of privilege names. The privilege methods, XmlWrite and Clone each lock on the list
 * itself, and lookups and removal compare names ignoring case. The role round-trips through three
 * forms: ISerializable through the protected constructor and GetObjectData, XML through XmlWrite
 * and XmlRead, and Clone.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Welronix.Util;
using System.Text;
using System.Runtime.Serialization;
using Welronix.Xml;

namespace Welronix.Remote.User
{
    [Serializable]
    public class UserRole : ISerializable, IXmlReadWrite, ICloneable, IUserRole, ILoadState
    {
        public static string XMLNODENAME = "role";

        protected bool readOnly = false;
        protected int storageId;

        protected bool archived = false;

        /// <summary>
        /// Not part of the serialized data, and XmlWrite does not write it; XmlRead sets it from
        /// the "loadstate" attribute and Clone copies it.
        /// </summary>
        private LoadState loadState;
        public LoadState LoadState
        {
            get
            {
                return loadState;
            }
            set
            {
                loadState = value;
            }
        }

        /// <summary>
        /// The id is a fresh GUID string, so each call yields a distinct role; storageId stays 0.
        /// </summary>
        public static UserRole New(string domain, string name)
        {
            return new UserRole()
            {
                id = StringUtil.GuidToString(Guid.NewGuid()),
                name = name,
                domain = domain
            };
        }

        protected string name = "";
        protected string id = "";
        protected string description = "";
        protected string domain = "";
        /// <summary>
        /// Lock target for every method touching privileges. It is assigned only here and in the
        /// serialization constructor, before any other thread can reach the object.
        /// </summary>
        private List<string> privilegeList = new List<string>();

        public override string ToString()
        {
            // Name "Editors", domain "corp" and id "42" give "Editors_corp_[42]".
            return string.Format("{0}_{1}_[{2}]", Name, Domain, id);
        }

        #region ' ISerializable Implementation '


        public UserRole()
        {
        }

        public UserRole(string id)
        {
            this.id = id;
        }

        public UserRole(string id, int storageId, string name, string domain)
        {
            this.id = id;
            this.storageId = storageId;
            this.name = name;
            this.domain = domain;
        }

        public UserRole(XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        public object New(string name)
        {
            // Returns a new role with a GUID id and the given name; unlike the static New, it
            // leaves domain empty and is typed as object.
            return new UserRole(StringUtil.GuidToString(Guid.NewGuid())) { Name = name };
        }

        // ISerializable
        protected UserRole(SerializationInfo info, StreamingContext context)
        {
            // Keys must match those written by GetObjectData, including "sid" for the storage id
            // and "privs" for the list. A missing key makes the SerializationInfo getter throw.
            id = info.GetString("id");
            name = info.GetString("name");
            description = info.GetString("description");
            archived = info.GetBoolean("archived");
            readOnly = info.GetBoolean("readonly");
            domain = info.GetString("domain");
            storageId = info.GetInt32("sid");

            privilegeList = (List<string>)info.GetValue("privs", typeof(List<string>));
        }

        // ISerializable
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("id", id);
            info.AddValue("name", name);
            info.AddValue("description", description);
            info.AddValue("archived", archived);
            info.AddValue("readonly", readOnly);
            info.AddValue("domain", domain);
            info.AddValue("sid", storageId);

            info.AddValue("privs", privilegeList);
        }

        #endregion

        public bool Archived
        {
            get
            {
                return archived;
            }
            set
            {
                archived = value;
            }
        }

        public bool ReadOnly
        {
            get
            {
                return readOnly;
            }
            set
            {
                readOnly = value;
            }
        }

        public string Domain
        {
            get
            {
                return domain;
            }
            set
            {
                domain = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        /// <summary>
        /// The duplicate check ignores case, like HasPrivilege and RemovePrivilege.
        /// As a result "Admin" and "admin" are not both stored.
        /// </summary>
        public void AddPrivilege(string privilege)
        {
            lock (privilegeList)
            {
                // HasPrivilege takes the same lock again. Monitor locks are reentrant per thread,
                // so this nested lock does not block.
                if (!HasPrivilege(privilege))
                {
                    privilegeList.Add(privilege);
                }
            }
        }

        public void RemovePrivilege(string privilege)
        {
            lock (privilegeList)
            {
                foreach (string priv in privilegeList)
                {
                    // Returning right after Remove matters, because continuing the foreach over
                    // the changed list would throw InvalidOperationException. Only the first match
                    // is removed; no match leaves the list unchanged.
                    if (priv.Equals(privilege, StringComparison.CurrentCultureIgnoreCase))
                    {
                        privilegeList.Remove(priv);
                        return;
                    }
                }
            }
        }

        public string[] Privileges
        {
            get
            {
                string[] rv = null;
                lock (privilegeList)
                {
                    // An empty list gives null, not an empty array. Otherwise callers get a copy,
                    // so changing the array does not touch the role.
                    rv = privilegeList.Count > 0 ? privilegeList.ToArray() : null;
                }
                return rv;
            }
            set
            {
                lock (privilegeList)
                {
                    // The setter replaces the whole list and adds values as given, without the
                    // case-insensitive duplicate check that AddPrivilege does.
                    privilegeList.Clear();
                    if (value != null)
                    {
                        foreach (string priv in value)
                            privilegeList.Add(priv);
                    }
                }
            }
        }

        public bool HasPrivilege(string privilege)
        {
            bool rv = false;
            lock (privilegeList)
            {
                foreach (string priv in privilegeList)
                {
                    // Current-culture comparison ignoring case, so "Admin" matches "ADMIN".
                    if (priv.Equals(privilege, StringComparison.CurrentCultureIgnoreCase))
                    {
                        rv = true;
                        break;
                    }
                }
            }

            return rv;
        }

        public string Name
        {
            set { name = value; }
            get { return name; }
        }

        public int StorageId
        {
            set { storageId = value; }
            get { return storageId; }
        }


        #region ' IEntity Implementation '

        public string XmlNodeName { get { return XMLNODENAME; } }

        /// <summary>
        /// Creates an XML-representation of the role
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement xml = doc.CreateElement(XmlNodeName);
            XmlHelper.AppendAttribute(doc, xml, "name", name);
            XmlHelper.AppendAttribute(doc, xml, "id", id);
            XmlHelper.AppendAttribute(doc, xml, "description", description);
            XmlHelper.AppendAttribute(doc, xml, "archived", archived.ToString());
            XmlHelper.AppendAttribute(doc, xml, "readonly", readOnly.ToString());
            XmlHelper.AppendAttribute(doc, xml, "domain", domain);
            // The written loadstate is Full only for XmlWriteType.Full and Info for any other
            // type, regardless of this role's own loadState field.
            XmlHelper.AppendAttribute(doc, xml, "loadstate",
                (wt == XmlWriteType.Full ? LoadState.Full : LoadState.Info).ToString());

            // Privilege elements are written for Minimal, Config and Full.
            if (wt == XmlWriteType.Minimal || wt == XmlWriteType.Config || wt == XmlWriteType.Full)
            {
                lock (privilegeList)
                {
                    foreach (string priv in privilegeList)
                    {
                        XmlHelper.AppendElementInnerText(doc, xml, UserPrivilege.XMLNODENAME, priv);
                    }
                }
            }

            return xml;
        }

        /// <summary>
        /// Read in values from a XmlNode
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            // A null node returns false. The name is compared lower-cased, so "Role" is accepted
            // as well.
            if (node != null && node.Name.ToLower().Equals(XmlNodeName))
            {
                privilegeList.Clear();
                
                // A missing id, name or description becomes null here, not the empty string the
                // fields start with.
                id = XmlHelper.GetAttribute(node, "id", null);
                name = XmlHelper.GetAttribute(node, "name", null);
                description = XmlHelper.GetAttribute(node, "description", null);
                // bool.Parse ignores case, so "true" and "True" both read; any other text throws
                // FormatException.
                archived = bool.Parse(XmlHelper.GetAttribute(node, "archived", "False"));
                readOnly = bool.Parse(XmlHelper.GetAttribute(node, "readonly", "False"));
                domain = XmlHelper.GetAttribute(node, "domain", "");
                loadState = (LoadState)Enum.Parse(typeof(LoadState), XmlHelper.GetAttribute(node, "loadstate", LoadState.None.ToString()));


                foreach (XmlNode n in node.ChildNodes)
                {
                    // Privilege children must match the element name exactly, and their texts are
                    // appended as found, without a duplicate check.
                    if (n.Name.Equals(UserPrivilege.XMLNODENAME))
                        privilegeList.Add(n.InnerText);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Produces a exact copy of this object and returns it
        /// </summary>
        public object Clone()
        {
            // Privileges are copied through AddPrivilege, so entries differing only in case
            // collapse to the first one. String.Clone returns the same string instance, but the
            // new role still gets its own list.
            UserRole role = new UserRole(id);
            role.StorageId = storageId;
            role.Name = name;
            role.Id = id;
            role.Description = description;
            role.Archived = archived;
            role.ReadOnly = readOnly;
            role.Domain = domain;
            role.LoadState = loadState;

            lock (privilegeList)
                foreach (string priv in privilegeList)
                    role.AddPrivilege((string)priv.Clone());

            return role;
        }

        #endregion


    }
}
