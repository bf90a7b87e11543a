/*
 * Holds the state of one client session and moves it in and out of binary serialization, XML and
 * clones. That state is its identity, host, roles, type flags, optional external hosts, system
 * info, signatures, event groups and named counters. The array fields, host and start time are
 * read and written under classLock, and the event group, signature, external host and system info
 * getters return shallow copies. The counter list is guarded by locking the list itself.
 * GetObjectData must use the same keys as the serialization constructor, and XmlWrite the same
 * names as XmlRead, for a session to round-trip. The elapsed Time value is carried only by Clone;
 * neither serialization path writes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;

using Welronix.Xml;
using Welronix.Collection;
using Welronix.Util;
using Welronix.Remote.User;
using Welronix.Remote.Event;

namespace Welronix.Remote.Session
{
    [Serializable]
    public class Session : ISerializable, ISession, IXmlReadWrite, ICloneable
    {
        public static String XMLNODENAME = "session";

        private WelronixHost host;
        private WelronixHost[] exHost;

        /// <summary>
        /// Key/value pairs searched by GetSystemInfoValue with a case-insensitive key match; null
        /// means no system info was set.
        /// </summary>
        private Pair<string, object>[] sysInfo;
        private string[] signatures;

        private string uid;
        private string sessionId;
        private string version;

        /// <summary>
        /// Backs the Time property; it starts at 0 in every constructor, including deserialization,
        /// because only Clone copies it.
        /// </summary>
        private readonly SafeLong time = new SafeLong(0);

        private string domain;
        private string cultureId;

        private string[] roles;
        private DateTime startTime;

        private SessionType sessionType = SessionType.Unknown;
        private ClientType clientType;
        private bool relay;

        private EventGroup[] eGroups;

        /// <summary>
        /// Holds counters of mixed runtime types, each identified by type plus name; it is locked
        /// on the list itself rather than on classLock.
        /// </summary>
        private List<Counter> counters = new List<Counter>();
        
        /// <summary>
        /// Guards host, exHost, sysInfo, signatures, eGroups and startTime in their accessors, and
        /// the fields handled by XmlWrite, XmlRead and Clone.
        /// </summary>
        private Object classLock = new Object();

        #region CTORs
        /// <summary>
        /// Used only by Clone, which fills every field afterwards; until then version is null.
        /// </summary>
        private Session() { }

        /// <summary>
        /// Create a session
        /// </summary>
        /// <param name="host">IP address string, etc. Local, Relay(!)</param>
        /// <param name="port"></param>
        /// <param name="uid"></param>
        /// <param name="sessionId"></param>
        /// <param name="sessionType"></param>
        /// <param name="roles">The roles as string[]</param>
        public Session(
            string domain, 
            string host, 
            int port, 
            string uid, 
            string sessionId, 
            SessionType sessionType,
            ClientType clientType,
            string[] roles,
            bool relay,
            string cultureid)
        {
            this.domain = domain;
            this.cultureId = cultureid;
            // The address and port are passed twice to WelronixHost. The host name is
            // uid@host:port, so uid u1, host srv and port 80 give "u1@srv:80".
            this.host = new WelronixHost(Session.GetUniqueName(uid, host, port), host, port, host, port, HostType.RT, SecurityMode.None);
            this.uid = uid;
            this.sessionId = sessionId;
            this.sessionType = sessionType;
            this.clientType = clientType;
            this.relay = relay;

            // The start time is local wall-clock time at construction, and version starts empty
            // rather than null, as the Version setter keeps it.
            this.startTime = DateTime.Now;
            this.version = "";
            this.roles = roles;
        }

        public Session(XmlNode node)
        {
            // XmlRead returns false only when the node is not named "session"; parse errors inside
            // it throw on their own.
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        /// <summary>
        /// ISerializable implementation
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected Session(SerializationInfo info, StreamingContext context)
        {
            this.domain = info.GetString("domain");

            this.host = (WelronixHost)info.GetValue("host", typeof(WelronixHost));
            this.uid = info.GetString("uid");
            this.sessionId = info.GetString("id");

            // Enum names are parsed case-sensitively; GetObjectData writes them with ToString.
            this.sessionType = (SessionType)Enum.Parse(typeof(SessionType), info.GetString("stype"));
            clientType = (ClientType)Enum.Parse(typeof(ClientType), info.GetString("ctype"));
            relay = info.GetBoolean("relay");

            this.startTime = info.GetDateTime("stime");
            this.version = info.GetString("ver");
            this.counters = (List<Counter>)info.GetValue("counters", typeof(List<Counter>));

            this.roles = (string[])info.GetValue("roles", typeof(string[]));

            // The has* flags written by GetObjectData tell whether each optional array was stored,
            // so a null array comes back as null.
            if (info.GetBoolean("hasex"))
            {
                this.exHost = (WelronixHost[])info.GetValue("exhost", typeof(WelronixHost[]));
            }

            if (info.GetBoolean("haseg"))
            {
                this.eGroups = (EventGroup[])info.GetValue("egroups", typeof(EventGroup[]));
            }

            if (info.GetBoolean("hassi"))
            {
                this.sysInfo = (Pair<string, object>[])info.GetValue("sysinfo", typeof(Pair<string, object>[]));
            }

            // GetBoolean and GetString throw when a key is missing, so streams without signatures
            // or culture still load; those fields then stay null.
            try
            {
                if (info.GetBoolean("hassig"))
                {
                    this.signatures = (string[])info.GetValue("signatures", typeof(string[]));
                }
            }
            catch (Exception) { } // value does not exist, ignore

            try
            {
                cultureId = info.GetString("culture");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// ISerializable implementation
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("domain", domain);

            info.AddValue("host", host);
            info.AddValue("uid", uid);
            info.AddValue("id", sessionId);

            info.AddValue("stype", sessionType.ToString());
            info.AddValue("ctype", clientType.ToString());
            info.AddValue("relay", relay);
            
            info.AddValue("stime", startTime);
            info.AddValue("ver", version);
            info.AddValue("counters", counters);

            info.AddValue("roles", roles);

            info.AddValue("hasex", (exHost != null ? true : false));
            if (exHost != null)
            {
                info.AddValue("exhost", exHost);
            }

            info.AddValue("haseg", (eGroups != null ? true : false));
            if (eGroups != null)
            {
                info.AddValue("egroups", eGroups);
            }

            info.AddValue("hassi", (sysInfo != null ? true : false));
            if (sysInfo != null)
            {
                info.AddValue("sysinfo", sysInfo);
            }

            info.AddValue("hassig", (signatures != null ? true : false));
            if (signatures != null)
            {
                info.AddValue("signatures", signatures);
            }

            // Every key written here must match a read in the serialization constructor, which
            // uses the same flags to decide which optional entries exist.
            info.AddValue("culture", cultureId.NotNull());
        }
        #endregion

        #region Properties
        public EventGroup[] EventGroups
        {
            get
            {
                EventGroup[] tmp = null;
                lock (classLock)
                {
                    // An empty array is reported as null, the same as no groups. Otherwise a
                    // shallow copy is returned, so the caller cannot alter the stored array.
                    if (eGroups != null && eGroups.Length != 0)
                    {
                        tmp = (EventGroup[])eGroups.Clone();
                    }
                }
                return tmp;
            }
            set
            {
                lock (classLock)
                {
                    // The caller's array is stored without copying, so later changes to it show
                    // through.
                    eGroups = value;
                }
            }
        }

        public string SessionSignature
        {
            get
            {
                // Throws when HasContent reports no session id, instead of building a signature
                // from it.
                if (!sessionId.HasContent())
                    throw new Exception("Can not resolve session signature - session is null or lacking sessionid");

                return GetSessionSignature(sessionId);
            }
        }

        public static string GetSessionSignature(string sessionid)
        {
            // Example: session id "abc" gives "Xabc".
            return String.Format("X{0}", sessionid);
        }

        public string[] Signatures
        {
            get
            {
                string[] tmp = null;
                lock (classLock)
                {
                    if (signatures != null && signatures.Length != 0)
                    {
                        tmp = (string[])signatures.Clone();
                    }
                }
                return tmp;
            }
            set
            {
                lock (classLock)
                {
                    signatures = value;
                }
            }
        }

        public bool HasSignature(string signature)
        {
            bool res = false;
            lock (classLock)
            {
                // A null signature or no stored signatures yields false. Matching ignores case
                // under the current culture, so "Xabc" matches "XABC".
                if (signatures != null && signature != null)
                {
                    foreach (string sig in signatures)
                    {
                        if (signature.Equals(sig, StringComparison.CurrentCultureIgnoreCase))
                        {
                            res = true;
                            break;
                        }
                    }
                }
            }

            return res;
        }

        public WelronixHost Host
        {
            get
            {
                WelronixHost tmp;
                lock (classLock)
                {
                    // The host is cloned in both the getter and the setter, so neither the caller
                    // nor the session can change the other's copy.
                    tmp = (WelronixHost)host.Clone();
                }
                return tmp;
            }
            set
            {
                lock (classLock)
                {
                    host = (WelronixHost)value.Clone();
                }
            }
        }

        public string Domain
        {
            get { return domain; }
        }

        public string Version
        {
            get { return version; }
            // Null is stored as an empty string.
            set { version = (value == null ? "" : value); }
        }

        public string[] Roles
        {
            get { return roles; }
            set { roles = value; }
        }

        public bool HasRole(StdRoles r)
        {
            return HasRole(r.ToString());
        }

        public bool HasRole(string role)
        {
            return StringUtil.IsInList(role, roles, true);
        }

        public WelronixHost[] ExHost
        {
            get
            {
                WelronixHost[] tmp;
                lock (classLock)
                {
                    // Unlike EventGroups and Signatures, an empty array is copied and returned
                    // rather than turned into null.
                    tmp = (exHost == null ? (WelronixHost[])null : (WelronixHost[])exHost.Clone());
                }
                return tmp;
            }
            set
            {
                lock (classLock)
                {
                    exHost = value;
                }
            }
        }

        public Pair<string, object>[] SystemInfo
        {
            get
            {
                Pair<string, object>[] tmp;
                lock (classLock)
                {
                    tmp = (sysInfo == null ? (Pair<string, object>[])null : (Pair<string, object>[])sysInfo.Clone());
                }
                return tmp;
            }
            set
            {
                lock (classLock)
                {
                    sysInfo = value;
                }
            }
        }

        public T GetSystemInfoValue<T>(string key)
        {
            return GetSystemInfoValue<T>(key, default(T));
        }

        public T GetSystemInfoValue<T>(string key, T defaultValue)
        {
            T tmp = defaultValue;
            lock (classLock)
            {
                if (sysInfo != null)
                {
                    foreach (Pair<string, object> p in sysInfo)
                    {
                        // The first pair whose key matches, ignoring case, wins. Its value goes
                        // through Convert.ChangeType, so a stored "4" read as int returns 4. A
                        // value that cannot convert throws instead of falling back to
                        // defaultValue. With no match, or no system info at all, defaultValue is
                        // returned.
                        if (p.First.Equals(key, StringComparison.CurrentCultureIgnoreCase))
                        {
                            tmp = (T)Convert.ChangeType(p.Second, typeof(T));
                            break;
                        }
                    }
                }
            }
            return tmp;
        }

        /// <summary>
        /// Время сеанса
        /// </summary>
        public long Time
        {
            get
            {
                return time.Value;
            }
            set
            {
                time.Value = value; // usage -> session.Time++;
            }
        }

        public string CultureId
        {
            get { return cultureId; }
        }

        public DateTime StartTime
        {
            get
            {
                DateTime tmp;
                lock (classLock)
                {
                    tmp = startTime;
                }
                return tmp;
            }
            set
            {
                lock (classLock)
                {
                    startTime = value;
                }
            }
        }

        public string SessionId
        {
            get
            {
                return sessionId;
            }
            set
            {
                sessionId = value;
            }
        }

        public string UId
        {
            get
            {
                return uid;
            }
            set
            {
                uid = value;
            }
        }

        public SessionType SessionType
        {
            get
            {
                return sessionType;
            }
            set
            {
                sessionType = value;
            }
        }

        public ClientType ClientType
        {
            get
            {
                return clientType;
            }
            set
            {
                clientType = value;
            }
        }

        public bool Relay
        {
            get
            {
                return relay;
            }
            set
            {
                relay = value;
            }
        }
        #endregion

        #region Counters
        /// <summary>
        /// Finds only plain Counter instances, because the type must match exactly; a
        /// MessageCounter with the same name is not returned.
        /// </summary>
        public Counter GetCounter(string name, bool create)
        {
            return GetCounter(name, typeof(Counter), create);
        }

        public MessageCounter GetMessageCounter(string name, bool create)
        {
            return (MessageCounter)GetCounter(name, typeof(MessageCounter), create);
        }

        /// <summary>
        /// Matches on exact runtime type and case-insensitive name, so counters of different types
        /// may share a name. When nothing matches and create is true, a new instance of the
        /// requested type is built through its parameterless constructor, named and added.
        /// Otherwise null is returned. The search and the insert happen under one lock, so two
        /// callers cannot both add the same counter.
        /// </summary>
        private Counter GetCounter(string name, Type type, bool create)
        {
            Counter counter = null;
            lock (counters)
            {
                foreach (Counter c in counters)
                {
                    if (c.GetType().Equals(type) && c.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        counter = c;
                        break;
                    }
                }

                if (counter == null & create)
                {
                    counter = (Counter)Activator.CreateInstance(type);
                    counter.Name = name;
                    counters.Add(counter);
                }
            }

            return counter;
        }
        #endregion

        public string GetUniqueName()
        {
            // Built from the current host's address and port, so the result changes when Host is
            // replaced.
            return GetUniqueName(uid, host.Address, host.Port);
        }

        public static string GetUniqueName(string uid, string host, int port)
        {
            return String.Format("{0}@{1}:{2}", uid, host, port);
        }

        public override string ToString()
        {
            return GetUniqueName() + "(" + domain + ")";
        }

        /// <summary>
        /// Appends, separated by ';', each SessionType value that shares a bit with access. With
        /// members A = 1 and B = 2, access 3 gives "A;B". A member whose value is 0 never matches,
        /// and a member combining several bits is listed when any of its bits is set.
        /// </summary>
        public static string GetAccessString(int access)
        {
            string res = "";
            foreach (SessionType st in Enum.GetValues(typeof(SessionType)))
            {
                if ((access & (int)st) > 0)
                {
                    if (res.Length > 0) res += ";";

                    res += st.ToString();
                }
            }

            return res;
        }

        /// <summary>
        /// Reverses GetAccessString: names split on ';' are parsed ignoring case and ORed, so "a;b"
        /// gives 3 with the members above. An empty string, an empty part such as one left by a
        /// trailing ';', or an unknown name makes Enum.Parse throw.
        /// </summary>
        public static int GetAccessValue(string access)
        {
            int res = 0;
            string[] s = access.Split(';');

            foreach (string su in s)
            {
                SessionType st = (SessionType)Enum.Parse(typeof(SessionType), su, true);
                res |= (int)st;
            }

            return res;
        }

        /// <summary>
        /// IXmlReadWrite implementation
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        /// <summary>
        /// Writes scalar fields as attributes, and the host and optional lists as child elements,
        /// under classLock. Counters are written afterwards under the list's own lock, so the two
        /// locks are never held together.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement s = doc.CreateElement(XMLNODENAME);

            lock (classLock)
            {
                doc.AppendAttribute(s, "uid", uid);
                doc.AppendAttribute(s, "domain", domain);
                doc.AppendAttribute(s, "culture", cultureId);

                // The start time is stored as a Windows file time number, which XmlRead turns back
                // with DateTime.FromFileTime.
                doc.AppendAttribute(s, "stime", startTime.ToFileTime().ToString());
                doc.AppendAttribute(s, "stype", sessionType.ToString());
                doc.AppendAttribute(s, "ctype", clientType.ToString());
                doc.AppendAttribute(s, "relay", relay.ToString());

                doc.AppendAttribute(s, "ver", version);
                doc.AppendAttribute(s, "sid", sessionId);
                // Roles are joined with ',' here and split on ',' by XmlRead.
                doc.AppendAttribute(s, "roles", StringUtil.ToString(roles, ",", ""));

                s.AppendChild(host.XmlWrite(doc, wt));

                // Each optional list gets its element only when the field is non-null; a null list
                // writes nothing.
                if (exHost != null)
                {
                    XmlElement e = doc.AppendElement(s, "externalhosts");
                    foreach (WelronixHost rh in exHost)
                    {
                        e.AppendChild(rh.XmlWrite(doc, wt));
                    }
                }

                if (sysInfo != null)
                {
                    doc.AppendValuePairArray(s, "systeminfo", sysInfo, false);
                }

                if (signatures != null)
                {
                    XmlElement sign = doc.AppendElement(s, "signatures");
                    foreach (string sig in signatures)
                    {
                        doc.AppendElementInnerText(sign, "signature", sig);
                    }
                }

                if (eGroups != null)
                {
                    XmlElement eg = doc.AppendElement(s, "eventgroups");
                    foreach (EventGroup te in eGroups)
                    {
                        // Each event group becomes an empty element named after its enum value,
                        // and XmlRead parses the element names back.
                        doc.AppendElement(eg, te.ToString());
                    }
                }
            }

            XmlElement c = doc.AppendElement(s, "counters");
            lock (counters)
            {
                foreach (Counter counter in counters)
                {
                    c.AppendChild(counter.XmlWrite(doc, wt));
                }
            }

            return s;
        }

        /// <summary>
        /// Returns false without touching any field when the node is not named exactly "session".
        /// Otherwise the attributes are parsed in order, and a malformed value makes a parse call
        /// throw partway, with earlier fields already overwritten.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            if (node.Name.Equals(XMLNODENAME))
            {
                lock (classLock)
                {
                    uid = node.GetAttribute("uid");
                    domain = node.GetAttribute("domain");
                    cultureId = node.GetAttribute("culture", "");

                    startTime = DateTime.FromFileTime(long.Parse(node.GetAttribute("stime")));
                    sessionType = (SessionType)Enum.Parse(typeof(SessionType), node.GetAttribute("stype"));
                    clientType = (ClientType)Enum.Parse(typeof(ClientType), node.GetAttribute("ctype"));
                    relay = bool.Parse(node.GetAttribute("relay"));

                    version = node.GetAttribute("ver");
                    roles = node.GetAttribute("roles").Split(',');
                    sessionId = node.GetAttribute("sid");

                    this.host = new WelronixHost(node.SelectSingleNode("host"));

                    // External hosts, signatures and event groups are replaced only when the XML
                    // contains them. Otherwise their previous values stay, which matters when
                    // reading into an existing session.
                    XmlNodeList exhosts = node.SelectNodes("externalhosts/host");
                    if (exhosts != null && exhosts.Count > 0)
                    {
                        int i = 0;
                        exHost = new WelronixHost[exhosts.Count];

                        foreach (XmlNode n in exhosts)
                        {
                            exHost[i] = new WelronixHost(n);
                            i++;
                        }
                    }

                    // This local list shadows the field, hence this.signatures below.
                    XmlNodeList signatures = node.SelectNodes("signatures/signature");
                    if (signatures != null && signatures.Count > 0)
                    {
                        this.signatures = new string[signatures.Count];
                        int i = 0;
                        foreach (XmlNode xn in signatures)
                        {
                            this.signatures[i++] = xn.InnerText;
                        }
                    }

                    // Unlike the lists above, system info is overwritten even when its element is
                    // absent, taking whatever GetValuePairArray returns.
                    this.sysInfo = node.GetValuePairArray("systeminfo", false);

                    XmlNode egroups = node.SelectSingleNode("eventgroups");
                    if (egroups != null && egroups.HasChildNodes)
                    {
                        int i = 0;
                        this.eGroups = new EventGroup[egroups.ChildNodes.Count];

                        foreach (XmlNode n in egroups.ChildNodes)
                        {
                            this.eGroups[i++] = (EventGroup)Enum.Parse(typeof(EventGroup), n.Name);
                        }
                    }
                }

                // Counters are rebuilt only when the node has counter children; elements other
                // than "counter" and "mcounter" are skipped.
                XmlNodeList xcounters = node.SelectNodes("counters/*");
                if (xcounters != null && xcounters.Count > 0)
                {
                    lock (counters)
                    {
                        counters.Clear();
                        foreach (XmlNode n in xcounters)
                        {
                            if (n.Name.Equals("counter"))
                            {
                                counters.Add(new Counter(n));
                            }
                            else if (n.Name.Equals("mcounter"))
                            {
                                counters.Add(new MessageCounter(n));
                            }
                        }
                    }
                }

                return true;
            }
            return false;
        }

        public object Clone()
        {
            // Copies the scalars and makes new arrays for external hosts, event groups, system
            // info and signatures, but their elements are shared. The roles array itself is
            // shared. The host and each counter are cloned. Copying under classLock and then under
            // the counter lock keeps each part consistent on its own.
            Session t = new Session();
            lock (classLock)
            {
                t.host = (WelronixHost) host.Clone();
                t.exHost = (exHost == null ? null : (WelronixHost[]) exHost.Clone());
                t.uid = uid;
                t.sessionId = sessionId;
                t.version = version;
                t.time.Value = time.Value;
                t.startTime = startTime ;
                t.sessionType = sessionType;
                t.clientType = clientType;
                t.domain = domain;
                t.cultureId = cultureId;
                t.relay = relay;
                t.roles = roles;
                t.eGroups = (eGroups == null ? null : (EventGroup[])eGroups.Clone());
                t.sysInfo = (sysInfo == null ? null : (Pair<string, object>[])sysInfo.Clone());
                t.signatures = (signatures == null ? null : (string[])signatures.Clone());
            }

            lock (counters)
            {
                foreach (Counter c in counters)
                {
                    t.counters.Add((Counter) c.Clone());
                }
            }

            return t;
        }
    }
}
