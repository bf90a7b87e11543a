/*
 * Holds one mailbox's attributes together with its sync devices and two lists of allowed and
 * blocked sync device ids. Only those three lists are guarded, each by a lock on the list object
 * itself. Scalar fields are read and written without locking. XmlWrite and XmlRead round-trip the
 * whole object through a "mailbox" element whose attributes carry the scalars and whose "devices",
 * "allowed" and "blocked" children carry the lists. NeedUpdate compares this instance with another
 * one and reports each differing field as a name mapped to the other's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welronix.Xml;
using Welronix.Remote.Device;
using Welronix.Util;
using System.Xml;

namespace Welronix.Remote.User
{
    public class Mailbox : IXmlReadWrite
    {
        //attributes
        private long storageId;       // Mailbox.StorageId
        private string provider;      //the id of the owner/service - DEPRECATED, use 'ServiceId'
        private string id;            //id of the mailbox
        private string identity;      //this is the name in the service
        private string userId;        //this is the id in the service
        private string displayname;   //Display name
        private string email;         //the email for that user
        private string username;
        private bool syncEnabled;     //this can be set per user and passed down to the devices the user uses for sync
        private DateTime created;     //date time stamped for creation date
        /// <summary>
        /// Item counters start at zero, and XmlRead also falls back to zero when the attribute is
        /// absent.
        /// </summary>
        private Int64 totalItemSize = 0;
        private Int64 itemCount = 0;
        private string limitStatus;
        private DateTime lastLogon;
        /// <summary>
        /// Each of these three lists is also the lock object for its own access, so giving a field
        /// a new list instance while other threads hold the old one would split the locking.
        /// </summary>
        private List<SyncDevice> devices = new List<SyncDevice>();
        private List<string> blockedSyncDeviceId = new List<string>();
        private List<string> allowedSyncDeviceId = new List<string>();

        /// <summary>
        /// Archived is stored in and read from XML but is not among the fields NeedUpdate compares.
        /// </summary>
        private bool archived = false;
        private string serviceId;
        /// <summary>
        /// XmlRead lowercases the incoming element name before comparing it with this value, so any
        /// casing of "mailbox" is accepted on read, while XmlWrite always emits the lowercase form.
        /// </summary>
        public static readonly string XMLNODENAME = "mailbox";

        // Constructors
        public Mailbox() { }
        /// <summary>
        /// XmlRead returns false only when the element name does not match; malformed numeric or
        /// boolean attributes throw from inside XmlRead instead.
        /// </summary>
        public Mailbox(XmlNode node)
        {
            if (!XmlRead(node)) { throw new Exception("Failed to read XmlNode!"); }
        }
        /// <summary>
        /// The device count is taken under the lock; the output looks like "user1 [abc] email=a@b
        /// sync=True devices=2".
        /// </summary>
        public override string ToString()
        {
            int cnt;
            lock (devices) cnt = devices.Count;
            return string.Format("{0} [{1}] email={2} sync={3} devices={4}", username, id, email, syncEnabled.ToString(), cnt.ToString());
        }

        public void AddSyncDevice(SyncDevice d)
        {
            lock (devices) devices.Add(d);
        }
        /// <summary>
        /// Returns null rather than an empty array when there are no devices; otherwise it returns
        /// an array taken under the lock, which callers can enumerate without holding the lock.
        /// </summary>
        public SyncDevice[] SyncDevices
        {
            get
            {
                SyncDevice[] s = null;
                lock (devices)
                    if (devices.Count > 0) s = devices.ToArray();
                return s;
            }
        }
        public int NumSyncDevices
        {
            get
            {
                int cnt=0;
                lock (devices) cnt = devices.Count;
                return cnt;
            }
        }
        /// <summary>
        /// The getter returns null for an empty list; the setter always clears first, so assigning
        /// null or an empty array empties the list.
        /// </summary>
        public string[] BlockedSyncDeviceIds
        {
            get {
                string[] s = null;
                lock (blockedSyncDeviceId)
                    if (blockedSyncDeviceId.Count > 0) s = blockedSyncDeviceId.ToArray();
                return s;
            }
            set {
                lock (blockedSyncDeviceId)
                {
                    blockedSyncDeviceId.Clear();
                    if (value != null && value.Length > 0) blockedSyncDeviceId.AddRange(value);
                }
            }
        }
        /// <summary>
        /// Returns an empty string rather than null when the list is empty; otherwise the ids are
        /// passed to StringUtil.ToString with a space separator. NeedUpdate reports a changed list
        /// in this form.
        /// </summary>
        public string BlockedSyncDeviceIdsString
        {
            get
            {
                string s;
                lock (blockedSyncDeviceId)
                    s = blockedSyncDeviceId.Count > 0 ? StringUtil.ToString(blockedSyncDeviceId, ' ') : "";
                return s;
            }
        }
        /// <summary>
        /// No duplicate check: adding the same id twice stores it twice.
        /// </summary>
        public void AddBlockedSyncDeviceId(string sid)
        {
            lock(blockedSyncDeviceId) blockedSyncDeviceId.Add(sid);
        }
        /// <summary>
        /// A null or empty list is ignored without taking the lock.
        /// </summary>
        public void AddBlockedSyncDeviceIdList(List<string> list)
        {
            if (list != null && list.Count > 0)
                lock (blockedSyncDeviceId)
                    blockedSyncDeviceId.AddRange(list);
        }
        /// <summary>
        /// List.Remove drops only the first matching entry, so an id added twice stays present
        /// after one removal.
        /// </summary>
        public void RemoveBlockedSyncDeviceId(string sid)
        {
            lock(blockedSyncDeviceId) blockedSyncDeviceId.Remove(sid);
        }
        /// <summary>
        /// Uses default string equality, so the match is case-sensitive.
        /// </summary>
        public bool HasBlockedSyncDeviceId(string sid)
        {
            bool b;
            lock (blockedSyncDeviceId) b = blockedSyncDeviceId.Contains(sid);
            return b;
        }
        public bool HasBlockedSyncDeviceIds { 
            get {
                bool b;
                lock (blockedSyncDeviceId) b = blockedSyncDeviceId.Count > 0;
                return b;
            }
        }
        /// <summary>
        /// Mirrors BlockedSyncDeviceIds: null when empty, and the setter replaces the whole
        /// contents.
        /// </summary>
        public string[] AllowedSyncDeviceIds
        {
            get
            {
                string[] s = null;
                lock (allowedSyncDeviceId)
                    if (allowedSyncDeviceId.Count > 0) s = allowedSyncDeviceId.ToArray();                    
                return s;
            }
            set
            {
                lock (allowedSyncDeviceId)
                {
                    allowedSyncDeviceId.Clear();
                    if (value != null && value.Length > 0) allowedSyncDeviceId.AddRange(value);
                }
            }
        }
        public string AllowedSyncDeviceIdsString
        {
            get
            {
                string s;
                lock (allowedSyncDeviceId)
                    s = allowedSyncDeviceId.Count > 0 ? StringUtil.ToString(allowedSyncDeviceId, ' ') : "";
                return s;
            }
        }
        /// <summary>
        /// Duplicates are stored as given, as with the blocked list.
        /// </summary>
        public void AddAllowedSyncDeviceId(string sid)
        {
            lock(allowedSyncDeviceId) allowedSyncDeviceId.Add(sid);
        }
        public void AddAllowedSyncDeviceIdList(List<string> list)
        {
            if (list != null && list.Count > 0) 
                lock (allowedSyncDeviceId)
                    allowedSyncDeviceId.AddRange(list);
        }
        public void RemoveAllowedSyncDeviceId(string sid)
        {
            lock(allowedSyncDeviceId) allowedSyncDeviceId.Remove(sid);
        }
        public bool HasAllowedSyncDeviceId(string sid)
        {
            bool b;
            lock (allowedSyncDeviceId) b = allowedSyncDeviceId.Contains(sid);
            return b;
        }
        public bool HasAllowedSyncDeviceIds
        {
            get {
                bool b;
                lock (allowedSyncDeviceId) b = allowedSyncDeviceId.Count > 0;
                return b;
            }
        }

        public bool Archived { get => archived;  set => archived = value; }
        public Int64 StorageId { get => storageId; set => storageId = value; }
        public string Id { get => id; set => id = value; }
        public string Identity { get => identity; set => identity = value; }
        public string UserId { get => userId; set => userId = value; }
        public string ServiceId { get => serviceId; set => serviceId = value; }
        public string Provider { get => provider; set => provider = value; }
        public string EMail { get => email; set => email = value; }
        public string Username { get => username; set => username = value; }
        public string DisplayName { get => displayname; set => displayname = value; }
        public DateTime Created { get => created; set => created = value; }
        public bool SyncEnabled { get => syncEnabled; set => syncEnabled = value; }
        public long TotalItemSize { get => totalItemSize; set => totalItemSize = value; }
        public long ItemCount { get => itemCount; set => itemCount = value; }
        public string LimitStatus { get => limitStatus; set => limitStatus = value; }
        public DateTime LastLogon { get => lastLogon; set => lastLogon = value; }

        /// <summary>
        /// The argument m holds the values to compare against. Each differing field is added under
        /// a key such as "UserName" or "StorageLimitStatus" with m's value. For example, if only
        /// the email differs, upd is {"EMail": m.email} and the result is true. Id, provider,
        /// serviceId, storageId, created, archived and devices are not compared. A null m throws at
        /// the first field access.
        /// </summary>
        public bool NeedUpdate(Mailbox m, out Dictionary<string, object> upd)
        {
            upd = new Dictionary<string, object>();
            if (!StringUtil.Compare(username, m.username)) upd.Add("UserName", m.username);
            if (!StringUtil.Compare(displayname, m.displayname)) upd.Add("DisplayName", m.displayname);
            if (!StringUtil.Compare(identity, m.identity)) upd.Add("Identity", m.identity);
            if (!StringUtil.Compare(email, m.email)) upd.Add("EMail", m.email);
            if (!StringUtil.Compare(userId, m.userId)) upd.Add("UserId", m.userId);
            if (this.syncEnabled != m.syncEnabled) upd.Add("SyncEnabled", m.syncEnabled);
            if (this.totalItemSize != m.totalItemSize) upd.Add("TotalItemSize", m.totalItemSize);
            if (this.itemCount != m.itemCount) upd.Add("ItemCount", m.itemCount);
            // LastLogon is reported as a file-time long, the same form XmlWrite stores.
            if (this.lastLogon != m.lastLogon) upd.Add("LastLogon", m.lastLogon.ToFileTime());
            if(!StringUtil.Compare(this.limitStatus, m.limitStatus)) upd.Add("StorageLimitStatus",m.limitStatus);

            // Only this instance's list is locked; m's lists are read without taking m's locks.
            lock (allowedSyncDeviceId) {
                if (!Compare.ListEquals(allowedSyncDeviceId, m.allowedSyncDeviceId, false)) upd.Add("AllowedSyncDeviceIds", m.AllowedSyncDeviceIdsString);
            }
            lock (blockedSyncDeviceId) {
                if (!Compare.ListEquals(blockedSyncDeviceId, m.blockedSyncDeviceId, false)) upd.Add("BlockedSyncDeviceIds", m.BlockedSyncDeviceIdsString);
            }
            return (upd.Count > 0);
        }
   

        #region XmlReadWrite
        public string XmlNodeName { get { return XMLNODENAME; } }
        /// <summary>
        /// Both DateTime fields are written as Windows file times via ToFileTime. A value outside
        /// the file-time range, including an unset default DateTime, makes ToFileTime throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement n = doc.CreateElement(XmlNodeName);
            XmlHelper.AppendAttribute(doc, n, "id", StringUtil.NotNull(id));
            XmlHelper.AppendAttribute(doc, n, "provider", StringUtil.NotNull(provider));
            XmlHelper.AppendAttribute(doc, n, "Identity", StringUtil.NotNull(identity));
            XmlHelper.AppendAttribute(doc, n, "username", StringUtil.NotNull(username));
            XmlHelper.AppendAttribute(doc, n, "displayname", StringUtil.NotNull(displayname));
            XmlHelper.AppendAttribute(doc, n, "userid", StringUtil.NotNull(userId));
            XmlHelper.AppendAttribute(doc, n, "email", StringUtil.NotNull(email));
            XmlHelper.AppendAttribute(doc, n, "created", created.ToFileTime().ToString());
            XmlHelper.AppendAttribute(doc, n, "sync", syncEnabled.ToString());
            XmlHelper.AppendAttribute(doc, n, "archived", archived.ToString());
            XmlHelper.AppendAttribute(doc, n, "totalitemsize", totalItemSize.ToString());
            XmlHelper.AppendAttribute(doc, n, "itemcount", itemCount.ToString());
            XmlHelper.AppendAttribute(doc, n, "limitstatus", limitStatus);
            XmlHelper.AppendAttribute(doc, n, "lastlogon", lastLogon.ToFileTime().ToString());
            XmlHelper.AppendAttribute(doc, n, "serviceid", StringUtil.NotNull(serviceId));

            // The three container elements are written even when empty.
            XmlNode dvgs = XmlHelper.AppendElement(doc, n, "devices");

            lock (devices)
                foreach (var d in devices)
                    dvgs.AppendChild(d.XmlWrite(doc, wt));


            XmlNode allowed = XmlHelper.AppendElement(doc, n, "allowed");
            // Each allowed or blocked id becomes an element named like a device entry, holding the
            // id as inner text. Only the parent element distinguishes these lists from real
            // devices, which is why XmlRead selects by "allowed/…" and "blocked/…" paths.
            lock (allowedSyncDeviceId)
                foreach (string s in allowedSyncDeviceId)
                    XmlHelper.AppendElementInnerText(doc, allowed, SyncDevice.XMLNODENAME, s);

            XmlNode blocked = XmlHelper.AppendElement(doc, n, "blocked");
            lock (blockedSyncDeviceId)
                foreach (string s in blockedSyncDeviceId)
                    XmlHelper.AppendElementInnerText(doc, blocked, SyncDevice.XMLNODENAME, s);

            return n;
        }
        /// <summary>
        /// Missing attributes fall back to defaults: sync is True, archived is False, and counts
        /// and times are zero. A file time of zero maps to the file-time epoch in local time.
        /// bool.Parse and long.Parse throw FormatException on text they cannot parse.
        /// </summary>
        public virtual bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XmlNodeName))
            {
                id = XmlHelper.GetAttribute(node, "id");
                provider = XmlHelper.GetAttribute(node, "provider");
                // Written as "Identity"; read as "Identity", falling back to "identity". Attribute
                // lookup in XML is case-sensitive, so this pair must be kept in step.
                identity = XmlHelper.GetAttribute(node, "Identity", XmlHelper.GetAttribute(node, "identity", ""));
                userId = XmlHelper.GetAttribute(node, "userid", "");
                username = XmlHelper.GetAttribute(node, "username");
                displayname = XmlHelper.GetAttribute(node, "displayname");
                email = XmlHelper.GetAttribute(node, "email");
                created = DateTime.FromFileTime(long.Parse(XmlHelper.GetAttribute(node, "created", "0")));
                syncEnabled = bool.Parse(XmlHelper.GetAttribute(node, "sync", "True"));
                archived = bool.Parse(XmlHelper.GetAttribute(node, "archived", "False"));
                totalItemSize = XmlHelper.GetAttributeAsLong(node, "totalitemsize", 0);
                itemCount = XmlHelper.GetAttributeAsLong(node, "itemcount", 0);
                limitStatus = XmlHelper.GetAttribute(node, "limitstatus","");
                lastLogon = DateTime.FromFileTime(long.Parse(XmlHelper.GetAttribute(node, "lastlogon", "0")));
                serviceId = XmlHelper.GetAttribute(node, "serviceid", "");

                // Each list is replaced only when the node holds at least one entry. An empty or
                // missing container leaves current entries in place, so reading into an already
                // filled object keeps them.
                XmlNodeList devs = node.SelectNodes("devices/" + SyncDevice.XMLNODENAME);
                if (devs != null && devs.Count > 0)
                    lock (devices)
                    {
                        devices.Clear();
                        foreach (XmlNode n in devs)
                            devices.Add(new SyncDevice(n));
                    }

                XmlNodeList allowed = node.SelectNodes("allowed/" + SyncDevice.XMLNODENAME);
                if (allowed != null && allowed.Count > 0)
                    lock (allowedSyncDeviceId)
                    {
                        allowedSyncDeviceId.Clear();
                        foreach (XmlNode n in allowed)
                            allowedSyncDeviceId.Add(n.InnerText);
                    }
                XmlNodeList blocked = node.SelectNodes("blocked/" + SyncDevice.XMLNODENAME);
                if (blocked != null && blocked.Count > 0)
                    lock (blockedSyncDeviceId)
                    {
                        blockedSyncDeviceId.Clear();
                        foreach (XmlNode n in blocked)
                            blockedSyncDeviceId.Add(n.InnerText);
                    }
                return true;
            }
            return false;
        }
        #endregion

    }
}
