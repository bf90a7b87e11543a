using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Serialization;
using Welronix.Xml;

namespace Welronix.Remote.Statistics
{
    /// <summary>
    /// Base of the statistics records: a named bag of key/value pairs under a category. A value keeps
    /// its type through XML: a plain value (string, number, bool) is written as text with its type
    /// name, anything else (arrays, tuples) as base64 of its binary serialization.
    /// </summary>
    [DataContract]
    public abstract class Statistics : IXmlReadWrite, ICloneable
    {
        public static string XMLNODENAME = "statistics";
        private const string BINARY = "binary";

        private string name;
        private Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// Builds the record of the node's category.
        /// </summary>
        public static Statistics Create(XmlNode node)
        {
            switch (XmlHelper.GetAttribute(node, "category"))
            {
                case "application": return new AppStatistics(node);
                case "applicationViewStatistics": return new ApplicationViewStatistics(node);
                case "deviceProfileView": return new DeviceProfileViewStatistics(node);
                case "deviceSecurityView": return new DeviceSecurityViewStatistics(node);
                case "deviceView": return new DeviceViewStatistics(node);
                case "inventory": return new InventoryStatistics(node);
                case "system": return new SystemStatistics(node);
                case "userViewStatistics": return new UserViewStatistics(node);
            }
            throw new Exception("Unknown statistics category!");
        }

        public static bool IsCategory(XmlNode node, string category)
        {
            return node.Name.Equals(XMLNODENAME) && category.Equals(XmlHelper.GetAttribute(node, "category"));
        }

        [DataMember]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public abstract string Category { get; }

        public abstract object Clone();

        public virtual void Clear()
        {
            lock (values)
                values.Clear();
        }

        protected void CloneValues(Statistics target)
        {
            target.name = name;
            lock (values)
                target.values = new Dictionary<string, object>(values);
        }

        public void SetValue(string key, object value)
        {
            lock (values)
                values[key] = value;
        }

        public object GetValue(string key)
        {
            return GetValue(key, null);
        }

        public object GetValue(string key, object def)
        {
            object value;
            lock (values)
                return values.TryGetValue(key, out value) && value != null ? value : def;
        }

        public int GetInt32Value(string key, int def = 0)
        {
            return Convert.ToInt32(GetValue(key, def), CultureInfo.InvariantCulture);
        }

        public long GetInt64Value(string key, long def = 0)
        {
            return Convert.ToInt64(GetValue(key, def), CultureInfo.InvariantCulture);
        }

        public double GetDoubleValue(string key, double def)
        {
            return Convert.ToDouble(GetValue(key, def), CultureInfo.InvariantCulture);
        }

        public string GetStringValue(string key, string def = null)
        {
            object value = GetValue(key, def);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public string[] GetStringList(string key, string[] def = null)
        {
            return GetValue(key, def) as string[];
        }

        #region IXmlReadWrite
        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "category", Category);
            XmlHelper.AppendAttribute(doc, node, "name", name);
            lock (values)
            {
                foreach (KeyValuePair<string, object> pair in values)
                {
                    if (pair.Value == null)
                        continue;
                    XmlElement v = XmlHelper.AppendElement(doc, node, "value");
                    XmlHelper.AppendAttribute(doc, v, "key", pair.Key);
                    if (pair.Value is IConvertible)
                    {
                        XmlHelper.AppendAttribute(doc, v, "type", pair.Value.GetType().FullName);
                        v.InnerText = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        XmlHelper.AppendAttribute(doc, v, "type", BINARY);
                        v.InnerText = SerializeHelper.ToBase64(SerializeHelper.SerializeObject(pair.Value));
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// Adds the node's values to those already held; a node of another category is refused.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            if (!IsCategory(node, Category))
                return false;
            name = XmlHelper.GetAttribute(node, "name", name);
            foreach (XmlNode v in node.SelectNodes("value"))
            {
                string type = XmlHelper.GetAttribute(v, "type");
                object value;
                if (BINARY.Equals(type))
                {
                    byte[] buf = SerializeHelper.FromBase64(v.InnerText);
                    value = SerializeHelper.DeSerializeObject(buf, 0, buf.Length);
                }
                else
                    value = Convert.ChangeType(v.InnerText, Type.GetType(type, true), CultureInfo.InvariantCulture);
                SetValue(XmlHelper.GetAttribute(v, "key"), value);
            }
            return true;
        }
        #endregion
    }
}
