/*
 * Collects, for one named plugin, an ordered list of method names, each paired with two
 * InvokeStatistics, and moves it through either .NET binary serialization or XML. Entries are
 * added with Add and found with a case-insensitive Get, and Statistics exposes a snapshot array.
 * The ISerializable pair stores the creation time, name and list, while the XML form carries only
 * the name and entries, so an instance read from XML keeps the default DateTime as its creation
 * time.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.Xml;
using Welronix.Collection;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Welronix.Remote
{
    /// <summary>
    /// Call statistics per method name, each holding two InvokeStatistics written as "m" and "r".
    /// </summary>
    [Serializable]
    public class PluginStatistics : IPluginStatistics, IXmlReadWrite, ISerializable
    {
        public static string XMLNODENAME = "pluginstat";

        DateTime created;
        string name;
        /// <summary>
        /// Insertion order is kept and matters, since Get and XmlWrite both walk the list from the
        /// start.
        /// </summary>
        List<Pair<string, Pair<InvokeStatistics, InvokeStatistics>>> stat = new List<Pair<string, Pair<InvokeStatistics, InvokeStatistics>>>();

        public PluginStatistics(string name)
        {
            this.name = name;
            created = DateTime.Now;
        }

        public PluginStatistics(XmlNode node)
        {
            if (!XmlRead(node)) throw new Exception("Failed to read XmlNode!");
        }

        /// <summary>
        /// The field initializer runs first; the stored list then replaces it, so the initial empty
        /// list is discarded.
        /// </summary>
        protected PluginStatistics(SerializationInfo info, StreamingContext context)
        {
            created = info.GetDateTime("created");
            // Data written before "name" was stored has no such entry; the name then stays null.
            foreach (SerializationEntry e in info)
            {
                if (e.Name == "name") name = (string)e.Value;
            }
            stat = (List<Pair<string, Pair<InvokeStatistics, InvokeStatistics>>>)info.GetValue("stat", typeof(List<Pair<string, Pair<InvokeStatistics, InvokeStatistics>>>));
        }

        /// <summary>
        /// Callers need serialization formatter permission. Because the method is virtual, a
        /// subclass can override it to add its own entries.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("created", created);
            info.AddValue("name", name);
            info.AddValue("stat", stat, typeof(List<Pair<string, Pair<InvokeStatistics, InvokeStatistics>>>));
        }

        /// <summary>
        /// method must not be null, and neither may any stored name. The result is null when no
        /// entry matches, so callers must check it.
        /// </summary>
        public Pair<InvokeStatistics, InvokeStatistics> Get(string method)
        {
            // Lookup lowercases both the method and the stored name, so matching ignores case.
            string m = method.ToLower();
            Pair<InvokeStatistics, InvokeStatistics> ret = null;
            foreach(Pair<string, Pair<InvokeStatistics, InvokeStatistics>> p in stat)
            {
                if (p.First.ToLower().Equals(m))
                {
                    ret = p.Second;
                    break;
                }
            }
            return ret;
        }

        public void Add(string name, Pair<InvokeStatistics, InvokeStatistics> s)
        {
            // Duplicates are not checked; Get returns the first entry with that name.
            stat.Add(new Pair<string, Pair<InvokeStatistics, InvokeStatistics>>(name, s));
        }

        /// <summary>
        /// The array is a new copy of the list, but the pairs in it are the same objects, so
        /// changing one of them changes this instance's statistics.
        /// </summary>
        public Pair<string, Pair<InvokeStatistics, InvokeStatistics>>[] Statistics { get { return stat.ToArray(); } }

        public string Name { get { return name; } }

        #region xmlserializer
        public string XmlNodeName { get { return XMLNODENAME; } }

        public XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "name", name);

            foreach (Pair<string, Pair<InvokeStatistics, InvokeStatistics>> p in stat)
            {
                // Method names become element names, so they must be valid XML names.
                XmlNode n2 = XmlHelper.AppendElement(doc, node, p.First);

                // Both InvokeStatistics must be non-null here.
                XmlHelper.AppendElement2(doc, n2, "m", p.Second.First.XmlWrite(doc, XmlWriteType.XmlWriteType_ClientWrite));
                // Both halves are written with XmlWriteType_ClientWrite, whatever wt the caller
                // passed.
                XmlHelper.AppendElement2(doc, n2, "r", p.Second.Second.XmlWrite(doc, XmlWriteType.XmlWriteType_ClientWrite));
            }
            return node;
        }

        /// <summary>
        /// Appends to the existing list without clearing it, so entries read into an instance that
        /// already holds some are added after them. Returns true even when the element has no
        /// children.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            if (node.Name.Equals(XMLNODENAME))
            {
                name = XmlHelper.GetAttribute(node, "name");

                foreach (XmlNode n1 in node.ChildNodes)
                {
                    // Parts missing from the XML stay null in the pair.
                    Pair<string, Pair<InvokeStatistics, InvokeStatistics>> p = new Pair<string,Pair<InvokeStatistics,InvokeStatistics>>(null, new Pair<InvokeStatistics,InvokeStatistics>(null, null)); 
                    // The child element's name becomes the method name, which mirrors how XmlWrite
                    // names each entry.
                    p.First = n1.Name;

                    foreach (XmlNode n2 in n1.ChildNodes)
                    {
                        if (n2.Name.Equals("m"))
                        {
                            // The InvokeStatistics element is looked up as a direct child of "m"
                            // or "r"; children with other names are ignored.
                            p.Second.First = new InvokeStatistics(n2.SelectSingleNode(InvokeStatistics.XMLNODENAME));
                        }
                        else if (n2.Name.Equals("r"))
                        {
                            p.Second.Second = new InvokeStatistics(n2.SelectSingleNode(InvokeStatistics.XMLNODENAME));
                        }
                    }
                    stat.Add(p);
                }                
                return true;
            }
            // An element with the wrong name leaves the name and list unchanged, and the XmlNode
            // constructor then throws.
            return false;
        }
        #endregion
    }
}
