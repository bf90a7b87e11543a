using System;
using System.Collections.Generic;
using System.Xml;

using Welronix.Common;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote
{
    #region DirectoryNode
    /// <summary>
    /// Base class for directory nodes.
    /// </summary>
    public abstract class DirectoryNode : NodeAttributeBase, IDirectoryNode, IXmlReadWrite, ICloneable, ILoadState
    {
        #region Member Variables

        // storage id; every node has a unique storage id
        private SafeLong storageId = new SafeLong(0);
        // Node id
        protected string id;
        // Node name
        protected string name = "";
        // Archived time
        protected SafeLong archivedTime = new SafeLong(0);
        // archived nodes
        protected bool archived = false;
        // Domain
        protected string domain;
        // Load state
        protected LoadState loadState = LoadState.None;
        // Created Time
        private SafeLong created = new SafeLong(0);
        // Meta Data
        protected Metadata meta;
        // Node notes
        private List<Note> notes = new List<Note>();
        // Culture info
        protected string culture;

        // Untyped in-memory hash table
        private Dictionary<string, Object> memobjects = new Dictionary<string, Object>();

        // Node tag
        protected object tag;
        #endregion

        #region Interface Support

        #region IDirectoryNode implementation

        public abstract object New(string domain, string name);

        public abstract EntityType EntityType { get; }

        /// <summary>
        /// Node id.
        /// </summary>
        public string NodeId
        { get { return this.id; } set { this.id = value; if (meta != null) { meta.ParentId = id; } } }
        /// <summary>
        /// Node id.
        /// </summary>
        [Welronix(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Search | WelronixAttributeFlag.CSVImportKey)]
        public string Id
        { get { return this.NodeId; } set { this.NodeId = value; } }

        /// <summary>
        /// Time created.
        /// </summary>
        [Welronix(WelronixAttributeFlag.Search)]
        public long Created
        {
            get { return created.Value; }
            set { created.Value = value; }
        }
        /// <summary>
        /// Formatted creation date.
        /// </summary>
        public string CreatedStr { get { return StringUtil.ToDateString(this.created.Value); } }

        /// <summary>
        /// Node name
        /// </summary>
        public string NodeName
        { get { return this.name; } set { this.name = value; } }
        /// <summary>
        /// Node name
        /// </summary>
        [Welronix(WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Search | WelronixAttributeFlag.Change | WelronixAttributeFlag.CSVImportKey)]
        public string Name
        { get { return this.NodeName; } set { this.NodeName = value; } }

        /// <summary>
        /// Storage id of the node.
        /// </summary>
        public long StorageId
        {
            get { return storageId.Value; }
            set { this.storageId.Value = value; }
        }

        /// <summary>
        /// Load state of the node.
        /// </summary>
        public LoadState LoadState
        {
            get { return loadState; }
            set { loadState = value; }
        }

        /// <summary>
        /// Whether or not the node is archived.
        /// </summary>
        public bool Archived
        {
            get { return archived; }
            set { archived = value; }
        }

        /// <summary>
        /// Time the node was archived.
        /// </summary>
        public long ArchivedTime
        {
            get { return archivedTime.Value; }
            set { archivedTime.Value = value; }
        }

        /// <summary>
        /// Domain path.
        /// </summary>
        [Welronix(WelronixAttributeFlag.Search)]
        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        /// <summary>
        /// Node Culture e.g. en-us, ..
        /// </summary>
        public string Culture
        {
            get { return culture; }
            set { culture = value; }
        }

        /// <summary>
        /// Metadata for this node.
        /// </summary>
        public Metadata Metadata
        {
            get { return meta; }
            set { meta = value; }
        }

        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// Add a new Note.
        /// </summary>
        /// <param name="n">New note.</param>
        public void AddNote(Note n)
        {
            lock (notes)
            {
                n.NodeId = (StringUtil.HasContent(NodeId) ? NodeId : n.NodeId);
                notes.Add(n);
            }
        }

        /// <summary>
        /// Remove a note by time_created.
        /// </summary>
        /// <param name="created">Time created.</param>
        public void RemoveNote(long created)
        {
            lock (notes)
            {
                foreach (Note n in notes)
                {
                    if (n.Created == created)
                    {
                        notes.Remove(n);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A cloned list of notes.
        /// </summary>
        public List<Note> Notes
        {
            get
            {
                List<Note> ret;
                lock (notes)
                {
                    ret = notes.ConvertAll<Note>(n => n.Clone() as Note);
                }
                return ret;
            }
            set
            {
                lock (notes)
                {
                    notes.Clear();
                    if (value != null && value.Count > 0){
                        notes.AddRange(value);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Get an in memory object matching the name. Not persisted.
        /// </summary>
        /// <param name="name">Name associated with the object; case insensitive.</param>
        /// <returns>The first matching object, otherwise null.</returns>
        public Object GetMemObject(string name)
        {
            return this.GetMemObject(name, null, false);
        }


        /// <summary>
        /// Get a memory object matching the name. Not persisted.
        /// </summary>
        /// <param name="name">Name associated with the object; case insensitive.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>The first matching object, otherwise default value.</returns>
        public Object GetMemObject(string name, object defaultValue)
        {
            return this.GetMemObject(name, defaultValue, false);
        }

        /// <summary>
        /// Test for a matching object.
        /// </summary>
        /// <param name="name">Name associated with the object; case insensitive.</param>
        /// <returns>True of object exists.</returns>
        public bool HasMemObject(string name)
        {
            return (this.GetMemObject(name, null, false) != null);
        }

        /// <summary>
        /// Get a memory object matching the name. Not persisted.
        /// </summary>
        /// <param name="name">Name associated with the object; case insensitive.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <param name="setDefaultValue">Whether or not to set default value if not preexisting.</param>
        /// <returns>The first matching object, otherwise default value.</returns>
        public Object GetMemObject(string name, object defaultValue, bool setDefaultValue)
        {
            object o;
            lock (memobjects)
            {
                var lname = name.ToLower();
                if (!memobjects.TryGetValue(lname, out o))
                {
                    o = defaultValue;
                    if (setDefaultValue) {
                        memobjects.Add(lname, defaultValue);
                    }
                }
            }
            return o;
        }

        /// <summary>
        /// Remove a matching memory object.
        /// </summary>
        /// <param name="name">Name of object.</param>
        public void RemoveMemObject(string name)
        {
            lock (memobjects)
            {
                var lname = name.ToLower();
                if (memobjects.ContainsKey(lname))
                    memobjects.Remove(lname);
            }
        }

        /// <summary>
        /// Set or add a new memory object. Not persistent.
        /// </summary>
        /// <param name="name">Name of the new object.</param>
        /// <param name="value">Object reference to set to.</param>
        public void SetMemObject(string name, Object value)
        {
            lock (memobjects)
            {
                var lname = name.ToLower();
                if (memobjects.ContainsKey(lname))
                    memobjects[lname] = value;
                else memobjects.Add(lname, value);
            }
        }

        public void ClearMemObjects()
        {
            lock (memobjects)
            {
                memobjects.Clear();
            }
        }

        #region IXmlReadWrite implementation
        /// <summary>
        /// Xml node name.
        /// </summary>
        public abstract string XmlNodeName { get; }

        /// <summary>
        /// Write object to a new XmlNode.
        /// </summary>
        /// <param name="doc">Parent doc.</param>
        /// <param name="wt">Xml write type.</param>
        /// <returns>A new Xml node representation of this object.</returns>
        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement n = doc.CreateElement(this.XmlNodeName);
            // Id
            XmlHelper.AppendAttribute(doc, n, "id", this.id);
            // Name
            XmlHelper.AppendAttribute(doc, n, "name", this.name);
            // Domain
            XmlHelper.AppendAttribute(doc, n, "domain", this.domain);
            // Culture
            XmlHelper.AppendAttribute(doc, n, "culture", StringUtil.NotNull(this.culture));
            // Archived
            XmlHelper.AppendAttribute(doc, n, "archived", this.archived.ToString());
            // Archived Time
            XmlHelper.AppendAttribute(doc, n, "archivedtime", this.archivedTime.Value.ToString());
            // Created Time
            XmlHelper.AppendAttribute(doc, n, "created", this.created.ToString());
            // Node Attribute
            XmlHelper.AppendAttribute(doc, n, "nattrib", this.nodeAttribute.ToString());

            if (this.meta != null)
                n.AppendChild(this.meta.XmlWrite(doc, wt));

            if (!wt.Equals(XmlWriteType.forCache))
            {
                XmlNode n2 = XmlHelper.AppendElement(doc, n, "notes");
                lock (notes)
                {
                    if (notes.Count > 0)
                    {
                        foreach (Note note in notes)
                            n2.AppendChild(note.XmlWrite(doc, wt));
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Read XmlNode and populate object.
        /// </summary>
        /// <param name="node">An Xml node.</param>
        /// <returns>True upon success.</returns>
        public virtual bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(this.XmlNodeName))
            {
                // Id
                this.NodeId = XmlHelper.GetAttribute(node, "id");
                // Name
                this.NodeName = XmlHelper.GetAttribute(node, "name");
                // Domain
                this.domain = XmlHelper.GetAttribute(node, "domain");
                // Culture
                this.culture = XmlHelper.GetAttribute(node, "culture", this.culture);
                // Archived
                this.archived = XmlHelper.GetAttributeAsBool(node, "archived", this.archived);
                // Archived Time
                this.archivedTime.Value = XmlHelper.GetAttributeAsLong(node, "archivedtime", 0);
                // Created Time
                this.created.Parse(XmlHelper.GetAttribute(node, "created", "0"));
                // Node Attribute
                this.nodeAttribute = (NodeAttribute)Enum.Parse(typeof(NodeAttribute), XmlHelper.GetAttribute(node, "nattrib", NodeAttribute.None.ToString()), true);
                // Metadata
                if (this.meta == null)
                    this.meta = new Metadata(this.NodeId, XmlNodeName);
                // Clear
                this.meta.ClearRows();

                XmlNode nm = node.SelectSingleNode(Metadata.XMLNODENAME);
                if (nm != null)
                    this.meta.XmlRead(nm);

                this.meta.NeedsUpdate = false;

                lock (notes)
                {
                    notes.Clear();
                    XmlNodeList nl = node.SelectNodes("notes/" + Note.XMLNODENAME);
                    if (nl != null && nl.Count > 0)
                    {
                        foreach (XmlNode notenode in nl){
                            notes.Add(new Note(notenode));
                        }
                    }
                }

                return true;
            }
            return false;
        }

        #endregion

        #region ICloneable implementation
        /// <summary>
        /// Clones the directory object.
        /// </summary>
        /// <returns>A new cloned object.</returns>
        public abstract object Clone();

        protected virtual DirectoryNode CloneBase(DirectoryNode obj)
        {
            obj.id = this.id;
            obj.name = this.name;
            obj.domain = this.domain;
            obj.culture = this.culture;
            obj.archived = this.archived;
            obj.archivedTime.Value = this.archivedTime.Value;
            obj.created.Value = this.created.Value;
            obj.loadState = this.loadState;
            obj.nodeAttribute = this.nodeAttribute;
            obj.storageId.Value = this.storageId.Value;
            if (this.meta != null)
                obj.meta = (Metadata)this.meta.Clone();
            lock (memobjects)
            {
                if (memobjects.Count > 0)
                    obj.memobjects = new Dictionary<string, object>(memobjects);
            }
            return obj;
        }

        #endregion

        #endregion

        /// <summary>
        /// Write a small Xml node with the base values and the given properties.
        /// </summary>
        /// <param name="doc">Parent doc.</param>
        /// <param name="properties">Property names to write; names starting with "meta." are metadata rows.</param>
        /// <returns>A new Xml node.</returns>
        public XmlNode XmlWriteTiny(XmlDocument doc, List<string> properties)
        {
            XmlNode n = doc.CreateElement(this.XmlNodeName);
            XmlHelper.AppendAttribute(doc, n, "name", this.name);
            XmlHelper.AppendAttribute(doc, n, "id", this.id);
            XmlHelper.AppendAttribute(doc, n, "domain", this.domain);
            XmlHelper.AppendAttribute(doc, n, "culture", StringUtil.NotNull(this.culture));
            XmlHelper.AppendAttribute(doc, n, "nattrib", ((int)nodeAttribute).ToString());
            XmlHelper.AppendAttribute(doc, n, "archived", archived);

            XmlElement metanode = null;

            if (properties == null) return n;

            foreach (string str in properties)
            {
                try
                {
                    if (str.StartsWith("meta.", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string substr = str.Replace("meta.", "");
                        var row = this.meta.GetRow(substr);
        
                        if (row != null)
                        {
                            if (metanode == null)
                            {
                                metanode = doc.CreateElement(Metadata.XMLNODENAME);
                                XmlHelper.AppendAttribute(doc, metanode, "id", this.meta.Id.ToString());
                                XmlHelper.AppendAttribute(doc, metanode, "did", this.meta.DomainId.ToString());
                                XmlHelper.AppendAttribute(doc, metanode, "pid", this.meta.ParentId);
                                XmlHelper.AppendAttribute(doc, metanode, "name", this.meta.Name);
                            }
                            metanode.AppendChild(row.XmlWrite(doc, XmlWriteType.full));
                        }
                    }
                    else
                    {
                        string val;
                        if (StringUtil.HasContent(str) && ClassUtil.GetPropertyValue(this, str, out val))
                        {
                            XmlHelper.AppendElementInnerText(doc, n, str, StringUtil.NotNull(val));
                            XmlHelper.AppendAttribute(doc, n, str, StringUtil.NotNull(val));
                        }
                    }
                }
                catch (Exception)
                {
                    XmlHelper.AppendElementInnerText(doc, n, str + "_EXCEPTION", "NOT FOUND");
                }
            }

            if (metanode != null)
                n.AppendChild(metanode);

            return n;
        }

        /// <summary>
        /// A simple string. Format: NAME(DOMAIN)[ID]-ENTITYTYPE
        /// </summary>
        /// <returns>String.</returns>
        public override string ToString()
        {
            return string.Format("{0}({1})[{2}]-{3}{4}", this.name, this.domain, this.id, EntityType.ToString(), (this.archived ? "-ARCHIVED" : ""));
        }
    }
    #endregion
}
