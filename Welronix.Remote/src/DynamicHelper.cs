using System;
using System.Linq;
using System.Text;
using Welronix.Xml;

using Welronix.Util;

namespace Welronix.Remote
{
    public class DynamicHelper
    {
        /// <summary>
        /// Replace all dynamic data values from a string with their respective string values.
        /// </summary>
        /// <param name="data">Source string to search and replace dynamic values.</param>
        /// <param name="device">Device context.</param>
        /// <param name="user">User context.</param>
        /// <returns>A new updated string.</returns>
        public static string ProcessData(string data, Welronix.Remote.Device.IDevice device, Welronix.Remote.User.IUser user)
        {
            return ProcessData(data, device, user, null);
        }
    
        /// <summary>
        /// Replace all dynamic data values from a string with their respective string values.
        /// </summary>
        /// <param name="data">Source string to search and replace dynamic values.</param>
        /// <param name="device">Device context.</param>
        /// <param name="user">User context.</param>
        /// <param name="dp">Additional dynamic data processors.</param>
        /// <returns>A new updated string.</returns>
        public static string ProcessData(string data, Welronix.Remote.Device.IDevice device, Welronix.Remote.User.IUser user, IDynamicDataProcessor[] dp)
        {
            char[] drop = new char[] { ' ', '\n', '\r', '$' };

            var source = new System.Text.StringBuilder();

            int lenData = data.Length;
            for (int i = 0; i < lenData; i++)
            {
                if (data[i] == '[' && i < lenData - 3 && data[i + 1] == '$')
                {
                    // [$Device.DisplayName]
                    i++; /* overread '[' */
                    var variable = new StringBuilder();
                    int k = i;
                    for (; k < lenData && data[k] != ']'; k++)
                    {
                        variable.Append(data[k]);
                    }

                    string result;
                    if (variable.Length > 0 && k < lenData && data[k] == ']' && GetDynamicValue(variable.ToString(), device, user, out result, dp))
                    {
                        i = k;
                        if (result != null)
                            source.Append(result);
                    }
                    else
                    {
                        source.Append(data[i - 1]);
                        source.Append(data[i]);
                    }

                }
                else if (data[i] == '$' && i < lenData - 1)
                {
                    var chattr = data[i];
                    var variable = new StringBuilder();
                    variable.Append(chattr); // put back the $
                    int k = i + 1;
                    // to stop now with '$' important - otherwise $Device.GUID$ generates two calls because it would not stop at first $
                    for (; k < lenData && !StringUtil.IsInList(data[k], drop); k++)
                    {
                        variable.Append(data[k]);
                    }

                    string result;
                    if (variable.Length > 0 && GetDynamicValue(variable.ToString(), device, user, out result, dp))
                    {
                        i = k - 1;
                        if (result != null)
                            source.Append(result);
                    }
                    else
                    {
                        source.Append(chattr);

                    }
                }
                else
                {
                    source.Append(data[i]);
                }
            }


            return source.ToString();
        }
    
        /// <summary>
        /// Get the value of a dynamic data key; returns a default value if no result found.
        /// </summary>
        /// <param name="key">Dynamic data key like $User.GUID.</param>
        /// <param name="device">Device context containing device properties.</param>
        /// <param name="user">User context containing user properties.</param>
        /// <param name="defaultValue">Default value if not found.</param>
        /// <returns>A <see cref="string"/> value for the key, or default value if not found.</returns>
        public static string GetDynamicValue(string key, Welronix.Remote.Device.IDevice device, Welronix.Remote.User.IUser user, string defaultValue)
        {
            return GetDynamicValue(key, device, user, defaultValue, null);
        }


        /// <summary>
        /// Get the value of a dynamic data key; returns a default value if no result found.
        /// </summary>
        /// <param name="key">Dynamic data key like $User.GUID.</param>
        /// <param name="device">Device context containing device properties.</param>
        /// <param name="user">User context containing user properties.</param>
        /// <param name="defaultValue">Default value if not found.</param>
        /// <param name="dp">Additional dynamic data processors</param>
        /// <returns>A <see cref="string"/> value for the key, or default value if not found.</returns>
        public static string GetDynamicValue(string key, Welronix.Remote.Device.IDevice device, Welronix.Remote.User.IUser user, string defaultValue, IDynamicDataProcessor[] dp)
        {
            string ret;
            if (GetDynamicValue(key, device, user, out ret, dp))
            {
                return ret == null ? defaultValue : ret;
            }
            else
                return defaultValue;
        }

        /// <summary>
        /// Get the value of a dynamic data key.
        /// </summary>
        /// <param name="key">Dynamic data key like $User.GUID.</param>
        /// <param name="device">Device context containing device properties.</param>
        /// <param name="user">User context containing user properties.</param>
        /// <param name="result">Output of resultant value to put into this string.</param>
        /// <returns>True upon success, otherwise false.</returns>
        public static bool GetDynamicValue(string key, Welronix.Remote.Device.IDevice device, Welronix.Remote.User.IUser user, out string result)
        {
            return GetDynamicValue(key, device, user, out result, null);
        }


        /// <summary>
        /// Get the value of a dynamic data key.
        /// </summary>
        /// <param name="key">Dynamic data key like $User.GUID.</param>
        /// <param name="device">Device context containing device properties.</param>
        /// <param name="user">User context containing user properties.</param>
        /// <param name="result">Output of resultant value to put into this string.</param>
        /// <param name="dp">Additional dynamic data processors</param>
        /// <returns>True upon success, otherwise false.</returns>
        public static bool GetDynamicValue(string key, Welronix.Remote.Device.IDevice device, Welronix.Remote.User.IUser user, out string result, IDynamicDataProcessor[] dp)
        {
            bool ret = false;
            result = null;
            if (key != null && key.StartsWith("$") && key.Length > 1)
            {
                // META may have a .
                if (key.StartsWith("$User.Meta.", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (user != null)
                    {
                        string mkey = key.Substring(11);
                        var m = ((Welronix.Remote.User.User)user).Metadata;

                        if (m != null && m.HasRow(mkey))
                        {
                            result = m.GetValue(mkey);
                        }
                    }
                    ret = true;
                }
                else if (key.StartsWith("$User.EmailDomain", StringComparison.CurrentCultureIgnoreCase))
                {
                    ret = true;
                    if (user != null)
                    {
                        ret = ClassUtil.GetPropertyValue(user, "Email", out result);
                    }

                    result = ret && StringUtil.HasContent(result) && result.IndexOf('@') >= 0 && result.IndexOf('@') < result.Length - 1 ? result.Split('@')[1] : null;
                    ret = StringUtil.HasContent(result);
                }
                else if (key.StartsWith("$User.", StringComparison.CurrentCultureIgnoreCase))
                {
                    ret = true;
                    if (user != null)
                    {
                        string s = key.Substring(6);
                        ret = ClassUtil.GetPropertyValue(user, s, out result);
                    }
                }
                else if (key.StartsWith("$Device.Meta.", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (device != null)
                    {
                        string mkey = key.Substring(13);
                        object o = ((IDirectoryNode)device).Metadata.GetValue(mkey);
                        if (o != null)
                            result = (string)o;
                    }
                    ret = true;
                }
                else if (key.StartsWith("$Device.", StringComparison.CurrentCultureIgnoreCase))
                {
                    ret = true;
                    if (device != null)
                    {
                        string s = key.Substring(8);
                        ret = ClassUtil.GetPropertyValue(device, s, out result);

                    }
                }
                else if (dp != null)
                {
                    foreach (IDynamicDataProcessor processor in dp)
                    {
                        if (processor.AcceptKey(key))
                        {
                            ret = processor.Process(key, device, user, out result);
                            break;
                        }
                    }

                }
            }

            return ret;
        }
    }

    /// <summary>
    /// Dynamic reflective condition.
    /// </summary>
    public class DynamicMatch : IXmlReadWrite
    {
        /// <summary>
        /// Xml node name for <see cref="DynamicMatch"/>.
        /// </summary>
        public static string XMLNODENAME = "dynmatch";

        private string key, condition;
        private ConditionType t;

        /// <summary>
        /// Create a new Dynamic Condition.
        /// </summary>
        /// <param name="key">Key to look up.</param>
        /// <param name="t">Condition type.</param>
        /// <param name="condition">Condition string to compare key with.</param>
        public DynamicMatch(string key, ConditionType t, string condition)
        {
            this.key = key;
            this.t = t;
            this.condition = condition;
        }

        /// <summary>
        /// Initialize an object with an XmlNode.
        /// </summary>
        /// <exception cref="Exception">If unable to read XmlNode.</exception>
        /// <param name="node">An XmlNode.</param>
        public DynamicMatch(System.Xml.XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new System.Exception("Failed to read XmlNode!");
        }

        /// <summary>
        /// Test that a given device or user properties match this condition.
        /// </summary>
        /// <param name="device">Device to test; can be null.</param>
        /// <param name="user">User to test; can be null.</param>
        /// <returns>True if key satisfied by condition.</returns>
        public bool Test(Welronix.Remote.Device.IDevice device, Welronix.Remote.User.IUser user)
        {
            return this.Test(device, user, true);
        }

        /// <summary>
        /// Test that a given device or user properties match this condition.
        /// </summary>
        /// <param name="device">Device to test; can be null.</param>
        /// <param name="user">User to test; can be null.</param>
        /// <param name="caseSensitive">Whether or not match should be case sensitive.</param>
        /// <returns>True if key satisfied by condition.</returns>
        public bool Test(Welronix.Remote.Device.IDevice device, Welronix.Remote.User.IUser user, bool caseSensitive)
        {
            if (StringUtil.HasContent(key) && StringUtil.HasContent(condition)){
                // if key uses a var.. then use it; otherwise if it uses replacer then use it other use it
                string val = key.StartsWith("$") ? DynamicHelper.GetDynamicValue(key, device, user, string.Empty) :
                    key.Contains("[$") ? DynamicHelper.ProcessData(key, device, user) : 
                    key;

                // if cond starts with "$" then its ref to a var, otherwise can contain $[$User.guid]
                string cond = condition.StartsWith("$") ? DynamicHelper.GetDynamicValue(condition, device, user, string.Empty) :
                    condition.Contains("[$") ? DynamicHelper.ProcessData(condition, device, user) :
                    condition;

                if ((t == ConditionType.equal && val.Equals(cond, caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase))
                    || (t == ConditionType.notequal && !val.Equals(cond, caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase))
                    || (t == ConditionType.contains && StringUtil.Contains(val, cond, caseSensitive))
                    || (t == ConditionType.startswith && val.StartsWith(cond, caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase))
                    )
                {
                    return true;
                }      
            }
            return false;
        }

        /// <summary>
        /// The key to check using a <see cref="Device.IDevice"/> or <see cref="User.IUser"/>.
        /// </summary>
        public string Key
        {
            get { return key; }
            set { key = value; }
        }

        /// <summary>
        /// Value of the key to compare.
        /// </summary>
        public string Condition
        {
            get { return condition; }
            set { condition = value; }
        }

        /// <summary>
        /// Type of comparison.
        /// </summary>
        public ConditionType ConditionType
        {
            get { return this.t; }
            set { t = value; }
        }

        /// <summary>
        /// Xml node name.
        /// </summary>
        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        /// <summary>
        /// Write object to a new Xml node.
        /// </summary>
        /// <param name="doc">Parent doc.</param>
        /// <param name="wt">Xml write type.</param>
        /// <returns>A new Xml node representation of this object.</returns>
        public System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt)
        {
            System.Xml.XmlElement n = doc.CreateElement(XMLNODENAME);
            Welronix.Xml.XmlHelper.AppendAttribute(doc, n, "t", this.t.ToString());
            Welronix.Xml.XmlHelper.AppendElementInnerText(doc, n, "k", this.key);
            Welronix.Xml.XmlHelper.AppendElementCDATA(doc, n, "c", this.condition);
            return n;
        }

        /// <summary>
        /// Read values from an Xml node.
        /// </summary>
        /// <param name="node">An Xml node.</param>
        /// <returns>True upon success.</returns>
        public bool XmlRead(System.Xml.XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                this.t = (ConditionType)Enum.Parse(typeof(ConditionType), Welronix.Xml.XmlHelper.GetAttribute(node, "t"));
                this.key = Welronix.Xml.XmlHelper.GetElementInnerText(node, "k");
                this.condition = Welronix.Xml.XmlHelper.GetElementInnerText(node, "c");
                return true;
            }
            return false;
        }
    }
}
