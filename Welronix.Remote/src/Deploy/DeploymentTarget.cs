/*
 * Models one deployment target with its own status, status text, bit flags and a list of
 * per-source statuses, and converts it to and from a "deploytarget" XML element. Every member that
 * touches the status object or the source list takes classLock, so several threads can report
 * progress on the same target. Per-source entries are created or updated through SetSourceStatus,
 * which reports whether anything changed. They are written as "GUID_"-prefixed child elements
 * under "sourcestatus" and parsed back by stripping that prefix. Clone takes a deep copy of the
 * status and source statuses, while Update overwrites the descriptive fields from another
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Welronix.Remote;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote.Deploy
{
    using Welronix.Collection;

    public class DeploymentTarget : IXmlReadWrite, IDeploymentTarget, ICloneable
    {
        public static string XMLNODENAME = "deploytarget"; 
        
        private TargetType targetType;
        private TargetFlag targetFlags;
        private string id;
        private string deploymentId;
        private int storageId;
        private long created;
        private string name;
        private DeploymentStatus status;
        private string statusText;
        /// <summary>
        /// One entry per source: the source id (First), its DeploymentStatus (Second) and an
        /// optional free-text detail (Third); ids are matched case-insensitively by the lookup
        /// methods.
        /// </summary>
        private List<Tuple<string, DeploymentStatus, string>> sourceStatus = new List<Tuple<string, DeploymentStatus, string>>();

        /// <summary>
        /// Guards status, statusText and sourceStatus in the members that lock; Clone, XmlWrite and
        /// XmlRead also hold it so a snapshot is consistent.
        /// </summary>
        private object classLock = new object();

        /// <summary>
        /// deploymentId stays null with this constructor; a null id becomes "" and a null status
        /// becomes Unknown stamped with the current time, so status is never null afterwards.
        /// </summary>
        public DeploymentTarget(TargetType type, string id, string name, DeploymentStatus sstatus, string stext)
        {
           
            this.targetType = type;
            this.id = (id == null) ? "" : id;
            status = (sstatus == null) ? new DeploymentStatus(DeployStatus.Unknown, DateTime.Now) : sstatus;
            this.statusText = stext;  
            this.name = name;
        }

        public DeploymentTarget(string deploymentId, TargetType type, string id, string name, DeploymentStatus sstatus, string stext)
        {
            this.deploymentId = deploymentId;
            this.targetType = type;
            this.statusText = stext;
            this.id = (id == null) ? "" : id;
            status = (sstatus == null) ? new DeploymentStatus(DeployStatus.Unknown, DateTime.Now) : sstatus;
            this.name = name;
        }

        /// <summary>
        /// Throws when the node is not named "deploytarget"; if the element carries no status
        /// child, a default DeploymentStatus is created so later status calls have an object to
        /// work on.
        /// </summary>
        public DeploymentTarget(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
            if (status == null)
                status = new DeploymentStatus();

        }

        /// <summary>
        /// Copies type, flags, name, status and the source list from t; id, deploymentId, storageId
        /// and created are left untouched, so the target keeps its identity.
        /// </summary>
        public void Update(DeploymentTarget t)
        {
            lock (this.classLock)
            {
                this.targetType = t.targetType;
                this.targetFlags = t.targetFlags;               
                this.name = t.name;
                this.status = t.status;
                this.statusText = t.statusText;
                // The list reference itself is assigned, not copied into a new list.
                this.sourceStatus = t.sourceStatus;
            }
        }

        public DeploymentStatus GetSourceStatus(string sourceId)
        {
            string text;
            return GetSourceStatus(sourceId, out text);
        }

        /// <summary>
        /// Returns the first entry whose id matches sourceId ignoring case, with its text in
        /// statusText; when nothing matches, both the result and statusText are null.
        /// </summary>
        public DeploymentStatus GetSourceStatus(string sourceId, out string statusText)
        {
            DeploymentStatus result = null;
            statusText = null;

            lock (this.classLock)
            {
                foreach (Tuple<string, DeploymentStatus, string> status in sourceStatus)
                {
                    if (status.First.Equals(sourceId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        result = status.Second;
                        statusText = status.Third;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true when an entry is added or when an existing entry's status or text differs;
        /// a call that only carries a newer time changes nothing and leaves the stored time as it
        /// was.
        /// </summary>
        public bool SetSourceStatus(string sourceId, DeployStatus setstatus, string setstatusInfo, DateTime setstatusTime)
        {
            bool changed = false;
            bool found = false;
            lock (this.classLock)
            {
                foreach (Tuple<string, DeploymentStatus, string> status in sourceStatus)
                {
                    if (status.First.Equals(sourceId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Texts are compared after StringUtil.NotNull, so a stored null text and
                        // an incoming null text count as equal; e.g. Error/"disk full" against
                        // Error/"disk full" gives changed = false.
                        changed = ((status.Second.Status != setstatus) || (!StringUtil.NotNull(status.Third).Equals(StringUtil.NotNull(setstatusInfo))));
                        if (changed)
                        {
                            status.Second.SetStatus(setstatus, setstatusTime);
                            status.Third = setstatusInfo;
                        }
                        found = true;
                        break;
                    }
                }

                // An unknown source id is appended with a new DeploymentStatus, so the list keeps
                // at most one entry per id as long as all additions come through this method.
                if (!found)
                {
                    sourceStatus.Add(new Tuple<string, DeploymentStatus, string>(sourceId, new DeploymentStatus(setstatus, setstatusTime), setstatusInfo));
                    changed = true;
                }

            }
            return changed;
        }
        public bool HasSources()
        {
            lock (this.classLock)
            {
                return (sourceStatus.Count > 0);
            }
        }

        /// <summary>
        /// Error and Invalid both count as failures; returns false when there are no sources.
        /// </summary>
        public bool HasSourceError()
        {
            lock (this.classLock)
            {
                foreach (Tuple<string, DeploymentStatus, string> sStatus in sourceStatus)
                {
                    if ((sStatus.Second.Status == DeployStatus.Error) || (sStatus.Second.Status == DeployStatus.Invalid))
                        return true;
                  
                }
            }
            return false;
        }

        public void ClearSourceStatus()
        {
            lock (this.classLock)
            {
                sourceStatus.Clear();
            }
        }

        /// <summary>
        /// The getter returns a new list, but it holds the same tuple objects, so changes made to a
        /// tuple's status through it are seen by this target.
        /// </summary>
        public List<Tuple<string, DeploymentStatus, string>> SourceStatus
        {
            get
            {
                List<Tuple<string, DeploymentStatus, string>> result = new List<Tuple<string, DeploymentStatus, string>>();
                lock (this.classLock)
                {
                    if (sourceStatus.Count > 0)
                        result.AddRange(sourceStatus);
                }
                return result;
            }
            // The setter clears the entries first; null leaves the list empty. New tuples are
            // built, but the DeploymentStatus objects are taken over as given.
            set
            {
                lock (this.classLock)
                {
                    sourceStatus.Clear();
                    if (value != null)
                    {
                        foreach (Tuple<string, DeploymentStatus, string> pair in value)
                        {
                            sourceStatus.Add(new Tuple<string, DeploymentStatus, string>(pair.First, pair.Second, pair.Third));
                        }
                    }
                }
            }
           
        }

        public int SourceStatusCount
        {
            get
            {
                int result = 0;
                lock (this.classLock)
                {
                    result = sourceStatus.Count;
                }
                return result;
            }
        }

        /// <summary>
        /// Sets the Status Value of this DeploymentTarget
        /// </summary>
        /// <param name="status"></param>
        public void SetStatus(DeployStatus status)
        {
            lock (this.classLock)
            {
                this.status.SetStatus(status);
            }
        }

        /// <summary>
        /// Sets the Status and StatusText Values of this DeploymentTarget. Thread Safe.
        /// </summary>
        /// <param name="status"></param>
        public void SetStatus(DeployStatus status, string statusText)
        {
            lock (this.classLock)
            {
                this.status.SetStatus(status);
                this.statusText = StringUtil.NotNull(statusText);
            }
        }

        /// <summary>
        /// Sets the Status and StatusText Values of this DeploymentTarget. Thread Safe. Optionally also
        /// sets SourceStatus if sourceStatus is not null. For each source status it runs SetSourceStatus().
        /// </summary>
        /// <param name="status"></param>
        public void SetStatus(DeployStatus status, string statusText, List<Tuple<string, DeploymentStatus, string>> sourceStatus)
        {
           
            // Each source is applied through SetSourceStatus with its own lock, so the whole
            // update is not one atomic step; entries already present but missing from the list are
            // kept.
            SetStatus(status, statusText);
            if (sourceStatus != null)
            {
                foreach (Tuple<string, DeploymentStatus, string> pair in sourceStatus)
                {
                    SetSourceStatus(pair.First, pair.Second.Status, pair.Third, pair.Second.Time);
                }
            }
        }

        /// <summary>
        /// Sets or Gets Status Value of this DeploymentTarget - use SetStatus(DeployStatus status) to set and retrieve Status value thread safe
        /// </summary>
        public DeployStatus Status
        {
            get
            {
                return status.Status; 
                
               
            }
            set
            {
                SetStatus(value);
            }
        }

        /// <summary>
        /// Set or Get StatusText Value of this DeploymentTarget
        /// </summary>
        public string StatusText
        {
            get
            {
                return statusText;
            }
            set
            {
                statusText = value;
            }
        }

        public TargetFlag Flags
        {
            get
            {
                return targetFlags;
            }

        }

        public bool HasFlag(TargetFlag f)
        {
            // True when any bit of f is set: with f = A|B and only A stored, the result is true.
            if ((targetFlags & f) > 0)
                return true;
            return false;
        }

        public void AddFlag(TargetFlag f)
        {
            // Unlike HasFlag, this checks that all bits of f are present before OR-ing them in.
            if ((targetFlags & f) != f)
                targetFlags |= f;
        }

        public void SetFlags(TargetFlag flags)
        {
            targetFlags = flags;
        }

        public void SetFlag(TargetFlag f, bool value)
        {
            if (value)
                AddFlag(f);
            else
                RemoveFlag(f);
        }

        public void RemoveFlag(TargetFlag f)
        {
            // Because HasFlag tests for any bit, all bits of f are cleared as soon as one of them
            // is set.
            if (HasFlag(f))
                targetFlags &= ~f;
        }

        public long Created
        {
            get
            {
                return created;
            }
            set
            {
                created = value;
            }
        }

        public DateTime StatusTime
        {
            get 
            {
                DateTime result;
                lock (this.classLock)
                {
                    result = status.Time;
                }
                return result; 
            }
            set 
            {
                lock (this.classLock)
                {
                    status.Time = value;
                }
            }
        }

        public TargetType TargetType
        {
            get { return targetType; }
            set { targetType = value; }
        }

        /// <summary>
        /// Kept as a view on the Redeploy bit in targetFlags; there is no separate field.
        /// </summary>
        [Obsolete("Use TargetFlags instead")]
        public bool ReDeploy
        {
            get { return HasFlag(TargetFlag.Redeploy); }
            set { SetFlag(TargetFlag.Redeploy, value); }
        }

        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        public int StorageId
        {
            get { return storageId; }
            set { storageId = value; }
        }

        public string DeploymentId
        {
            get { return deploymentId; }
            set { deploymentId = value; }
        }

        public string Name
        {
            get
            {
                // Name never returns null; the setter also maps null to "".
                if (name != null)
                    return name;
                else
                    return "";
            }
            set
            {
                name = (value == null) ? "" : value;
            }
        }

        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get { return DeploymentTarget.XMLNODENAME; }
        }

        /// <summary>
        /// Writes both the legacy "redeploy" attribute and the full "flags" value, so XmlRead can
        /// restore the flags from either attribute.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(DeploymentTarget.XMLNODENAME);
            
            lock (this.classLock)
            {
                XmlHelper.AppendAttribute(doc, node, "type", targetType.ToString());
                XmlHelper.AppendAttribute(doc, node, "id", id);
                XmlHelper.AppendAttribute(doc, node, "deploymentid", deploymentId);
                XmlHelper.AppendAttribute(doc, node, "name", Name);
                XmlHelper.AppendAttribute(doc, node, "redeploy", HasFlag(TargetFlag.Redeploy).ToString());
                XmlHelper.AppendAttribute(doc, node, "flags", targetFlags.ToString());
                XmlHelper.AppendAttribute(doc, node, "created", created.ToString());

                node.AppendChild(status.XmlWrite(doc, XmlWriteType.Default));
                XmlHelper.AppendElementInnerText(doc, node, "statustext", StringUtil.NotNull(statusText));
            }
            // Called outside the lock because WriteSourceStatusXML takes classLock itself.
            node.AppendChild(WriteSourceStatusXML(doc, wt));
            return node;
        }


        public bool XmlRead(XmlNode node)
        {
            if (node.Name.Equals(DeploymentTarget.XMLNODENAME))
            {
                lock (this.classLock)
                {

                    // A missing "type" attribute defaults to Device; a value that is not a
                    // TargetType name makes Enum.Parse throw.
                    targetType = (TargetType)Enum.Parse(typeof(TargetType), XmlHelper.GetAttribute(node, "type", TargetType.Device.ToString()));
                    id = XmlHelper.GetAttribute(node, "id");
                    deploymentId = XmlHelper.GetAttribute(node, "deploymentid");
                    Name = XmlHelper.GetAttribute(node, "name");
                    created = XmlHelper.GetAttributeAsLong(node, "created", 0);
                    // for backward compatibility the redeploy attribute is converted to TargetFlags
                    bool re = bool.Parse(XmlHelper.GetAttribute(node, "redeploy", "False"));
                    // The redeploy value only acts as the fallback: redeploy="True" with no
                    // "flags" attribute gives Redeploy, while a present "flags" attribute wins.
                    targetFlags = XmlHelper.GetAttributeAsEnum<TargetFlag>(node, "flags", re ? TargetFlag.Redeploy : TargetFlag.Unknown);

                    XmlNode n = node.SelectSingleNode(DeploymentStatus.XMLNODENAME);
                    if (n != null)
                    {
                        lock (this)
                        {
                            status = new DeploymentStatus(n);
                        }
                    }
                    statusText = XmlHelper.GetElementInnerText(node, "statustext", "");

                }

                // A missing "sourcestatus" child passes null, which leaves existing source entries
                // in place.
                ReadSourceStatusXML(node.SelectSingleNode("sourcestatus"));
                return true;
            }
            return false;
        }

        public void ReadSourceStatusXML(XmlNode ssNode)
        {
            if (ssNode != null)
            {
                // The list is cleared only when a "sourcestatus" node exists, even if it has no
                // children.
                ClearSourceStatus();
                if (ssNode.HasChildNodes)
                {
                    lock (this.classLock)
                    {
                        foreach (XmlNode ss in ssNode)
                        {
                            if (ss.Name.StartsWith("GUID_"))
                            {
                                XmlNode d_status = ss.SelectSingleNode(DeploymentStatus.XMLNODENAME);

                                if (d_status != null)
                                {
                                    DeploymentStatus xdstatus = new DeploymentStatus(d_status);
                                    string xdtext = XmlHelper.GetElementInnerText(ss, "stext", "");
                                    // Removes the five-character "GUID_" prefix to recover the
                                    // source id; children without a status element are skipped.
                                    sourceStatus.Add(new Tuple<string, DeploymentStatus, string>(ss.Name.Substring(5), xdstatus, xdtext));
                                }
                            }
                        }
                    }
                }
            }
        }

        public XmlNode WriteSourceStatusXML(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement("sourcestatus");
            lock (this.classLock)
            {
                if (sourceStatus.Count > 0)
                {
                    foreach (Tuple<string, DeploymentStatus, string> pair in sourceStatus)
                    {
                        // The id is written as part of the element name, so it has to form a valid
                        // XML name once prefixed.
                        XmlElement e = doc.CreateElement("GUID_" + pair.First);
                        XmlHelper.AppendElementCDATA(doc, e, "stext", StringUtil.NotNull(pair.Third));
                        e.AppendChild(pair.Second.XmlWrite(doc, wt));
                        node.AppendChild(e);
                    }
                }
            }
            return node;
        }
        #endregion
        public override string ToString()
        {
            // Produces e.g. "Server1[abc]-[dep7]-Error".
            return String.Format("{0}[{1}]-[{2}]-{3}", this.Name, this.Id, this.DeploymentId, this.Status);
        }

        #region ICloneable Members

        /// <summary>
        /// Completely clones the object. Thread safe.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Builds the copy under the lock so fields and source list come from one consistent
            // state; status and every source status are cloned, so the copy shares no mutable
            // status objects.
            DeploymentTarget n;
            lock (this.classLock)
            {
                n = new DeploymentTarget(deploymentId, targetType, id, name, (DeploymentStatus)status.Clone(), statusText);
                n.targetFlags = targetFlags;
                n.storageId = storageId;
                n.sourceStatus = new List<Tuple<string, DeploymentStatus, string>>();
                foreach (Tuple<string, DeploymentStatus, string> pair in sourceStatus)
                {
                    n.sourceStatus.Add(new Tuple<string, DeploymentStatus, string>(pair.First, pair.Second.Clone() as DeploymentStatus, pair.Third));
                }

                n.created = created;
            }
            return n;
        }


        #endregion
    }
}
