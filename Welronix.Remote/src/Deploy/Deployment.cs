/*
 * Holds one deployment: a directory entry with a generated id, scalar settings, a list of sources
 * and a set of targets, all of which round-trip through XML. Sources sit in a locked list.
 * AddSource, RemoveSource and UpdateSource each rebuild a cached list of distinct source profiles,
 * which Profiles and HasSources read. Targets sit in a dictionary keyed by lower-cased id.
 * XmlWrite and XmlRead persist the full state, while XmlWriteToTarget builds a reduced document
 * for one device. Clone, CloneInfo and Update copy state between instances and clone each source
 * and target as they go.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.Remote.Device;
using Welronix.Remote.User;
using Welronix.Util;
using Welronix.Xml;
using Welronix;

namespace Welronix.Remote.Deploy
{
    [Welronix(WelronixAttributeFlag.Search)]
    public class Deployment : DirectoryNode, Welronix.Remote.Deploy.IDeployment
    {
        /// <summary>
        /// Element name used by XmlNodeName, by XmlWriteToTarget's root element and by base XML
        /// handling.
        /// </summary>
        public static string XMLNODENAME = "deployment";

        /// <summary>
        /// Empty Deployment object, used internally
        /// </summary>
        private Deployment()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">unique deployment id</param>
        public Deployment(string id)
        {
            // Metadata is keyed by the deployment id and the element name "deployment", so
            // XmlWriteToTarget can later read its rows.
            meta = new Metadata(id, this.XmlNodeName);
            this.id = id;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="domain">identifies the domain of the deployment</param>
        /// <param name="id">unique deployment id</param>
        public Deployment(string domain, string id) : this(id)
        {
            this.domain = domain;
        }


        /// <summary>
        /// Builds the instance entirely from XML and throws if XmlRead rejects the node. Metadata
        /// is created afterwards only when reading did not supply it, and it then uses the id that
        /// was read (NodeId).
        /// </summary>
        public Deployment(System.Xml.XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");

            if (meta == null)
                meta = new Metadata(this.NodeId, this.XmlNodeName);
        }

        /// <summary>
        /// Instance factory override: creates a fresh deployment with a new GUID id and creation
        /// time through the static New, then sets its name.
        /// </summary>
        public override object New(string domainName, string name)
        {
            Deployment d = New(domainName);
            d.name = name;
            return d;
        }

        public static Deployment New(string domainName)
        {
            // The id comes from a freshly generated GUID, so two calls never share an id. This
            // constructor also creates the metadata.
            Deployment d = new Deployment(Welronix.Util.StringUtil.GuidToString(Guid.NewGuid()));

            d.domain = domainName;
            // Created holds a Windows file time, the count of 100-nanosecond ticks since 1601 UTC,
            // converted from the local clock.
            d.Created = DateTime.Now.ToFileTime();
            return d;
        }

        public override EntityType EntityType
        {
            get { return EntityType.Deployment; }
        }

        #region Flags
        private DeploymentFlag flags;
        /// <summary>
        /// Flags controlling how the deployment is processed internally
        /// </summary>
        public DeploymentFlag Flags
        {
            get { return this.flags; }
            set { this.flags = value; }
        }

        /// <summary>
        /// Returns true when any bit of f is set, not only when all of them are. For example, if
        /// flags holds only bit 1 and f is bits 1|2, the result is true.
        /// </summary>
        public bool HasDeploymentFlag(DeploymentFlag f)
        {
            if ((flags & f) > 0)
                return true;
            return false;
        }

        public void AddDeploymentFlag(DeploymentFlag f)
        {
            // Sets the bits only when at least one of them is missing. OR-ing again would give the
            // same value, so the check changes nothing about the result.
            if ((this.flags & f) != f)
                this.flags = this.flags | f;
        }

        public void RemoveDeploymentFlag(DeploymentFlag f)
        {
            // HasDeploymentFlag is true if any bit of f is set, and clearing with ~f removes every
            // bit of f at once.
            if (this.HasDeploymentFlag(f))
                this.flags = this.flags & ~f;
        }
        #endregion
        public long StartTime
        {
            get { return startTime.Value; }
            set { startTime.Value = value; }
        }
        /// <summary>
        /// StartTime is stored in this wrapper and read and written through its Value. XmlWrite and
        /// XmlRead go through its ToString and Parse.
        /// </summary>
        private Welronix.Util.SafeLong startTime = new Welronix.Util.SafeLong(0);
        [Welronix(WelronixAttributeFlag.Search)]
        public string Description
        {
            get { return this.description; }
            // A null value is stored as an empty string, so readers never see null from this
            // property. Category below does the same.
            set { this.description = (value == null ? "" : value); }
        }
        private string description = "";

        public string Category
        {
            get { return this.category; }
            set { this.category = (value == null ? "" : value); }
        }
        private string category = "";

        public bool AutoArchive
        {
            get { return this.autoArchive; }
            set { this.autoArchive = value; }
        }
        private bool autoArchive = false;

        public DeploymentPriority Priority
        {
            get { return this.priority; }
            set { this.priority = value; }
        }
        private DeploymentPriority priority = DeploymentPriority.Normal;

        public bool Initialized
        {
            get { return initialized; }
            set { initialized = value; }
        }
        private bool initialized = false;

        public bool TargetLog
        {
            get { return this.targetLog; }
            set { this.targetLog = value; }
        }
        /// <summary>
        /// Defaults to true. It is written as "tlog" by XmlWrite and as the lower-case "log"
        /// attribute by XmlWriteToTarget.
        /// </summary>
        private bool targetLog = true;

        #region Status
        private DeployStatus status = DeployStatus.Unknown;

        public DeployStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        #endregion

        #region Sources

        public int Sources
        {
            get { 
                // The list object itself serves as the lock for every read and write of sources in
                // this class.
                lock (sourceList)
                {
                    return sourceList.Count; 
                }
            }
        }

        public List<DeploymentSource> SourceList
        {
            get
            {
                // Returns a copy taken under the lock. Adding to or removing from the returned
                // list does not change the deployment, but the source objects in it are the same
                // instances.
                List<DeploymentSource> list = new List<DeploymentSource>();
                lock (sourceList)
                {
                    if (sourceList.Count > 0)
                        list.AddRange(sourceList);
                }
                return list;
            }
        }

        private List<DeploymentSource> sourceList = new List<DeploymentSource>();

        public void AddSource(DeploymentSource source)
        {
            lock (sourceList)
            {
                // No duplicate check is made: the same source or id can be added twice. The
                // profile cache is rebuilt after the lock is released, because ReadProfiles takes
                // the lock itself.
                sourceList.Add(source);
            }
            ReadProfiles();
        }

        public void AddRange(DeploymentSource[] sources)
        {
            // Each element goes through AddSource, so the profile cache is rebuilt once per
            // element.
            foreach (DeploymentSource source in sources)
            {
                this.AddSource(source);
            }
        }

        public DeploymentSource GetSource(string sourceId)
        {
            DeploymentSource source = null;
            lock (sourceList)
            {
                foreach (DeploymentSource s in sourceList)
                {
                    // Matching ignores case under the current culture, and the first match wins.
                    // Null is returned when nothing matches.
                    if (s.Id.Equals(sourceId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        source = s;
                        break;
                    }
                }
            }
            return source;
        }

        public bool HasGenericSource()
        {
            bool b = false;
            lock (sourceList)
            {
                foreach (DeploymentSource s in sourceList)
                {
                    // True as soon as one source has the GenericPackage type. An empty list gives
                    // false.
                    if (s.SourceType == SourceType.GenericPackage)
                    {
                        b = true;
                        break;
                    }
                }
            }
            return b;
        }

        public bool HasSource(string sourceId)
        {
            bool b = false;
            lock (sourceList)
            {
                foreach (DeploymentSource s in sourceList)
                {
                    if (s.Id.Equals(sourceId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        b = true;
                        break;
                    }
                }
            }
            return b;
        }

        public void ClearSources()
        {
            lock (sourceList)
            {
                // Only the list is emptied. The cached profiles are left as they were, which is
                // why Update clears them separately.
                sourceList.Clear();
            }
        }

        public void RemoveSource(DeploymentSource source)
        {
            lock (sourceList)
            {
                // Removal is by reference through the list's default equality, after which the
                // profile cache is rebuilt from what remains.
                sourceList.Remove(source);
            }
            ReadProfiles();
        }

        /// <summary>
        /// Like the overload that takes an object, this rebuilds profiles. Removing
        /// inside the foreach is allowed only because the loop exits at once with break.
        /// </summary>
        public void RemoveSource(string sourceId)
        {
            lock (sourceList)
            {
                foreach (DeploymentSource s in sourceList)
                {
                    if (s.Id.Equals(sourceId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        sourceList.Remove(s);
                        break;
                    }
                }
            }
            ReadProfiles();
        }

        public void UpdateSource(DeploymentSource source)
        {
            lock (sourceList)
            {
                foreach (DeploymentSource s in sourceList)
                {
                    // Unlike the other lookups, the id comparison here is ordinal and
                    // case-sensitive. An unknown id changes nothing, yet the profile cache is
                    // still rebuilt.
                    if (s.Id.Equals(source.Id))
                    {
                        s.Update(source);
                        break;
                    }
                }
            }
            ReadProfiles();
        }
        #endregion
        #region Targets
        /// <summary>
        /// The key is always the target id lower-cased with the current culture, so "PC01" and
        /// "pc01" share one entry.
        /// </summary>
        private Dictionary<string, DeploymentTarget> targetList = new Dictionary<string, DeploymentTarget>();

        public List<DeploymentTarget> TargetList
        {
            get
            {
                List<DeploymentTarget> list = new List<DeploymentTarget>();
                lock (targetList)
                {
                    // Returns a snapshot of the values taken under the lock. The target objects
                    // are shared, not copied.
                    if (targetList != null && targetList.Count > 0)
                        list.AddRange(targetList.Values);
                }
                return list;
            }
        }
        
        public void UpdateTarget(DeploymentTarget target)
        {
            lock (targetList)
            {
                // The target's fields are merged into the stored instance, and an id that is not
                // yet present is silently ignored.
                if (targetList.ContainsKey(target.Id.ToLower()))
                    targetList[target.Id.ToLower()].Update(target);
            }
        }

        public void AddTarget(DeploymentTarget target)
        {
            // When a target with the same lower-cased id already exists, the new one is dropped
            // and the stored one is kept. For example, with "PC01" stored, adding "pc01" does
            // nothing.
            if (!this.HasTarget(target.Id))
            {
                lock (targetList)
                {
                    if(targetList.ContainsKey(target.Id.ToLower()))
                        targetList[target.Id.ToLower()] = target;
                    else
                        targetList.Add(target.Id.ToLower(), target);
                }
            }
        }

        public DeploymentTarget GetTarget(string targetId)
        {
            // Lower-casing the argument makes the lookup match the case-folded dictionary keys.
            // Null is returned when the id is absent.
            targetId = targetId.ToLower();
            DeploymentTarget target = null;
            lock (targetList)
            {
                if(targetList.ContainsKey(targetId.ToLower()))
                    target = targetList[targetId.ToLower()];
            }

            return target;
        }

        public bool HasTarget(string targetId)
        {
            return this.GetTarget(targetId) != null;
        }
        public bool HasTargets()
        {
            lock (targetList)
            {
                return targetList.Count > 0;
            }
        }

        public bool HasDeployableTargets()
        {
            lock (targetList)
            {
                foreach (DeploymentTarget t in targetList.Values)
                {
                    // These four statuses count as still deployable. Any other status on every
                    // target, or no targets at all, gives false.
                    if (t.Status == DeployStatus.Created ||
                        t.Status == DeployStatus.Activated ||
                        t.Status == DeployStatus.Processing ||
                        t.Status == DeployStatus.Scheduled)
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Counts each target at most once, and only if its status equals any of the listed
        /// statuses. For example, with targets Created, Scheduled and Unknown, asking for (Created,
        /// Scheduled) gives 2. An empty argument list gives 0.
        /// </summary>
        public int GetNumTargets(params DeployStatus[] status)
        {
            int i = 0;
            lock (targetList)
            {
                foreach (DeploymentTarget t in targetList.Values)
                {
                    foreach (DeployStatus s in status)
                    {
                        if (t.Status == s)
                        {
                            i++;
                            break;
                        }
                    }
                }
            }
            return i;
        }

        /// <summary>
        /// Goes through AddTarget, so ids already present, including ones repeated within the
        /// array, keep their first instance.
        /// </summary>
        public void AddRange(DeploymentTarget[] targets)
        {
            foreach (DeploymentTarget target in targets)
            {
                this.AddTarget(target);
            }
        }

        public void ClearTargets()
        {
            lock (targetList)
            {
                targetList.Clear();
            }
        }

        public void RemoveTarget(DeploymentTarget target)
        {
            lock (targetList)
            {
                // The dictionary is keyed by the lower-cased id, so any target with a matching id
                // is removed, not only this exact instance.
                if (targetList.ContainsKey(target.Id.ToLower()))
                    targetList.Remove(target.Id.ToLower());
            }
        }
        #endregion

        #region Profile

        public string[] Profiles 
        { 
            get
            {
                // Returns null rather than an empty array when no profiles are cached, so callers
                // must check for null.
                string[] profiles = null;
                lock (this.containsProfiles)
                {
                    if (this.containsProfiles.Count > 0)
                        profiles = this.containsProfiles.ToArray();
                }
                return profiles;
            }
        }

        /// <summary>
        /// Caches the distinct profiles of the current sources for HasSources. It is filled by
        /// ReadProfiles or straight from the XML "profiles" attribute, and copied by CloneInfo.
        /// </summary>
        private List<string> containsProfiles = new List<string>();
        /// <summary>
        /// The profile list is built under the source lock and then swapped into the cache under
        /// the cache's own lock. The two locks are taken one after the other, never nested. Any
        /// profile that StringUtil.IsInList already finds in the new list is skipped.
        /// </summary>
        private void ReadProfiles()
        {
            List<string> profiles = new List<string>();
            lock (sourceList)
            {
                foreach (DeploymentSource s in sourceList)
                {
                    if (!StringUtil.IsInList(s.Profile, profiles, true))
                        profiles.Add(s.Profile);
                }
            }

            lock (containsProfiles)
            {
                this.containsProfiles.Clear();

                if(profiles.Count>0)
                    this.containsProfiles.AddRange(profiles);
            }
        }

        public bool HasSources(string deviceProfileId)
        {
            bool b = false;
            lock (containsProfiles)
            {
                foreach (string s in this.containsProfiles)
                {
                    // The comparison is ordinal and case-sensitive against the cached list, so it
                    // reflects the last rebuild rather than the live sources.
                    if (s.Equals(deviceProfileId))
                    {
                        b = true;
                        break;
                    }
                }
            }
            return b;
        }

        public bool HasSources(IDevice device)
        {
            return HasSources(device.Profile);
        }

        #endregion

        public string FinalMessage
        {
            get { return this.finalMessage; }
            set { this.finalMessage = value; }
        }
        private string finalMessage = "";

        public bool FinalMessageRestart
        {
            get { return this.finalMessageRestart; }
            set { this.finalMessageRestart = value; }
        }
        private bool finalMessageRestart = false;

        /// <summary>
        /// Has the same effect as the Status setter: the value is stored as given, with no
        /// timestamp.
        /// </summary>
        public void SetStatus(DeployStatus status)
        {
            this.status = status;
        }

#region Xml


        public override string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        /// <summary>
        /// Writes every source whose profile matches the device.
        /// </summary>
        public XmlNode XmlWriteToTarget(System.Xml.XmlDocument doc, bool redeploy, IDevice device, Welronix.Remote.User.User user)
        {
            return XmlWriteToTarget(doc, redeploy, device, user, null);
        }

        /// <summary>
        /// Builds the document sent to one device: attributes, a final message, the metadata
        /// parameters and the sources for that device's profile. Passing sources replaces the
        /// internal list as the set to filter, though the internal list's lock is still held while
        /// doing so.
        /// </summary>
        public XmlNode XmlWriteToTarget(System.Xml.XmlDocument doc, bool redeploy, IDevice device, Welronix.Remote.User.User user, List<DeploymentSource> sources)
        {
            XmlNode rootnode = doc.CreateElement(Deployment.XMLNODENAME);
            XmlHelper.AppendAttribute(doc, rootnode, "id", this.id);
            XmlHelper.AppendAttribute(doc, rootnode, "name", this.name);
            // Boolean values are lower-cased, giving "true" or "false", whereas XmlWrite keeps
            // .NET's "True" and "False".
            XmlHelper.AppendAttribute(doc, rootnode, "overwrite", redeploy.ToString().ToLower());
            XmlHelper.AppendAttribute(doc, rootnode, "log", this.targetLog.ToString().ToLower());

            XmlElement node = XmlHelper.AppendElementInnerText(doc, rootnode, "finalmessage", this.finalMessage);
            XmlHelper.AppendAttribute(doc, node, "restart", this.finalMessageRestart.ToString().ToLower());

            XmlNode metarootnode = XmlHelper.AppendElement(doc, rootnode, "parameters");

            Welronix.Remote.MetadataRow[] rows = this.meta.GetRows(true);
            if (rows != null)
            {
                foreach (Welronix.Remote.MetadataRow r in rows)
                {
                    // Rows with no content are left out entirely, so the device gets no element
                    // for them.
                    if (StringUtil.HasContent(r.Value))
                    {
                        string val = string.Empty;
                        // A value counts as dynamic if it starts with "$" or contains "[$". For
                        // example, "$x" and "a[$x]" are passed to DynamicHelper.ProcessData with
                        // this device and user, while "abc" is copied unchanged. The row key
                        // becomes the element name.
                        if (r.Value.StartsWith("$") ||
                            r.Value.Contains("[$"))
                        {
                            val = DynamicHelper.ProcessData(r.Value, device, (IUser)user);
                        }
                        else
                        {
                            val = r.Value;
                        }
                        XmlHelper.AppendElementInnerText(doc, metarootnode, r.Key, val);
                    }
                }
            }

            XmlElement sourcesnode = doc.CreateElement("sources");
            rootnode.AppendChild(sourcesnode);
            lock (sourceList)
            {
                foreach (DeploymentSource source in (sources != null ? sources : sourceList))
                {
                    // Only sources whose profile equals the device's profile exactly (ordinal,
                    // case-sensitive) are included. An empty match still leaves an empty "sources"
                    // element.
                    if (source.Profile.Equals(device.Profile))
                        sourcesnode.AppendChild(source.XmlWriteToTarget(doc));
                }
            }
            return rootnode;
        }

        public override XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt)
        {
            XmlNode node = base.XmlWrite(doc, wt);

            XmlHelper.AppendAttribute(doc, node, "category", this.category);
            XmlHelper.AppendAttribute(doc, node, "description", this.description);
            XmlHelper.AppendAttribute(doc, node, "initialized", this.initialized.ToString());
            XmlHelper.AppendAttribute(doc, node, "tlog", this.targetLog.ToString());
            XmlHelper.AppendAttribute(doc, node, "starttime", this.startTime.ToString());
            XmlHelper.AppendAttribute(doc, node, "autoarchive", this.autoArchive.ToString());
            XmlHelper.AppendAttribute(doc, node, "priority", this.priority.ToString());
            XmlHelper.AppendAttribute(doc, node, "status", this.status.ToString());
            // Flags are stored as their integer value, and XmlRead casts that number straight
            // back.
            XmlHelper.AppendAttribute(doc, node, "flags", ((int)this.flags).ToString());

            lock (containsProfiles)
            {
                // The cached profiles are joined with ";". For example, ["A", "B"] becomes "A;B",
                // and an empty cache gives "". XmlRead splits on the same character.
                String s = "";
                foreach (string p in this.containsProfiles)
                {
                    if (s.Length > 0)
                        s += ";";
                    s += p;
                }

                XmlHelper.AppendAttribute(doc, node, "profiles", s);
            }

            XmlElement elefinal = XmlHelper.AppendElementInnerText(doc, node, "finalmessage", this.finalMessage);
            XmlHelper.AppendAttribute(doc, elefinal, "restart", this.finalMessageRestart.ToString().ToLower());

            lock (sourceList)
            {
                XmlElement sourcesnode = doc.CreateElement("sources");
                node.AppendChild(sourcesnode);
                foreach (DeploymentSource source in sourceList)
                {
                    sourcesnode.AppendChild(source.XmlWrite(doc, wt));
                }

            }
            // Targets are left out of schema writes, so XmlRead of such a node leaves the current
            // targets unchanged, since it has no "targets" child to read.
            if (wt != XmlWriteType.SCHEMA)
            {
                lock (targetList)
                {
                    XmlElement targetsnode = doc.CreateElement("targets");
                    node.AppendChild(targetsnode);
                    foreach (DeploymentTarget target in targetList.Values)
                    {
                        targetsnode.AppendChild(target.XmlWrite(doc, wt));
                    }
                }
            }
            return node;
        }

        public override bool XmlRead(System.Xml.XmlNode node)
        {
            if (base.XmlRead(node))
            {
                // A missing category attribute becomes "default", not the field's initial "". A
                // missing description keeps the current value.
                this.category = XmlHelper.GetAttribute(node, "category", "default");
                this.description = XmlHelper.GetAttribute(node, "description", this.description);
                // bool.Parse accepts only "True" or "False" (in any case), so any other value
                // throws instead of returning false.
                this.initialized = bool.Parse(XmlHelper.GetAttribute(node, "initialized", "False"));
                this.targetLog = bool.Parse(XmlHelper.GetAttribute(node, "tlog", "True"));
                this.autoArchive = bool.Parse(XmlHelper.GetAttribute(node, "autoarchive", "False"));
                this.startTime.Parse(XmlHelper.GetAttribute(node, "starttime", "0"));
                // The status and priority names are matched ignoring case, and an unknown name
                // makes Enum.Parse throw.
                this.status = (DeployStatus)Enum.Parse(typeof(DeployStatus), XmlHelper.GetAttribute(node, "status", DeployStatus.Unknown.ToString()), true);
                this.priority = (DeploymentPriority)Enum.Parse(typeof(DeploymentPriority), XmlHelper.GetAttribute(node, "priority", DeploymentPriority.Normal.ToString()), true);
                this.flags = (DeploymentFlag)XmlHelper.GetAttributeAsInt(node, "flags", 0);

                lock (this.containsProfiles)
                {
                    this.containsProfiles.Clear();
                    // The cache is taken straight from the stored attribute rather than rebuilt
                    // from the sources. When the attribute is absent, the cache stays empty.
                    string prfs = XmlHelper.GetAttribute(node, "profiles");
                    if (prfs != null)
                        this.containsProfiles = new List<string>(prfs.Split(new char[] { ';' }));
                }


                if (node.HasChildNodes)
                {
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.Name.Equals("finalmessage", StringComparison.CurrentCultureIgnoreCase))
                        {
                            this.finalMessage = child.InnerText;
                            this.finalMessageRestart = bool.Parse(XmlHelper.GetAttribute(child, "restart", "False"));
                        }
                        else if (child.Name.Equals("sources", StringComparison.CurrentCultureIgnoreCase))
                        {
                            lock (sourceList)
                            {
                                // The sources are replaced wholesale by the child nodes.
                                // ReadProfiles is not called here, so the cache keeps what was
                                // just read from "profiles".
                                sourceList.Clear();
                                foreach (XmlNode sourceNode in child.ChildNodes)
                                {
                                    sourceList.Add(new DeploymentSource(sourceNode));
                                }
                            }
                        }
                        else if (child.Name.Equals("targets", StringComparison.CurrentCultureIgnoreCase))
                        {
                            lock (targetList)
                            {
                                targetList.Clear();
                                foreach (XmlNode n in child.ChildNodes)
                                {
                                    DeploymentTarget d = new DeploymentTarget((n as XmlNode));
                                    // Dictionary.Add throws if two target nodes share an id after
                                    // lower-casing.
                                    targetList.Add(d.Id.ToLower(), d);
                                }
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }
#endregion

        public override string ToString()
        {
            return base.ToString() + "-" + status.ToString();
        }

        /// <summary>
        /// Starts from CloneInfo's copy of the scalar settings. Each source is then cloned through
        /// AddSource, which rebuilds the copy's profile cache from those sources, and each target
        /// is cloned through AddTarget. The locks taken are this instance's, while the copy's own
        /// locks are taken inside AddSource and AddTarget.
        /// </summary>
        public override object Clone()
        {
            Deployment d = (Deployment)CloneInfo();
            d.loadState = this.loadState;
            lock (sourceList)
            {
                foreach (DeploymentSource source in sourceList)
                {
                    d.AddSource((DeploymentSource)source.Clone());
                }
            }
            lock (targetList)
            {
                foreach (DeploymentTarget target in targetList.Values)
                {
                    d.AddTarget((DeploymentTarget)target.Clone());
                }
            }
            return d;
        }

        /// <summary>
        /// Copies only the settings, flags and profile cache onto a new empty deployment prepared
        /// by CloneBase. Sources and targets are not copied, so the result has none.
        /// </summary>
        public object CloneInfo()
        {
            Deployment d = (Deployment)base.CloneBase(new Deployment());
            d.targetLog = targetLog;
            d.autoArchive = autoArchive;
            d.category = this.category;
            d.description = this.description;
            d.startTime.Value = this.startTime.Value;
            d.priority = this.priority;
            d.status = this.status;
            d.initialized = this.initialized;
            d.finalMessage = this.finalMessage;
            d.finalMessageRestart = this.finalMessageRestart;
            lock (this.containsProfiles)
            {
                d.containsProfiles.AddRange(new List<string>(this.containsProfiles));
            }

            d.flags = this.flags;
            return d;
        }

        /// <summary>
        /// Overwrites this deployment with d's state, including its name and creation time. The
        /// sources, targets and profile cache are cleared first. Clones of d's sources are then
        /// added, which rebuilds the cache, followed by clones of d's targets, and finally the
        /// metadata is merged from d.
        /// </summary>
        public void Update(Deployment d)
        {
            this.name = d.name;
            this.targetLog = d.targetLog;
            this.autoArchive = d.autoArchive;
            this.category = d.category;
            this.description = d.description;
            this.startTime.Value = d.startTime.Value;
            this.Created = d.Created;
            this.priority = d.priority;
            this.status = d.status;
            this.initialized = d.initialized;
            this.finalMessage = d.finalMessage;
            this.finalMessageRestart = d.finalMessageRestart;
            
            this.flags = d.flags;

            ClearSources();
            ClearTargets();
            lock (containsProfiles)
            {
                containsProfiles.Clear();
            }
            foreach (DeploymentSource source in d.sourceList)
            {
                this.AddSource((DeploymentSource)source.Clone());
            }

            foreach (DeploymentTarget target in d.targetList.Values)
            {
                this.AddTarget((DeploymentTarget)target.Clone());
            }
            
            meta.UpdateMetadata(d.meta, true);
        }
    }
}
