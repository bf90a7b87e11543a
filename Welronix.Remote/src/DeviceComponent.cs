/*
 * Describes one installable device component: its identity and version fields, an optional binary
 * payload tied to a CRC32 checksum, and a selection map of criteria that decides which devices it
 * applies to. The same state moves through three formats. The first is binary serialization,
 * through the serialization constructor and GetObjectData. The second is the devicecomponent XML,
 * written by XmlWrite and read back by XmlRead. The third is a spec form read by XmlReadFromSpec.
 * XmlWriteToDevice emits a reduced component element that carries a file description instead of
 * the payload. Every method shown locks on the selection map before touching it, and Match tests a
 * Device against that map.
 */
namespace Welronix.Remote
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using System.Text;
    using System.Xml;

    using Welronix.Util;
    using Welronix.Xml;
    using Welronix.Remote.File;
    using Welronix.Remote.Device;
    using Welronix.Checksum;

    /// <remarks>
    /// This class defines an installable device component.
    /// </remarks>
    [Serializable]
    public class DeviceComponent : IXmlReadWrite
    {
        /// <summary>
        /// Set by the typed constructor or by a read path; the parameterless constructor leaves it
        /// at the enum's default value.
        /// </summary>
        private DeviceComponentType componentType;
        private string id               = null;
        private string componentId      = null;
        private string profileId        = null;
        private string name             = null;
        private string version          = null;
        private string description      = null;
        private string filename         = null;
        /// <summary>
        /// Starts empty rather than null, so FullPath on a fresh instance yields "/" followed by
        /// the filename.
        /// </summary>
        private string path             = "";
        /// <summary>
        /// XmlRead and XmlReadFromSpec pass the current value as the default to GetAttributeAsInt,
        /// so on a fresh instance that default is 100.
        /// </summary>
        private int priority           = 100;
        /// <summary>
        /// Kept in step with buffer by the Buffer setter; zero means no payload, and both the
        /// serialization and XML writers skip the buffer in that case.
        /// </summary>
        private uint checksum           = 0;
        private byte[] buffer           = null;
        /// <summary>
        /// Maps a criteria key to its accepted values; Match treats the keys as an AND.
        /// </summary>
        private Dictionary<string, List<string>> selection = new Dictionary<string, List<string>>();

        /// <summary>
        /// XmlRead compares the lowercased node name to this value, so it only matches while this
        /// stays all lowercase.
        /// </summary>
        public static string XMLNODENAME = "devicecomponent";

        public DeviceComponent()
        {
        }

        /// <summary>
        /// Only the type is set; the other fields keep their initial values until assigned.
        /// </summary>
        public DeviceComponent(DeviceComponentType ctype)
        {
            this.componentType = ctype;
        }

        /// <summary>
        /// Turns a false return from XmlRead, meaning the node has another name, into an exception;
        /// a malformed type or checksum still throws from inside XmlRead.
        /// </summary>
        public DeviceComponent(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }



        // Serializable implementation

        #region Serializable implementation

        /// ------------------------------------------------------------
        //  DeviceComponent::DeviceComponent [protected constructor]
        /// ------------------------------------------------------------
        protected DeviceComponent(SerializationInfo info, StreamingContext context)
        {
            // Reads back the keys GetObjectData writes; the type travels as its enum member name
            // and is parsed back, so renaming an enum member breaks previously serialized data.
            this.componentType  = (DeviceComponentType) Enum.Parse(typeof(DeviceComponentType), info.GetString("type"));
            this.name           = info.GetString("name");
            this.id             = info.GetString("id");
            this.componentId    = info.GetString("cid");
            this.profileId      = info.GetString("pid");
            this.version        = info.GetString("version");
            this.description    = info.GetString("desc");
            this.filename       = info.GetString("filename");
            this.path           = info.GetString("path");
            this.checksum       = info.GetUInt32("checksum");
            this.priority       = info.GetInt32("priority");

            // GetObjectData stores the buffer only when the checksum is non-zero, so the same test
            // decides whether to read it; otherwise buffer stays null.
            if (this.checksum > 0)
            {
                this.buffer = (byte[])info.GetValue("buffer", typeof(byte[]));
            }

            // GetObjectData omits the selection key when the map is empty, and GetValue throws for
            // a missing key; the catch then leaves the empty map created by the field initializer.
            try
            {
                this.selection  = (Dictionary<string, List<string>>)info.GetValue("selection", typeof(Dictionary<string, List<string>>));
            }
            catch (Exception e1)
            {
            }
            // done.
        }

        /// ------------------------------------------------------------
        //  DeviceComponent::GetObjectData
        /// ------------------------------------------------------------
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter=true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("type",   this.componentType.ToString());
            info.AddValue("name",   this.name);
            info.AddValue("id",     this.id);
            info.AddValue("cid",    this.componentId);
            info.AddValue("pid",    this.profileId);
            info.AddValue("version", this.version);
            info.AddValue("desc",   this.description);
            info.AddValue("filename", this.filename);
            info.AddValue("path",   this.path);
            info.AddValue("checksum",this.checksum);
            info.AddValue("priority",this.priority);

            if (this.checksum > 0)
            {
                info.AddValue("buffer", this.buffer);
            }
         
            // The lock covers the count check and AddValue; an empty map is left out entirely,
            // which the reading constructor tolerates.
            lock (this.selection) {
                if (this.selection.Count > 0) {
                    info.AddValue("selection", this.selection);
                }
            }
        }

        #endregion



        // IXmlReadWrite implementation

        #region IXmlReadWrite implementation

        public string XmlNodeName 
        {
            get { return DeviceComponent.XMLNODENAME; }
        }

        public DeviceComponentType ComponentType
        {
            get { return this.componentType; }
        }

        public string Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string ComponentId
        {
            get { return this.componentId; }
            set { this.componentId = value; }
        }

        public string ProfileId
        {
            get { return this.profileId; }
            set { this.profileId = value; }
        }

        public string Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public string Filename
        {
            get { return this.filename; }
            set { this.filename = value; }
        }

        public string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }

        public int Priority
        {
            get { return this.priority; }
            set { this.priority = value; }
        }

        /// <summary>
        /// Joins with a forward slash, e.g. Path "apps" and Filename "x.cab" give "apps/x.cab";
        /// with the default empty Path the result is "/x.cab".
        /// </summary>
        public string FullPath
        {
            get { return this.Path + "/" + this.Filename; }
        }

        public uint Checksum
        {
            get { return this.checksum; }
        }

        /// <summary>
        /// Outside the read paths, assigning a buffer is the only way to change Checksum, which has
        /// no setter, so the two stay consistent; null clears both.
        /// </summary>
        public byte[] Buffer
        {
            get { return this.buffer; }
            set 
            { 
                if (value != null)
                {
                    this.buffer = value;
                    this.checksum = Crc32.GetBytesCRC32(this.buffer);
                }
                else
                {
                    this.buffer = null;
                    this.checksum = 0;
                }
            }

        }

        /// <summary>
        /// The list handed back is the one stored in the map, so changes a caller makes to it
        /// happen outside the lock; a missing key gives false and a null list.
        /// </summary>
        public bool TryGetSelectionList(string key, out List<string> value)
        {
            bool b = false;
            value = null;

            lock (this.selection)
            {
                if (this.selection.ContainsKey(key))
                {
                    b = this.selection.TryGetValue(key, out value);
                }
            }

            return b;
        }

        /// <summary>
        /// Every key must pass. The loop stops at the first failing key, and an empty map or
        /// unrecognised keys leave the result true.
        /// </summary>
        public bool Match(Device.Device d)
        {
            bool match = true;

            lock (this.selection)
            {
                if (this.selection.Count > 0)
                {
                    foreach (KeyValuePair<string, List<string>> kvp in this.selection)
                    {
                        // List keys check whether the device value, after StringUtil.NotNull, is
                        // in the value list.
                        switch (kvp.Key.ToLower()) {
                            case "os":
                                match = StringUtil.IsInList(StringUtil.NotNull(d.Os), kvp.Value, true);
                                break;
                            case "manufacturer":
                                match = StringUtil.IsInList(StringUtil.NotNull(d.Manufacturer), kvp.Value, true);
                                break;
                            case "model":
                                match = StringUtil.IsInList(StringUtil.NotNull(d.Model), kvp.Value, true);
                                break;
                            case "platform":
                                match = StringUtil.IsInList(StringUtil.NotNull(d.Platform), kvp.Value, true);
                                break;
                            // Version bounds use only the first value in the list and fail when
                            // the device reports no version; the device passes when
                            // VersionUtil.Compare of its version against that value is at least
                            // zero for a min key and at most zero for a max key.
                            case "versionmin":
                                match = StringUtil.HasContent(d.EngineVersion) && (VersionUtil.Compare(d.EngineVersion, kvp.Value[0]) >= 0);
                                break;
                            case "versionmax":
                                match = StringUtil.HasContent(d.EngineVersion) && (VersionUtil.Compare(d.EngineVersion, kvp.Value[0]) <= 0);
                                break;
                            case "osversionmin":
                                match = StringUtil.HasContent(d.OsVersion) && (VersionUtil.Compare(d.OsVersion, kvp.Value[0]) >= 0);
                                break;
                            case "osversionmax":
                                match = StringUtil.HasContent(d.OsVersion) && (VersionUtil.Compare(d.OsVersion, kvp.Value[0]) <= 0);
                                break;
                            default:
                                break;
                        }
                        // if no match stop and return current match status...
                        if (!match)
                        {
                            // Stopping here keeps the false result; continuing could let a later
                            // key overwrite it with true.
                            break;
                        }
                    }
                }
            }

            return match;
        }

        /// <summary>
        /// Renders pairs as key=values separated by ", ", with each value list passed to
        /// StringUtil.ToString using "#"; an empty map gives an empty string.
        /// </summary>
        public string SelectionString 
        { 
            get 
            {
                StringBuilder sb = new StringBuilder();

                lock (this.selection)
                {
                    if (this.selection.Count > 0)
                    {
                        foreach (KeyValuePair<string, List<string>> kvp in this.selection)
                        {
                            if (sb.Length > 0)
                                sb.Append(", ");
                            sb.AppendFormat("{0}={1}", kvp.Key, StringUtil.ToString(kvp.Value, "#"));
                        }
                    }
                }

                return sb.ToString(); 
            } 
        }

        /// <summary>
        /// Produces the element XmlRead parses, using the short attribute names cid, pid and desc.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement xmlComp = doc.CreateElement(DeviceComponent.XMLNODENAME);
            XmlHelper.AppendAttribute(doc, xmlComp, "type", this.componentType.ToString());
            XmlHelper.AppendAttribute(doc, xmlComp, "name", this.name);
            XmlHelper.AppendAttribute(doc, xmlComp, "id", this.id);
            XmlHelper.AppendAttribute(doc, xmlComp, "cid", this.componentId);
            XmlHelper.AppendAttribute(doc, xmlComp, "pid", this.profileId);
            XmlHelper.AppendAttribute(doc, xmlComp, "version", this.version);
            XmlHelper.AppendAttribute(doc, xmlComp, "desc", this.description);
            XmlHelper.AppendAttribute(doc, xmlComp, "filename", this.filename);
            XmlHelper.AppendAttribute(doc, xmlComp, "path", this.path);
            XmlHelper.AppendAttribute(doc, xmlComp, "priority", this.priority.ToString());

            // Each key becomes a child of the selections element, and its text is
            // StringUtil.ToString of the list with '#', the separator XmlRead splits on.
            lock (this.selection)
            {
                if (this.selection.Count > 0)
                {
                    XmlNode xmlSels = XmlHelper.AppendElement(doc, xmlComp, "selections");
                    foreach (KeyValuePair<string, List<string>> kvp in this.selection)
                    {
                        XmlHelper.AppendElementInnerText(doc, xmlSels, kvp.Key, StringUtil.ToString(kvp.Value, '#'));
                    }
                }
            }

            // The payload goes out only for Complete or Full writes and only when both checksum
            // and buffer are set, so other write types yield metadata alone.
            if ((this.checksum != 0) && (this.buffer != null) &&
                (wt == XmlWriteType.Complete || wt == XmlWriteType.Full))
            {
                XmlHelper.AppendAttribute(doc, xmlComp, "checksum", this.checksum.ToString());
                XmlHelper.AppendElementInnerText(doc, xmlComp, "buffer", Convert.ToBase64String(this.buffer));
            }

            return xmlComp;
        }

        /// <summary>
        /// Builds the reduced element sent to a device. The id field goes out under componentid.
        /// Path, priority, selections and payload are left out in favour of the file description
        /// from fi.
        /// </summary>
        public XmlNode XmlWriteToDevice(XmlDocument doc, FileInfo fi)
        {
            XmlElement xmlComp = doc.CreateElement("component");
            XmlHelper.AppendAttribute(doc, xmlComp, "type", this.componentType.ToString());
            XmlHelper.AppendAttribute(doc, xmlComp, "componentid", this.id);
            XmlHelper.AppendAttribute(doc, xmlComp, "version", this.version);
            XmlHelper.AppendAttribute(doc, xmlComp, "description", this.description);
            XmlHelper.AppendAttribute(doc, xmlComp, "name", this.name);
            XmlHelper.AppendAttribute(doc, xmlComp, "filename", this.filename);
            xmlComp.AppendChild(fi.XmlWrite(doc, XmlWriteType.Simple));

            return xmlComp;
        }

        /// <summary>
        /// Reads the spec form, whose attribute names differ from XmlRead. The default name is the
        /// filename up to its first dot, or the whole filename when it has no dot.
        /// </summary>
        public bool XmlReadFromSpec(XmlNode node)
        {
            // Unlike XmlRead, the name match ignores case and the attributes use long names; path
            // is not read here, and id and componentid fill separate fields.
            if (node.Name.Equals("component", StringComparison.CurrentCultureIgnoreCase))
            {
                this.componentType = (DeviceComponentType)Enum.Parse(typeof(DeviceComponentType), XmlHelper.GetAttribute(node, "type"));
                this.id = XmlHelper.GetAttribute(node, "id");
                this.componentId = XmlHelper.GetAttribute(node, "componentid");
                this.profileId = XmlHelper.GetAttribute(node, "profileid");
                this.version = XmlHelper.GetAttribute(node, "version");
                this.description = XmlHelper.GetAttribute(node, "description");
                this.filename = XmlHelper.GetAttribute(node, "filename");
                this.priority = XmlHelper.GetAttributeAsInt(node, "priority", this.priority);
                // Example: filename "setup.v2.cab" gives the default name "setup"; a null filename
                // stays null.
                string defaultName = this.filename;
                if (defaultName != null && defaultName.IndexOf('.') >= 0)
                    defaultName = defaultName.Substring(0, defaultName.IndexOf('.'));
                this.name = XmlHelper.GetAttribute(node, "name", defaultName);

                XmlNode devnode = node.SelectSingleNode("device");
                if (devnode != null)
                {
                    foreach (XmlAttribute xa in devnode.Attributes)
                    {
                        if (StringUtil.HasContent(xa.Name) && StringUtil.HasContent(xa.Value))
                        {
                            lock (this.selection)
                            {
                                // Each device attribute with a non-empty name and value becomes a
                                // lowercased key with '#'-separated values; the map is not cleared
                                // first, so a key already present makes Dictionary.Add throw.
                                this.selection.Add(xa.Name.ToLower(), new List<string>(xa.Value.Split(new char[] { '#' })));
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        public bool XmlRead(XmlNode node)
        {
            // Returns false without touching any field when the node has another name.
            if (node.Name.ToLower().Equals(DeviceComponent.XMLNODENAME))
            {
                this.componentType  = (DeviceComponentType) Enum.Parse(typeof(DeviceComponentType), XmlHelper.GetAttribute(node, "type"));
                this.name           = XmlHelper.GetAttribute(node, "name");
                this.id             = XmlHelper.GetAttribute(node, "id");
                this.componentId    = XmlHelper.GetAttribute(node, "cid");
                this.profileId      = XmlHelper.GetAttribute(node, "pid");
                this.version        = XmlHelper.GetAttribute(node, "version");
                this.description    = XmlHelper.GetAttribute(node, "desc");
                this.filename       = XmlHelper.GetAttribute(node, "filename");
                this.path           = XmlHelper.GetAttribute(node, "path");
                this.priority       = XmlHelper.GetAttributeAsInt(node, "priority", this.priority);

                lock (this.selection)
                {
                    // Clearing first makes the read replace the selections rather than merge them;
                    // duplicate child element names still make Add throw.
                    this.selection.Clear();
                    XmlNode selNode = node.SelectSingleNode("selections");
                    if (selNode != null && selNode.HasChildNodes)
                    {
                        foreach (XmlNode cn in selNode.ChildNodes)
                        {
                            // Keys keep the element's own case here; Match lowercases them when
                            // comparing.
                            this.selection.Add(cn.Name, new List<string>(cn.InnerText.Split(new char[] { '#' })));
                        }
                    }
                }

                // The checksum attribute is taken as written, and the buffer is decoded from
                // base64 without the Buffer setter, so the CRC is not recomputed; a missing or
                // empty attribute leaves both fields unchanged.
                string s = XmlHelper.GetAttribute(node, "checksum");
                if (s != null && s.Length > 0)
                {
                    this.checksum = uint.Parse(s);
                    if (this.checksum > 0)
                    {
                        this.buffer     = Convert.FromBase64String(XmlHelper.GetElementInnerText(node, "buffer"));
                    }
                }
                return true;                
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Shows id, not componentId, under the CId label.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} Ver:{1} File:{2} Desc:{3} CId:{4} Prio:{5}", this.name, this.version, this.filename, this.description, this.id, this.priority);
        }
    }
}
