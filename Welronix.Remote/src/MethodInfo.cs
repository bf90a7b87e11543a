/*
 * Describes one remotely callable method: its signature, name, version, singleton flag, access and
 * message type stored as integers, required user privileges, and a global flag. It can be built
 * from an ApiMethodAttribute, from a "MethodInfo" XML element, or by binary deserialization.
 * GetObjectData and the serialization constructor share key names, and XmlWrite and XmlRead share
 * attribute names, so each pair round-trips. Only constructors can replace the privilege list;
 * after construction, the setter and XmlRead clear and refill the same list instance.
 */
using System;
using System.Collections.Generic;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote
{
    [Serializable]
    public class MethodInfo : IMethodInfo
    {
        private string _signature;

        private string _name;

        private string _version;

        private bool _singleton;

        /// <summary>
        /// Holds the attribute's SessionType cast to int; XmlRead defaults it to 0 when the
        /// attribute is missing.
        /// </summary>
        private int _access;

        /// <summary>
        /// Holds the attribute's MessageType cast to int and is exposed as MessageTypes.
        /// </summary>
        private int _type;

        /// <summary>
        /// Because the field is readonly, only constructors can swap the list reference; everywhere
        /// else the contents are changed in place.
        /// </summary>
        private readonly List<string> _requireduserprivs = new List<string>();

        /// <summary>
        /// The field default is false, but the attribute constructor sets it to true and XmlRead
        /// assumes true when the attribute is absent.
        /// </summary>
        private bool _global = false;

        public MethodInfo()
        {
        }

        /// <summary>
        /// Builds the description from a method's ApiMethodAttribute, and every method built this
        /// way is marked global.
        /// </summary>
        public MethodInfo(string signature, ApiMethodAttribute a)
        {
            this._signature = signature;
            this._name = a.Name;
            this._version = a.Version;
            this._singleton = a.Singleton;
            this._access = (int)a.SessionType;
            this._type = (int)a.MessageType;
            this._requireduserprivs = a.RequiredUserPrivileges;
            this._global = true;
        }

        public MethodInfo(System.Xml.XmlNode node)
        {
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        /// <summary>
        /// The five core keys must be present or deserialization fails. Signature, privileges and
        /// global are read afterwards inside a try block, so data that lacks them still loads.
        /// </summary>
        protected MethodInfo(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            this._name = info.GetString("name");
            this._version = info.GetString("version");
            this._singleton = info.GetBoolean("singleton");
            this._access = info.GetInt32("access");
            this._type = info.GetInt32("type");
            
            // The keys are read in order, and the first missing one stops the rest. For example,
            // if "signature" is absent, the privileges stay the initial empty list and global
            // stays false.
            try
            {
                this._signature = info.GetString("signature");
                this._requireduserprivs = info.GetValue("rprivs", typeof(List<string>)) as List<string>;
                this._global = info.GetBoolean("global");
            }
            catch(Exception)
            {
            }
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter=true)]
        public virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("name", this._name);
            info.AddValue("version", this._version);
            info.AddValue("singleton", this._singleton);
            info.AddValue("access", this._access);
            info.AddValue("type", this._type);
            // The signature goes through StringUtil.NotNull before it is stored, while the other
            // strings are stored as they are.
            info.AddValue("signature", StringUtil.NotNull(this._signature));
            info.AddValue("rprivs", this._requireduserprivs);
            info.AddValue("global", this._global);

        }

        public string Signature
        {
            get
            {
                return this._signature;
            }
            set
            {
                this._signature = value;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
            }
        }

        public string Version
        {
            get
            {
                return this._version;
            }
            set
            {
                this._version = value;
            }
        }

        public bool Singleton
        {
            get
            {
                return this._singleton;
            }
            set
            {
                this._singleton = value;
            }
        }

        public int Access
        {
            get
            {
                return this._access;
            }
            set
            {
                this._access = value;
            }
        }

        public int MessageTypes
        {
            get
            {
                return this._type;
            }
            set
            {
                this._type = value;
            }
        }

        public bool Global
        {
            get
            {
                return this._global;
            }


            set
            {
                this._global = value;
            }
        }

        /// <summary>
        /// The setter copies the items into the existing list instead of keeping the caller's
        /// reference, so later changes to the caller's list have no effect here; null or empty
        /// input leaves the list empty.
        /// </summary>
        public List<string> RequiredUserPrivileges
        {
            get
            {
                return this._requireduserprivs;
            }
            set
            {
                this._requireduserprivs.Clear();
                if(value != null && value.Count > 0)
                {
                    this._requireduserprivs.AddRange(value);
                }
            }
        }

        public override string ToString()
        {
            // The text covers only the name, version, singleton and access; the signature, type,
            // global and privileges are left out.
            return this._name + " ver=" + this._version + " single=" + this._singleton.ToString() + " access=" + this._access;
        }

        public string XmlNodeName
        {
            get
            {
                return "MethodInfo";
            }
        }

        /// <summary>
        /// The wt argument is not used. The privileges are joined with '#' into the text of a
        /// single "requiredprivs" element, and an empty list gives empty text.
        /// </summary>
        public System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt)
        {
            System.Xml.XmlElement node = doc.CreateElement(XmlNodeName);
            // save attributes
            XmlHelper.AppendAttribute(doc, node, "signature", this._signature);
            XmlHelper.AppendAttribute(doc, node, "name", this._name);
            XmlHelper.AppendAttribute(doc, node, "version", this._version);
            XmlHelper.AppendAttribute(doc, node, "singleton", this._singleton.ToString());
            XmlHelper.AppendAttribute(doc, node, "access", this._access.ToString());
            XmlHelper.AppendAttribute(doc, node, "type", this._type.ToString());
            XmlHelper.AppendAttribute(doc, node, "global", this._global.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "requiredprivs", this.RequiredUserPrivileges.Count > 0 ? StringUtil.ToString(this.RequiredUserPrivileges, "#") : "");
            return node;
        }

        public bool XmlRead(System.Xml.XmlNode node)
        {
            // The element name must equal "MethodInfo" exactly, with ordinal case. Any other name
            // returns false and leaves every field unchanged.
            if (node.Name.Equals(XmlNodeName))
            {
                // read attributes
                this._signature = XmlHelper.GetAttribute(node, "signature");
                this._name = XmlHelper.GetAttribute(node, "name");
                this._version = XmlHelper.GetAttribute(node, "version");
                // Missing values fall back to defaults: singleton to false, access and type to 0,
                // and global to true.
                this._singleton = XmlHelper.GetAttributeAsBool(node, "singleton", false);
                this._access = XmlHelper.GetAttributeAsInt(node, "access", 0);
                this._type = XmlHelper.GetAttributeAsInt(node, "type", 0);
                this._global = XmlHelper.GetAttributeAsBool(node, "global", true);
                this.RequiredUserPrivileges.Clear();
                // Empty entries are dropped, so "#admin##user#" yields two privileges and an empty
                // element yields none.
                string[] privs = XmlHelper.GetElementInnerText(node, "requiredprivs", "").Split(new char[]{'#'}, StringSplitOptions.RemoveEmptyEntries);
                if(privs.Length > 0)
                {
                    this.RequiredUserPrivileges.AddRange(privs);
                }
                return true;
            }
            return false;
        }
    }
}
