/*
 * Keeps a work item's status history. Each WorkStatus records an action, a status value, optional
 * text and a file-time stamp. Work holds the latest of these as its current status, and keeps
 * every entry added by SetStatus, XmlRead or deserialization in a list sorted by that stamp. Both
 * types round-trip through binary serialization under fixed entry names and through XML. In XML,
 * Work writes its current status followed by a log element, which is left out for Simple output;
 * XmlRead turns that log back into history entries. Work locks the history list whenever it reads
 * or changes the current status or the list, except while deserializing.
 */
namespace Welronix.Remote.Work
{
    using System;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using System.Collections.Generic;
    using System.Xml;

    using Welronix.Util;
    using Welronix.Xml;

    /// <summary>
    /// One timestamped entry in a work item's status history; time is held as a Windows file time.
    /// </summary>
    [Serializable]
    public class WorkStatus : ISerializable, IXmlReadWrite, ICloneable
    {
        private EWorkStatus status;
        private string action;
        private string statusText;
        /// <summary>
        /// Holds the stamp as raw file-time ticks. The Time property converts to and from DateTime,
        /// while FileTime exposes the ticks that Work uses as history keys.
        /// </summary>
        private SafeLong time = new SafeLong(0);

        public static string XMLNODENAME = "workstatus";


        /// <summary>
        /// Goes through the parameterless constructor, so the time is the current file time and the
        /// text is null; only status and action are then replaced.
        /// </summary>
        public static WorkStatus New(string action, EWorkStatus s)
        {
            return new WorkStatus() { status = s, action = action };
        }

        // Constructors

        #region Constructors

        public WorkStatus()
            : this("", EWorkStatus.Unknown, DateTime.Now.ToFileTime(), null)
        {
        }

        /// <summary>
        /// time must be a file time as produced by DateTime.ToFileTime, in 100-nanosecond ticks.
        /// Work passes its unique history key here, so the entry's FileTime equals that key.
        /// </summary>
        public WorkStatus(string action, EWorkStatus status, long time, string text)
        {
            this.action = action;
            this.status = status;
            this.time.Value = time;
            this.statusText = text;
        }


        #region Xml constructor

        public WorkStatus(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        #endregion


        #region Serializable constructor

        /// <summary>
        /// Entry names must match those written by GetObjectData. Every entry is required, so a
        /// stream missing any of them throws.
        /// </summary>
        protected WorkStatus(SerializationInfo info, StreamingContext context)
        {
            this.action = info.GetString("action");
            this.status = (EWorkStatus)info.GetValue("status", typeof(EWorkStatus));
            this.statusText = info.GetString("text");
            this.time.Value = info.GetInt64("time");
        }

        #endregion

        #endregion

        // Serializable implementation

        #region Serializable implementation

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("action", this.action);
            info.AddValue("status", this.status);
            info.AddValue("time", this.time.Value);
            info.AddValue("text", this.statusText);
        }

        #endregion



        // Class implementation

        #region Class implementation

        public void SetStatus(EWorkStatus status)
        {
            // Changes the status and restamps the time to now, but leaves action and text as they
            // were. Work does not call this; it records each change as a new entry instead.
            this.status = status;
            this.time.Value = DateTime.Now.ToFileTime();
        }

        public string Action
        {
            get { return this.action; }
            set { this.action = value; }
        }

        public EWorkStatus Status
        {
            get { return this.status; }
        }

        public string Text
        {
            get { return this.statusText; }
        }

        public DateTime Time
        {
            // DateTime.FromFileTime yields local time, and the setter's ToFileTime converts local
            // time back to UTC-based ticks.
            get { return DateTime.FromFileTime(this.time.Value); }
            set { this.time.Value = value.ToFileTime(); }
        }

        public long FileTime
        {
            get { return this.time.Value; }
            set { this.time.Value = value; }
        }

        public override string ToString()
        {
            return this.status.ToString();
        }

        #endregion


        // IXmlReadWrite implementation

        #region IXmlReadWrite implementation

        public string XmlNodeName
        {
            get { return WorkStatus.XMLNODENAME; }
        }

        
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement xmlStatus = doc.CreateElement(WorkStatus.XMLNODENAME);
            // Writes the file-time ticks as text; XmlRead parses them back with a default of "0".
            XmlHelper.AppendAttribute(doc, xmlStatus, "time", this.time.ToString());
            XmlHelper.AppendAttribute(doc, xmlStatus, "action", this.action);
            XmlHelper.AppendAttribute(doc, xmlStatus, "status", this.status.ToString());
            if (this.statusText != null)
            {
                xmlStatus.InnerText = this.statusText;
            }

            return xmlStatus;
        }

        public bool XmlRead(XmlNode node)
        {
            // The element name is matched in any case here, but Work.XmlRead only hands over
            // children whose name is exactly the lowercase constant.
            if (node.Name.ToLower().Equals(WorkStatus.XMLNODENAME))
            {
                // A missing time attribute parses as 0, and a missing action becomes the empty
                // string.
                this.time.Parse(XmlHelper.GetAttribute(node, "time", "0"));
                this.action = XmlHelper.GetAttribute(node, "action", "");
                // Parsing ignores case, and a missing or unknown status value throws.
                this.status = (EWorkStatus)Enum.Parse(typeof(EWorkStatus), XmlHelper.GetAttribute(node, "status"), true);

                if (StringUtil.HasContent(node.InnerText))
                {
                    this.statusText = node.InnerText;
                }

                return true;
            }
            return false;
        }

        #endregion

        // ICloneable implementation
        
        #region ICloneable

        public object Clone()
        {
            WorkStatus ws;

            // The copy gets its own time holder from the field initializer, so changing the
            // clone's time leaves the source alone.
            lock (this)
            {
                ws = new WorkStatus(this.action, this.status, this.time.Value, this.statusText);
            }

            return ws;
        }

        #endregion
    }


    /// <summary>
    /// A work item with its current status and a history keyed by file time; the history list also
    /// serves as the lock for all status access.
    /// </summary>
    [Serializable]
    public class Work : ISerializable, IXmlReadWrite, ICloneable
    {
        /// <summary>
        /// Only XmlRead, deserialization and Clone assign this; Clone copies it from another
        /// instance.
        /// </summary>
        private bool archived = false;
        private WorkStatus currentStatus;
        /// <summary>
        /// SortedList keeps keys ascending, so iterating Values yields the history oldest first.
        /// </summary>
        private SortedList<long, WorkStatus> status = new SortedList<long, WorkStatus>();

        public static string XMLNODENAME = "work";

        
        // Constructors

        #region Constructors

        public Work()
        {
            // This placeholder is not added to the history, so StatusLog returns null and
            // ContainsStatus finds nothing until SetStatus runs.
            this.currentStatus = WorkStatus.New("", EWorkStatus.Unknown);
        }


        #region Xml constructor

        /// <summary>
        /// Field initializers give an empty history before XmlRead runs. currentStatus stays null
        /// unless the node has a workstatus child.
        /// </summary>
        public Work(XmlNode node)
        {
            if (!this.XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        #endregion


        #region Serializable constructor

        protected Work(SerializationInfo info, StreamingContext context)
        {
            // Reads back the three entries GetObjectData writes. The history and current status
            // come from the stream as deserialized objects and replace the empty list from the
            // field initializer.
            this.status         = (SortedList<long, WorkStatus>)info.GetValue("status", typeof(SortedList<long, WorkStatus>));
            this.currentStatus  = (WorkStatus)info.GetValue("cstatus", typeof(WorkStatus));
            this.archived       = info.GetBoolean("archived");
        }

        #endregion

        #endregion

        // Serializable implementation

        #region Serializable implementation

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("status", this.status);
            info.AddValue("cstatus", this.currentStatus);
            info.AddValue("archived", this.archived);
        }

        #endregion



        // Class implementation

        #region Class implementation

        public bool Archived
        {
            get { return this.archived; }
        }

        public EWorkStatus Status
        {
            get 
            {
                EWorkStatus s;

                // The lock is the one SetStatus holds, so this read waits for any status change in
                // progress.
                lock (this.status)
                {
                    s = this.currentStatus.Status;
                }

                return s;
            }
        }

        public string StatusText
        {
            get
            {
                string t;

                lock (this.status)
                {
                    t = this.currentStatus.Text;
                }

                return t;
            }
        }

        public DateTime StatusTime
        {
            get
            {
                DateTime t;

                lock (this.status)
                {
                    t = this.currentStatus.Time;
                }

                return t;
            }
        }

        public string StatusAction
        {
            get
            {
                string a;

                lock (this.status)
                {
                    a = this.currentStatus.Action;
                }

                return a;
            }
        }

        public void SetStatus(string action, EWorkStatus s)
        {
            this.SetStatus(action, s, null);
        }

        /// <summary>
        /// An empty action falls back to the current action.
        /// </summary>
        public void SetStatus(string action, EWorkStatus s, string t)
        {
            lock (this.status)
            {
                // For example, calling SetStatus("", s) after an entry whose action is "copy"
                // records a new entry whose action is also "copy".
                if (!StringUtil.HasContent(action))
                {
                    action = this.currentStatus.Action;
                }

                // The current time in file-time form serves as both the history key and the new
                // entry's stamp, so keys and FileTime stay equal.
                long ts = DateTime.Now.ToFileTime();
                // File-time resolution can repeat for calls close together, so the key is bumped
                // by one tick until unique; two calls in the same tick get t and t+1.
                while (this.status.ContainsKey(ts))
                {
                    ts = ts + 1;
                }
                
                WorkStatus ws = new WorkStatus(action, s, ts, t);
                this.status.Add(ts, ws);
                // The newest SetStatus entry becomes current even if, after a clock change, its
                // key sorts before older entries.
                this.currentStatus = ws;
            }
        }
            
        /// <summary>
        /// Compares the action with case-sensitive string equality and the status exactly, scanning
        /// every history entry. A current status that is not in the history, such as the
        /// constructor's placeholder, is never checked.
        /// </summary>
        public bool ContainsStatus(string action, EWorkStatus s)
        {
            bool b = false;

            lock (this.status)
            {
                foreach (WorkStatus ws in this.status.Values)
                {
                    if (ws.Action.Equals(action) && ws.Status == s)
                    {
                        b = true; break;
                    }
                }
            }

            return b;
        }

        /// <summary>
        /// Entries come out in key order, oldest first.
        /// </summary>
        public WorkStatus[] StatusLog
        {
            get
            {
                WorkStatus[] log = null;

                lock (this.status)
                {
                    if (this.status.Count > 0)
                    {
                        log = new WorkStatus[this.status.Count];

                        int i = 0;
                        foreach (WorkStatus ws in this.status.Values)
                        {
                            // Returns copies so callers cannot alter the history; returns null,
                            // not an empty array, when there is no history.
                            log[i++] = (WorkStatus)ws.Clone();
                        }
                    }
                }

                return log;
            }
        }


        #endregion




        // IXmlReadWrite implementation

        #region IXmlReadWrite implementation

        public string XmlNodeName
        {
            get { return Work.XMLNODENAME; }
        }


        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement xmlWork = doc.CreateElement(Work.XMLNODENAME);
            // bool.ToString writes True or False, which bool.Parse in XmlRead accepts because it
            // ignores case.
            XmlHelper.AppendAttribute(doc, xmlWork, "archived", this.archived.ToString());

            lock (this.status)
            {
                // The current status is written as a direct child ahead of the log, which is how
                // XmlRead tells it apart from history entries.
                xmlWork.AppendChild(this.currentStatus.XmlWrite(doc, wt));
                // Simple output carries only the current status; other write types add the full
                // log.
                if (wt != XmlWriteType.Simple)
                {
                    XmlElement xmlLog = XmlHelper.AppendElement(doc, xmlWork, "log");
                    foreach (WorkStatus ws in this.status.Values)
                    {
                        xmlLog.AppendChild(ws.XmlWrite(doc, wt));
                    }
                }
            }

            return xmlWork;

        }

        public bool XmlRead(System.Xml.XmlNode node)
        {
            if (node.Name.ToLower().Equals(Work.XMLNODENAME))
            {
                // A missing archived attribute reads as false; any text other than true or false
                // makes bool.Parse throw.
                this.archived = bool.Parse(XmlHelper.GetAttribute(node, "archived", "false"));

                // Children are handled in document order and matched by exact lowercase name, and
                // any others are ignored. The history is not cleared first, so reading into a Work
                // that already has entries adds to them.
                foreach (XmlNode cn in node.ChildNodes)
                {
                    if (cn.Name.Equals(WorkStatus.XMLNODENAME))
                    {
                        lock (this.status)
                        {
                            // A later workstatus child replaces an earlier one, so the last one
                            // wins.
                            this.currentStatus = new WorkStatus(cn);
                        }
                    }
                    else if (cn.Name.Equals("log") && cn.HasChildNodes)
                    {
                        foreach (XmlNode sn in cn.ChildNodes)
                        {
                            if (sn.Name.Equals(WorkStatus.XMLNODENAME))
                            {
                                // Each log entry keeps the time it was written with, and that time
                                // becomes its key.
                                WorkStatus ws = new WorkStatus(sn);
                                lock (this.status)
                                {
                                    // Duplicate file times in the log make Add throw, which ends
                                    // the read.
                                    this.status.Add(ws.FileTime, ws);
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


        // ICloneable implementation
        

        #region ICloneable implementation

        public object Clone()
        {
            // The constructor's placeholder status is overwritten below. Only the source's lock is
            // taken, since the new instance is still local to this method.
            Work work = new Work();

            work.archived = this.Archived;
            lock (this.status)
            {
                work.currentStatus = (WorkStatus)this.currentStatus.Clone();
                foreach (WorkStatus ws in this.status.Values)
                {
                    // The history entries are shared with the clone rather than copied; only the
                    // current status is cloned.
                    work.status.Add(ws.FileTime, ws);
                }
            }

            return work;
        }

        #endregion
    }
}
