/*
 * Client-side connection that runs a session protocol on top of WelronixClient. Connect resolves
 * the host, opens the transport and exchanges versions. Login then sends the credentials and waits
 * for the server's login reply, replays the stored event groups and log listeners, and starts a
 * background ping thread. Server replies enter through ProcessTransport, which calls the On...
 * handlers; these set the wait handles that the sending calls block on, so replies have to be
 * processed on a thread other than the waiting caller. Incoming messages and events go out to
 * registered receivers by event-group bit masks, and a reply goes to the object that posted its
 * request. The class also caches server system info, forwards transfer activity to activity
 * listeners and tunnels local TCP ports through the server as proxy sockets, while Close tears
 * down the session, the handlers and the receiver table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Welronix.Common;
using Welronix.Collection;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Welronix.Log;
using Welronix.Remote.Session;
using Welronix.Remote.Update;
using Welronix.Remote.Culture;
using Welronix.Remote.User;
using Welronix.Util;
using Welronix.Checksum;
using Welronix.Xml;
using Welronix.Net;
using Welronix.Remote.Event;
using Welronix.Common.Threading;

namespace Welronix.Remote
{
    public class Connection : WelronixClient, IMessageCallback, IRTActivityCallback, IWelronixProxySocketCallback
    {
        ////////////////////////////
        #region *** PRIVATE ***
        public static string REMOTEVERSION = "5.0.0.0";
        public static SecurityProtocolType ALLOWEDSECURITYPROTOCOLS = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

        /// <summary>
        /// Base address used by CheckForSoftwareUpdate to build update URLs. It starts with a
        /// built-in default and is overwritten by the master URL carried in each systeminfo message
        /// that has a system instance; it becomes an empty string if that instance carries none.
        /// </summary>
        public string MasterUrl { get; private set; } = "https://master.example";
        
        /// <summary>
        /// Culture id and name pairs from the most recent version reply. OnVersionResponse clears
        /// and refills this list on every reply, and ServerCultures hands out copies of it.
        /// </summary>
        private readonly List<Pair<string, string>> _serverCultures = new List<Pair<string, string>>();

        /// <summary>
        /// Thread running the UpdateSession ping loop. StartSessionUpdater creates it after each
        /// successful login, and Close, Logout and OnTerminate abort it and set the field back to
        /// null.
        /// </summary>
        private Thread _updateThread;
        /// <summary>
        /// Set by the ping loop when it drops the session, so that the drop and its Close happen
        /// only once; Login clears it before a new attempt.
        /// </summary>
        private bool _sessionClosed;
        /// <summary>
        /// Makes Close raise the Disconnected event at most once between logins, even when Close is
        /// reached several times; Login resets it.
        /// </summary>
        private bool _disconnectSent;
        /// <summary>
        /// File time of the last ping attempt. The ping thread writes it, and it is only read for
        /// the warning logged when the session is dropped.
        /// </summary>
        private SafeLong _lastCall = new SafeLong(0);
        /// <summary>
        /// Serializes the lazy creation of the device manager in DeviceManager.
        /// </summary>
        private Object _remoteLock = new Object();

        private RemoteDeviceManager _remoteDeviceManager = null;
        /// <summary>
        /// The message and system handlers are released and replaced with new instances on every
        /// Close, so a reference obtained earlier through MessageHandler or SystemHandler points at
        /// the released object afterwards.
        /// </summary>
        private RemoteMessageHandler _remoteMessageHandler = new RemoteMessageHandler();
        private RemoteSystemHandler _remoteSystemHandler = new RemoteSystemHandler();
        /// <summary>
        /// Matches outgoing requests with their replies for the WaitForResponse calls used by event
        /// registration, domain refresh and proxy sockets. Close leaves this handler in place.
        /// </summary>
        private RemoteSyncHandler _remoteSyncHandler = new RemoteSyncHandler(90000);

        /// <summary>
        /// The reader/writer lock lets sends and receives call the debug hook concurrently, while
        /// the DebugCallback setter takes the writer lock to swap it.
        /// </summary>
        private ReaderWriterLock _debugLock = new ReaderWriterLock();
        private IConnectionDebugCallback _debugCallback = null;

        private Object _systemInstanceLock = new Object();
        /// <summary>
        /// Last system instance parsed from a systeminfo message; it stays null until one arrives,
        /// and SystemInstance hands out clones of it.
        /// </summary>
        private SystemInstance _systemInstance = null;
        /// <summary>
        /// System services from the last systeminfo message, keyed by unique name; this dictionary
        /// is also the lock object for every access to it.
        /// </summary>
        private Dictionary<string, SystemService> _systemServices = new Dictionary<string, SystemService>();

        /// <summary>
        /// Manual-reset events. Login and SendVersion reset them before sending, then wait on them;
        /// OnLoginResponse and OnVersionResponse set them when the server answers.
        /// </summary>
        private EventWaitHandle _loginWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private EventWaitHandle _versionWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        private ReaderWriterLock _infoListenersLock = new ReaderWriterLock();
        /// <summary>
        /// Connection-state listeners. They are notified on the thread pool, and a listener that
        /// throws while handling an event is removed.
        /// </summary>
        private List<IConnectionInfo> _infoListeners = new List<IConnectionInfo>();
        private ReaderWriterLock _actListenersLock = new ReaderWriterLock();
        /// <summary>
        /// Activity listeners, each paired with the RTActivity flags it wants; FlushActivity calls
        /// a listener only for activities that share a bit with its flags.
        /// </summary>
        private List<Pair<IRTActivityCallback, RTActivity>> _actListeners = new List<Pair<IRTActivityCallback, RTActivity>>();
        private ReaderWriterLock _listenersRwLock = new ReaderWriterLock();
        /// <summary>
        /// Message and event receivers, each of which implements IMessageCallback or
        /// IMessageCallbackEx, mapped to the event groups they accept. Close clears this table.
        /// </summary>
        private Dictionary<Object, EventGroup> _listeners = new Dictionary<Object, EventGroup>();
        /// <summary>
        /// Event groups requested from the server, each with its all-domains flag. The list
        /// survives Close and is sent again as one batch after every successful login.
        /// </summary>
        private List<Pair<EventGroup, bool>> _eventGroups = new List<Pair<EventGroup, bool>>();
        /// <summary>
        /// Log listeners as log name plus a bit mask of log types; Login registers each one again
        /// with the server after a session is created.
        /// </summary>
        private List<Pair<string, int>> _loggs = new List<Pair<string, int>>();

        private List<WelronixHost> _exHosts = new List<WelronixHost>();

        /// <summary>
        /// Name/value statistics that are sent with every ping.
        /// </summary>
        private List<Pair<string, object>> _stat = new List<Pair<string, object>>();
        /// <summary>
        /// Name/value system information that is sent once, with the login request.
        /// </summary>
        private List<Pair<string, object>> _sysinfo = new List<Pair<string, object>>();

        /// <summary>
        /// Methods the application advertises; they are sent with the login request and looked up
        /// by GetMethod.
        /// </summary>
        private List<MethodInfo> _methods = new List<MethodInfo>();
        /// <summary>
        /// Open proxy sockets keyed by the id the server assigned, each paired with the callback
        /// passed to CreateProxySocket.
        /// </summary>
        private Dictionary<long, Pair<IWelronixProxySocketCallback, WelronixProxySocket>> _proxySockets = new Dictionary<long, Pair<IWelronixProxySocketCallback, WelronixProxySocket>>();

        /// <summary>
        /// Ids of posted messages that expect a reply, mapped to the object that should receive
        /// that reply. The first reply carrying the id consumes the entry.
        /// </summary>
        private Dictionary<String, Object> _messageIds = new Dictionary<String, Object>();

        private bool _checkForUpdates = false;

        /// <summary>
        /// File time of the last activity forwarded to listeners, used to throttle Read and Write
        /// notifications. It starts at zero, so the first Read or Write always passes the
        /// one-second check.
        /// </summary>
        private long _lastActivity;
        private RTActivity _lastAct;
        /// <summary>
        /// Device keys sent with each ping; DeviceKeys reads and writes this array directly.
        /// </summary>
        private string[] _deviceList;
        /// <summary>
        /// Invalid device sessions reported by the latest ping reply; GetIvalidDeviceList returns
        /// the array and clears it.
        /// </summary>
        private string[] _invalidDs;
        #endregion
        #region *** PUBLIC ***
        /// <summary>
        /// Target starts with empty strings rather than nulls, so Connect can compare Target.Host
        /// with the new host before the first connection. Port 443 is only a default, because
        /// Connect stores the port it is given.
        /// </summary>
        public Connection(Welronix.Log.Logger log, string source, string version, string domain, ClientType ct)
            : base(log, source, 2, domain, ct)            
        {
            this.Version = version;
            this.Target = new ConnectionHostInfo() { CultureId = "", Domain = "", Host = "", Key = "", Port = 443, User = "" };
            this.Target.Domain = domain;

            this._remoteMessageHandler.Source = source;
            this._remoteSystemHandler.Source = source;
            this.LastUsedTime = DateTime.Now;
            this.PingTimeOut = 5;
            this.ServerTimeDiff = TimeSpan.Zero;
            this.ServerUTCOffset = 0;
        }
        /// <summary>
        /// Session signaturte based on SessionId
        /// </summary>
        public string SessionSignature
        {
            get
            {
                // A session id of 42 gives the signature X42. With no session, or with an empty
                // session id, the getter throws instead of returning a value.
                if (session == null || !(session.SessionId).HasContent())
                {
                    throw new System.Exception("Can not resolve session signature - session is null or lacking sessionid");
                }
                return string.Format("X{0}", session.SessionId);
            }
        }
        /// <summary>
        /// List of methods supported by application
        /// </summary>
        public List<MethodInfo> Methods
        {
            get
            {
                // Returns a copy made under the lock, so callers can enumerate it while AddMethod
                // or ClearMethods run on other threads.
                lock (this._methods)
                {
                    return new List<MethodInfo>(this._methods);
                }
            }
        }

        public void AddMethod(MethodInfo m)
        {
            lock (this._methods)
            {
                this._methods.Add(m);
            }
        }

        public void ClearMethods()
        {
            lock (this._methods)
            {
                this._methods.Clear();
            }
        }

        /// <summary>
        /// Both the signature and the name are compared ignoring case, and the first matching entry
        /// wins; null means no method matches.
        /// </summary>
        public MethodInfo GetMethod(string signature, string methodname)
        {
            MethodInfo mInfo = null;
            lock (this._methods)
            {
                foreach (MethodInfo m in this._methods)
                {
                    if (m.Signature.Equals(signature, StringComparison.CurrentCultureIgnoreCase) && m.Name.Equals(methodname, StringComparison.CurrentCultureIgnoreCase))
                    {
                        mInfo = m;
                        break;
                    }
                }
            }
            return mInfo;
        }

        public SystemInstance SystemInstance
        {
            get
            {
                lock (this._systemInstanceLock)
                {
                    // Callers get a clone, so changes they make don't reach the cached instance
                    // that HandleSystemInfoMessage replaces. The result is null before any
                    // systeminfo message.
                    return this._systemInstance != null ? this._systemInstance.Clone() as SystemInstance : null;
                }
            }

        }

        public List<SystemService> SystemServices
        {
            get
            {
                lock (this._systemServices)
                {
                    return this._systemServices.Values.ToList<SystemService>();
                }
            }
        }

        /// <summary>
        /// Returns the first service of the requested client type in dictionary order, or null when
        /// none matches, which includes the time before the first systeminfo message.
        /// </summary>
        public SystemService GetSystemService(ClientType ct)
        {
            SystemService sys = null;
            lock (this._systemServices)
            {
                foreach (SystemService s in this._systemServices.Values)
                {
                    if (s.ClientType == ct)
                    {
                        sys = s;
                        break;
                    }
                }

                return sys;
            }
        }

        public List<Pair<string, string>> ServerCultures
        {
            get
            {
                // Returns a copy of the list, so callers don't see later version replies rewrite
                // it. An entry can be null when the server's culture item had no separator.
                return this._serverCultures.ToList<Pair<string, string>>();
            }
        }

        public string RemoteVersion
        {
            get
            {
                return REMOTEVERSION;
            }

        }

        public RemoteDeviceManager DeviceManager
        {
            get
            {
                // The manager is created on first access under _remoteLock, so concurrent first
                // calls share one instance.
                lock (_remoteLock)
                {
                    if (_remoteDeviceManager == null)
                    {
                        _remoteDeviceManager = new RemoteDeviceManager(this, this.log);
                    }
                }
                return _remoteDeviceManager;
            }
        }

        public RemoteMessageHandler MessageHandler
        {
            get
            {
                return this._remoteMessageHandler;
            }
        }

        public RemoteSyncHandler SyncHandler
        {
            get
            {
                return this._remoteSyncHandler;
            }
        }

        public RemoteSystemHandler SystemHandler
        {
            get
            {
                return this._remoteSystemHandler;
            }
        }


        /// <summary>
        /// Replaces any host with the same name, compared case-sensitively, and then appends the
        /// new one. The break right after Remove stops the loop before the enumerator would move
        /// over the changed list.
        /// </summary>
        public void AddExternalHost(WelronixHost rh)
        {
            lock (this._exHosts)
            {
                foreach (WelronixHost h in this._exHosts)
                {
                    if (h.Name.Equals(rh.Name))
                    {
                        this._exHosts.Remove(h);
                        break;
                    }
                }
                this._exHosts.Add(rh);
            }

        }

        public void ClearExternalHosts()
        {
            lock (this._exHosts)
            {
                this._exHosts.Clear();
            }

        }

        /// <summary>
        /// Reads the gateway service from the last systeminfo message, not the hosts added with
        /// AddExternalHost, and returns that service's first HTTP host. It returns null when there
        /// is no gateway service or it has no HTTP host.
        /// </summary>
        public WelronixHost GetExternalHttpHost()
        {
            SystemService sys = this.GetSystemService(ClientType.Gateway);
            if (sys != null)
            {
                WelronixHost[] exHosts = sys.ExHosts;
                if (exHosts != null)
                {
                    foreach (WelronixHost h in exHosts)
                    {
                        if (h.HostType == HostType.HTTP)
                        {
                            return h;
                        }
                    }
                }
            }
            return null;
        }

        public void RemoveExternalHost(WelronixHost rh)
        {
            lock (this._exHosts)
            {
                if (this._exHosts.Contains(rh))
                {
                    this._exHosts.Remove(rh);
                }
            }
        }

        /// <summary>
        /// Inserts a new entry or updates an existing one, matching names case-insensitively.
        /// Setting "Cpu" after "cpu" overwrites the value of the first entry and keeps its original
        /// spelling.
        /// </summary>
        public void SetSystemInfo(string name, object value)
        {
            lock (this._sysinfo)
            {
                bool flag = false;
                if (this._sysinfo.Count > 0)
                {
                    foreach (Pair<string, object> p in this._sysinfo)
                    {
                        if (p.First.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            p.Second = value;
                            flag = true;
                            break;
                        }
                    }
                }
                if (!flag)
                {
                    this._sysinfo.Add(new Pair<string, object>(name, value));
                }
            }

        }

        /// <summary>
        /// Same insert-or-update rule as SetSystemInfo, with names matched case-insensitively; the
        /// stored list is sent with the next ping.
        /// </summary>
        public void AddStatistics(string name, object value)
        {
            lock (this._stat)
            {
                bool flag = false;
                if (this._stat.Count > 0)
                {
                    foreach (Pair<string, object> p in this._stat)
                    {
                        if (p.First.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            p.Second = value;
                            flag = true;
                            break;
                        }
                    }
                }
                if (!flag)
                {
                    this._stat.Add(new Pair<string, object>(name, value));
                }
            }
        }

        /// <summary>
        /// A null sequence is ignored; each counter goes through the single-counter overload.
        /// </summary>
        public void AddStatistics(IEnumerable<Counter> clist)
        {
            if (clist != null)
            {            
                foreach (Counter c in clist)
                {
                    this.AddStatistics(c);
                }
            }
        }

        /// <summary>
        /// This overload matches names with plain Equals, which is case-sensitive. A counter named
        /// "CPU" therefore adds a new entry next to one named "cpu" that the string overload
        /// created.
        /// </summary>
        public void AddStatistics(Counter c)
        {
            lock (this._stat)
            {
                bool flag = false;
                if (this._stat.Count > 0)
                {
                    foreach (Pair<string, object> p in this._stat)
                    {
                        if (p.First.Equals(c.Name))
                        {
                            p.Second = c.Value;
                            flag = true;
                            break;
                        }
                    }
                }
                if (!flag)
                {
                    this._stat.Add(new Pair<string, object>(c.Name, c.Value));
                }
            }

        }

        /// <summary>
        /// Each event becomes its own thread-pool work item, so the caller returns at once;
        /// listeners may get events on different threads and not necessarily in the order they were
        /// raised.
        /// </summary>
        protected void SendEvent(ConnectionInfoEvent e)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(FlushConnectionInfoEvent), e);
        }

        /// <summary>
        /// Runs on the thread pool and calls every info listener under the reader lock. A listener
        /// that throws is logged and collected instead of being removed inside the loop, because
        /// the list can't be changed while it is being enumerated.
        /// </summary>
        private void FlushConnectionInfoEvent(Object state)
        {
            List<IConnectionInfo> removelist = null;
            this._infoListenersLock.AcquireReaderLock(-1);
            try
            {
                ConnectionInfoEvent e = (ConnectionInfoEvent)state;
                foreach (IConnectionInfo listener in this._infoListeners)
                {
                    try
                    {
                        listener.OnConnectionInfoEvent(this, e);
                    }
                    catch (System.Exception ex)
                    {
                        if (this.log != null)
                        {
                            this.log.Exception("Connection.SendEvent", ex.ToString());
                        }
                        if (removelist == null)
                        {
                            removelist = new List<IConnectionInfo>();
                        }
                        removelist.Add(listener);
                    }
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.SendEvent", e.ToString());
                }
            }
            finally
            {
                this._infoListenersLock.ReleaseReaderLock();
            }

            // The collected listeners are removed only after the reader lock is released, under
            // the writer lock.
            if (removelist != null)
            {
                this._infoListenersLock.AcquireWriterLock(-1);
                try
                {
                    foreach (IConnectionInfo ci in removelist)
                    {
                        this._infoListeners.Remove(ci);
                    }
                }
                catch (System.Exception)
                {
                }
                finally
                {
                    this._infoListenersLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Registering the same listener twice keeps a single entry, so it is notified once per
        /// event.
        /// </summary>
        public void RegisterConnectionInfoListener(IConnectionInfo listener)
        {
            this._infoListenersLock.AcquireWriterLock(-1);
            try
            {
                if (!this._infoListeners.Contains(listener))
                {
                    this._infoListeners.Add(listener);
                }
            }
            finally
            {
                this._infoListenersLock.ReleaseWriterLock();
            }
        }

        public void UnregisterConnectionInfoListener(IConnectionInfo listener)
        {
            this._infoListenersLock.AcquireWriterLock(-1);
            try
            {
                if (this._infoListeners.Contains(listener))
                {
                    this._infoListeners.Remove(listener);
                }
            }
            finally
            {
                this._infoListenersLock.ReleaseWriterLock();
            }

        }

        /// <summary>
        /// Without a group argument the receiver accepts EventGroup.All.
        /// </summary>
        public void RegisterListener(IMessageCallback receiver)
        {
            this.RegisterCallback(receiver, EventGroup.All);
        }

        public void RegisterListener(IMessageCallback receiver, EventGroup groups)
        {
            this.RegisterCallback(receiver, groups);
        }

        public void RegisterListener(IMessageCallbackEx receiver)
        {
            this.RegisterCallback(receiver, EventGroup.All);
        }

        public void RegisterListener(IMessageCallbackEx receiver, EventGroup groups)
        {
            this.RegisterCallback(receiver, groups);
        }

        /// <summary>
        /// A receiver already in the table gets its group mask replaced and a new receiver is
        /// added. Both interface kinds share one table keyed by the receiver object, so registering
        /// the same object again changes its groups instead of adding a second entry.
        /// </summary>
        private void RegisterCallback(object receiver, EventGroup groups)
        {
            using (WriterLock writerLock = new WriterLock(this._listenersRwLock))
            {
                EventGroup e = EventGroup.None;
                if (this._listeners.TryGetValue(receiver, out e))
                {
                    if (!e.Equals(groups))
                    {
                        this._listeners[receiver] = groups;
                        return;
                    }
                }
                else
                {
                    this._listeners.Add(receiver, groups);
                }
            }
        }

        public void UnregisterListener(IMessageCallback receiver)
        {
            this.UnregisterCallback(receiver);
        }

        public void UnregisterListener(IMessageCallbackEx receiver)
        {
            this.UnregisterCallback(receiver);
        }

        /// <summary>
        /// Unknown receivers are ignored; the receiver no longer gets messages or events once this
        /// returns.
        /// </summary>
        private void UnregisterCallback(object receiver)
        {
            using (WriterLock writerLock = new WriterLock(this._listenersRwLock))
            {
                if (this._listeners.ContainsKey(receiver))
                {
                    this._listeners.Remove(receiver);
                }
            }
        }

        /// <summary>
        /// Checks only the group and ignores the all-domains flag, so a group recorded for one
        /// domain counts as present when it is requested for all domains.
        /// </summary>
        public bool HasEventListener(EventGroup group)
        {
            bool exists = false;
            lock (this._eventGroups)
            {
                foreach (Pair<EventGroup, bool> p in this._eventGroups)
                {
                    if (p.First == group)
                    {
                        exists = true;
                        break;
                    }
                }
            }
            return exists;
        }

        /// <summary>
        /// Registers the group for the current domain only and records it for replay after later
        /// logins.
        /// </summary>
        public RemoteResult AddEventListener(EventGroup eventGroup)
        {
            return this.AddEventListener(eventGroup, false, true);
        }

        /// <summary>
        /// Passing All first runs every individual enum value through AddEventListeners, which
        /// skips None and All, and then sends All itself through the normal path.
        /// </summary>
        public RemoteResult AddEventListener(EventGroup eventGroup, bool allDomains)
        {
            if (eventGroup == EventGroup.All)
            {
                this.AddEventListeners((EventGroup[])Enum.GetValues(typeof(EventGroup)), allDomains);
            }
            return this.AddEventListener(eventGroup, allDomains, true);
        }

        protected RemoteResult AddEventListener(EventGroup eventGroup, bool allDomains, bool addToList)
        {
            return this.AddEventListener(eventGroup, allDomains, addToList, null);
        }

        /// <summary>
        /// Records the group when addToList is set and, with a live session, asks the server for it
        /// and waits for the reply. Without a session the group is only recorded, and Login sends
        /// it later. Exceptions are logged and returned as RemoteResult.Exception.
        /// </summary>
        protected RemoteResult AddEventListener(EventGroup eventGroup, bool allDomains, bool addToList, IConnectLog clog)
        {
            RemoteResult result = RemoteResult.Ok;
            try
            {
                // When addToList is false the duplicate check is skipped, so the group is sent to
                // the server even if it is already recorded.
                if (!addToList || !this.HasEventListener(eventGroup))
                {
                    if (this.log != null)
                    {
                        this.log.Debug("Connection.AddEventListener", string.Concat(new object[]
						{
							"Adding ", 
							eventGroup, 
							" listener (domain=", 
							allDomains ? "All" : this.Target.Domain, 
							")"
						}));
                    }
                    if (addToList)
                    {
                        lock (this._eventGroups)
                        {
                            this._eventGroups.Add(new Pair<EventGroup, bool>(eventGroup, allDomains));
                        }
                    }
                    if (this.Session != null)
                    {
                        this.AddLog(clog, "Adding Listener->" + eventGroup.ToString() + "...");
                        // Blocks through the sync handler until the server replies. A null reply
                        // means no answer arrived in time, which appears in the connect log as
                        // Timeout and returns Error.
                        IMessage replyMessage = this._remoteSyncHandler.WaitForResponse(this._remoteSystemHandler.SendAddEventListener(this._remoteSyncHandler, eventGroup, allDomains));
                        if (replyMessage == null)
                        {
                            if (this.log != null)
                            {
                                this.log.Error("Connection.AddEventListener", string.Concat(new object[]
								{
									"Failed Adding ", 
									eventGroup, 
									"-event listener, domain=", 
									allDomains ? "True" : this.Target.Domain
								}));
                            }
                            this.AppendLog(clog, "Timeout");
                            result = RemoteResult.Error;
                            return result;
                        }
                        else
                        {
                            // The result is read from the server's reply, so the server can refuse
                            // a group even though the request went through.
                            result = WelronixMessage.GetResult(replyMessage);
                            this.AppendLog(clog, result.ToString());
                        }
                    }
                    else
                    {
                        this.AddLog(clog, "Adding Listener->" + eventGroup.ToString() + "...Failed");
                    }
                }
                else if (this.log != null)
                {
                    this.log.Debug("Connection.AddEventListener", string.Concat(new object[]
					{
						"EventGroup already registered, group=", 
						eventGroup, 
						" domain=", 
						allDomains ? "True" : this.Target.Domain
					}));
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.AddEventListener", e.ToString());
                }
                result = RemoteResult.Exception;
            }

            return result;
        }

        /// <summary>
        /// Sends all recorded groups in one request during Login, instead of one round trip per
        /// group. It waits the same way as AddEventListener, and a null reply returns Error.
        /// </summary>
        private RemoteResult RegisterEventListeners(List<Pair<EventGroup, bool>> groups, IConnectLog clog)
        {
            RemoteResult result = RemoteResult.Ok;
            try
            {
                if (this.Session != null)
                {
                    this.AddLog(clog, "Adding->" + StringUtil.ToString<Pair<EventGroup, bool>>(groups, ',') + "..");
                    IMessage replyMessage = this._remoteSyncHandler.WaitForResponse(this._remoteSystemHandler.SendAddEventListeners(this._remoteSyncHandler, groups));
                    if (replyMessage == null)
                    {
                        if (this.log != null)
                        {
                            this.log.Error("Connection.RegisterEventListeners", "Failed, groups=" + StringUtil.ToString<Pair<EventGroup, bool>>(groups, ','));
                        }
                        this.AppendLog(clog, "Timeout");
                        result = RemoteResult.Error;
                        return result;
                    }
                    result = WelronixMessage.GetResult(replyMessage);
                    this.AppendLog(clog, result.ToString());
                }
                else
                {
                    this.AppendLog(clog, "Failed");
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.RegisterEventListeners", e.ToString());
                }
                result = RemoteResult.Exception;
            }

            return result;
        }

        public void AddEventListeners(EventGroup[] groups)
        {
            this.AddEventListeners(groups, false, true);
        }

        public void AddEventListeners(EventGroup[] groups, bool allDomains)
        {
            this.AddEventListeners(groups, allDomains, true);
        }

        /// <summary>
        /// None and All are skipped; each other group is registered on its own, so one failing
        /// group doesn't stop the rest.
        /// </summary>
        protected void AddEventListeners(EventGroup[] groups, bool allDomains, bool addToList)
        {
            foreach (EventGroup eventGroup in groups)
            {
                switch (eventGroup)
                {
                    case EventGroup.None:
                        continue;                    
                    case EventGroup.All:
                        continue;
                    default:
                        this.AddEventListener(eventGroup, allDomains, addToList);
                        break;
                }
            }
        }

        public RemoteResult AddLogListener(string logName, int logTypes)
        {
            return this.AddLogListener(logName, logTypes, true);
        }

        public RemoteResult RemoveLogListener(string logName)
        {
            return this.RemoveLogListener(logName, true);
        }

        /// <summary>
        /// Merges the type mask into any existing entry for the same log name, compared
        /// case-insensitively. With types 1 recorded and 4 requested the stored mask becomes 5. The
        /// server is only asked while a session exists.
        /// </summary>
        protected RemoteResult AddLogListener(string logName, int logTypes, bool addToList)
        {
            RemoteResult result = RemoteResult.Ok;
            try
            {
                if (this.log != null)
                {
                    this.log.Debug("Connection.AddLogListener", "Adding loglistener -> log=" + logName + " types=" + logTypes.ToString());
                }
                if (addToList)
                {
                    lock (this._loggs)
                    {
                        bool exists = false;
                        foreach (Pair<string, int> p in this._loggs)
                        {
                            if (p.First.Equals(logName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                p.Second = (p.Second | logTypes);
                                exists = true;
                                break;
                            }
                        }
                        if (!exists)
                        {
                            this._loggs.Add(new Pair<string, int>(logName, logTypes));
                        }
                    }
                }
                if (this.Session != null)
                {
                    // No sync handler is passed here, so the method does not wait for a reply; a
                    // null return from the system handler is treated as failure.
                    IMessage replyMessage = this._remoteSystemHandler.SendAddLogListener(null, logName, logTypes);
                    if (replyMessage == null)
                    {
                        if (this.log != null)
                        {
                            this.log.Error("Connection.AddLogListener", "Failed Adding " + logName + "-log listener!");
                        }
                        result = RemoteResult.Error;
                        return result;
                    }
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.AddLogListener", e.ToString());
                }
                result = RemoteResult.Exception;
            }

            return result;
        }

        /// <summary>
        /// Drops the first entry whose name matches ignoring case, with break right after the
        /// removal, then tells the server when a session exists.
        /// </summary>
        protected RemoteResult RemoveLogListener(string logName, bool removeFromList)
        {
            RemoteResult result = RemoteResult.Ok;
            try
            {
                if (this.log != null)
                {
                    this.log.Debug("Connection.RemoveLogListener", "Removing loglistener -> log=" + logName);
                }
                if (removeFromList)
                {
                    lock (this._loggs)
                    {
                        foreach (Pair<string, int> p in this._loggs)
                        {
                            if (p.First.Equals(logName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                this._loggs.Remove(p);
                                break;
                            }                            
                        }                        
                    }
                }
                if (this.Session != null)
                {
                    IMessage replyMessage = this._remoteSystemHandler.SendRemoveLogListener(null, logName);
                    if (replyMessage == null)
                    {
                        if (this.log != null)
                        {
                            this.log.Error("Connection.RemoveLogListener", "Failed removing " + logName + "-log listener!");
                        }
                        result = RemoteResult.Error;
                        return result;
                    }
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.RemoveLogListener", e.ToString());
                }
                result = RemoteResult.Exception;
            }

            return result;
        }

        public IConnectionDebugCallback DebugCallback
        {
            // Only a setter exists; assigning null turns the hook off. The hook sees every message
            // sent through SendMessage and every message passed to SendMessageCallback.
            set
            {
                using (new WriterLock(_debugLock))
                {
                    _debugCallback = value;
                }
            }
        }

        /// <summary>
        /// Stops the ping thread, clears the session, raises Disconnected once, replaces both
        /// handlers and empties the receiver table before closing the base transport. Receivers
        /// have to be registered again after Close, while event groups and log listeners stay
        /// recorded.
        /// </summary>
        public override void Close(string reason)
        {
            if (this._updateThread != null)
            {
                // UpdateSession calls Close from the ping thread itself, so that thread is not
                // aborted; aborting it here would end Close before the cleanup below ran.
                if (this._updateThread != Thread.CurrentThread)
                {
                    this._updateThread.Abort();
                }
                this._updateThread = null;
            }
            // Cleared before Disconnected goes out: listeners check IsLoggedIn() when they get it.
            this.session = null;
            if (!this._disconnectSent)
            {
                this._disconnectSent = true;
                this.SendEvent(ConnectionInfoEvent.Disconnected);
            }
            this._remoteMessageHandler.Release();
            this._remoteMessageHandler = new RemoteMessageHandler();
            this._remoteSystemHandler.Release();
            this._remoteSystemHandler = new RemoteSystemHandler();
            this._listenersRwLock.AcquireWriterLock(-1);
            try
            {
                this._listeners.Clear();
            }
            finally
            {
                this._listenersRwLock.ReleaseWriterLock();
            }
            base.Close(reason);
        }
        #endregion
        /// <summary>
        /// ServerTime = ClientTime + TimeDiff
        /// </summary>
        public TimeSpan ServerTimeDiff {get;private set;}

        /// <summary>
        /// Copied from the TimeBias of the last systeminfo message that had a system instance; it
        /// stays zero until then.
        /// </summary>
        public int ServerUTCOffset { get; private set; }

        #region *** PROPERTIES ***
        public Logger Log
        {
            get
            {
                return this.log;
            }
            set
            {
                this.log = value;
            }
        }

        /// <summary>
        /// Kept as an alias that reads and writes SingleThreaded.
        /// </summary>
        [Obsolete("Misspelled, Use SingleThreaded instead")]
        public bool SingleTreaded
        {
            get
            {
                return this.SingleThreaded;
            }
            set
            {
                this.SingleThreaded = value;
            }
        }

        public bool SingleThreaded { get; set; }

        public string Version { get; set; }

        public string ServerVersion { get; private set; }

        public string ServerRemoteVersion { get; private set; }

        [Obsolete("Use Target.CultureId instead")]
        public string CultureId
        {
            get
            {
                return this.Target.CultureId;
            }
        }

        public ConnectionHostInfo Target { get; private set; }

        [Obsolete("Use Target.Host instead")]
        public string TargetHost
        {
            get
            {
                return this.Target.Host;
            }
            set
            {
                this.Target.Host = value;
            }
        }

        [Obsolete("Use Target.Port instead")]
        public int TargetPort
        {
            get
            {
                return this.Target.Port;
            }
            set
            {
                this.Target.Port = value;
            }
        }

        [Obsolete("Use Target.Domain instead")]
        public string Domain
        {
            get
            {
                return this.Target.Domain;
            }
            set
            {
                this.Target.Domain = value;
            }
        }

        public Domain DomainObj { get; private set; }

        public User.User SessionUser { get; private set; }

        public string LicenseName { get; private set; }
        
        [Obsolete("Use Target.User instead")]
        public string User
        {
            get
            {
                return this.Target.User;
            }
            set
            {
                this.Target.User = value;
            }
        }

        [Obsolete("Use Target.Key instead")]
        public string Key
        {
            get
            {
                return this.Target.Key;
            }
            set
            {
                this.Target.Key = value;
            }
        }

        public ProxyInfo Proxy { get; set; }

        public string ErrorMessage { get; private set; }

        public Object Tag { get; set; }
        /// <summary>
        /// Ping connection timeout in seconds. Default is 5 Seconds
        /// </summary>
        public long PingTimeOut { get; set; }

        public DateTime LastUsedTime	{get;set;}

        /// <summary>
        /// Turns on the update check inside Login. After a check that doesn't end in Terminate,
        /// Login turns it off, so each enable leads to one check.
        /// </summary>
        public bool CheckForUpdates
        {
            get
            {
                return this._checkForUpdates;
            }
            set
            {
                this._checkForUpdates = value;
            }
        }

        #endregion
        #region *** METHODS ***
        /// <summary>
        /// True only while a session exists; Close, OnTerminate, a failed login reply and the ping
        /// loop giving up all clear it.
        /// </summary>
        public bool IsLoggedIn()
        {
            return this.session != null;
        }

        /// <summary>
        /// Only registers the callback for all event groups and always returns true.
        /// </summary>
        public bool Initialize(IMessageCallback callback)
        {
            this.RegisterListener(callback);
            return true;
        }

        public bool Initialize(IMessageCallbackEx callback)
        {
            this.RegisterListener(callback);
            return true;
        }

        /// <summary>
        /// Both helpers ignore a null log. AddLog is used for a step's opening text and AppendLog
        /// for its outcome, as in Resolving host... followed by Ok.
        /// </summary>
        private void AddLog(IConnectLog clog, string text)
        {
            if (clog != null)
            {
                clog.AddItem(text);
            }
        }

        private void AppendLog(IConnectLog clog, string text)
        {
            if (clog != null)
            {
                clog.AppendItem(text);
            }
        }

        /// <summary>
        /// Resolves the host, connects the transport when it isn't already connected, and runs the
        /// version exchange. A version failure closes the connection and returns
        /// FailedConnectingToHost; an exception closes it and returns Exception.
        /// </summary>
        public RemoteResult Connect(string targethost, int targetport, bool silent, IConnectLog clog)
        {
            RemoteResult result = RemoteResult.Unknown;
            this.AddLog(clog, "Resolving host...");
            
            try
            {
                // The word default, in any case, selects TCPUtil's default host; anything else
                // goes through address resolution. Any exception from either call ends the connect
                // with InvalidHost and no connection attempt.
                if (targethost.Equals("default", StringComparison.CurrentCultureIgnoreCase))
                {
                    targethost = TCPUtil.GetDefaultHost();
                }
                else
                {
                    targethost = TCPUtil.GetAddress(targethost);
                }
            }
            catch (System.Exception e2)
            {
                this.AppendLog(clog, "Failed");
                if (this.log != null)
                {
                    this.log.Debug("Connection.Connect", "Exception >> " + e2.Message);
                }
                this.ErrorMessage = "Invalid host";
                result = RemoteResult.InvalidHost;
                return result;
            }
            this.AppendLog(clog, "Ok");                
            try
            {
                if (targethost.HasContent() && targetport > 0)
                {
                    // Moving to a different host or port closes an existing connection first, so
                    // the transport below reconnects to the new target.
                    if (!this.Target.Host.Equals(targethost) || this.Target.Port != targetport)
                    {
                        this.Target.Host = targethost;
                        this.Target.Port = targetport;
                        if (this.Connected)
                        {
                            this.Close("Host changed");
                        }
                    }
                    if (this.log != null && !silent)
                    {
                        this.log.Info("Connection.Connect", string.Concat(new object[]
						{
							"Connecting to server -> ", 
							this.Target.Host, 
							":", 
							this.Target.Port, 
							" (mode:", 
							this.mode, 
							")"
						}));
                    }
                    // With a nonzero mode the line ends in (SSL): connecting to port 443 gives
                    // Connecting to host:443...(SSL).
                    this.AddLog(clog, string.Format("{0} to {1}:{2}{3}{4}", new object[]
					{
						base.Connected ? "Connected" : "Connecting", 
						this.Target.Host, 
						this.Target.Port, 
						base.Connected ? "" : "...", 
						this.mode != 0 ? "(SSL)" : ""
					}));
                    if (!this.Connected)
                    {
                        this.Connect(this.Target.Host, this.Target.Port, this.Proxy);
                    }
                    if (base.Connected)
                    {
                        this.AppendLog(clog, "Ok");
                        this.AddLog(clog, "Server version...");
                        // The version exchange blocks for up to ten seconds in SendVersion;
                        // ServerVersion and the cultures are filled when OnVersionResponse runs.
                        result = this.SendVersion(this.ClientType.ToString(), this.Version, Connection.REMOTEVERSION, null);
                        if (result == RemoteResult.Ok)
                        {
                            this.AppendLog(clog, string.Concat(new object[]
						    {
							    this.ServerVersion, 
							    "(", 
							    this.ServerRemoteVersion, 
							    ") cultures=", 
							    this._serverCultures.Count
						    }));
                        }
                        else
                        {
                            this.Close("Version failed");
                            this.AppendLog(clog, "Failed");
                            if (this.log != null && !silent)
                            {
                                this.log.Warning("Connection.Login", "Failed to get server version, result=" + result);
                            }
                            result = RemoteResult.FailedConnectingToHost;
                        }
                    }
                    else
                    {
                        this.AppendLog(clog, "Failed");
                        if (this.log != null && !silent)
                        {
                            this.log.Warning("Connection.Login", string.Concat(new object[]
							{
								"Failed Connecting to server -> ", 
								this.Target.Host, 
								":", 
								this.Target.Port
							}));
                        }
                        this.ErrorMessage = "Failed to connect to host";
                        result = RemoteResult.FailedConnectingToHost;
                    }
                }
                else
                {
                    this.AppendLog(clog, "Failed");
                    if (this.log != null && !silent)
                    {
                        this.log.Warning("Connection.Login", "Host or Port was null or emtpy!");
                    }
                    this.ErrorMessage = "User, Key or Host was empty";
                    result = RemoteResult.FailedConnectingToHost;
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null && !silent)
                {
                    this.log.Exception("Connection.Connect", e.ToString());
                }
                result = RemoteResult.Exception;
                this.Close("Connect.Exception->" + e.Message);
            }

            return result;
        }

        public RemoteResult Login(string targethost, int targetport, string user, string key, bool silent, 
                                  IUpdateHandler updateCallback, IConnectLog clog, string cultureid, bool useEncryption = false)
        {
            return this.Login(targethost, targetport, user, key, silent, updateCallback,clog,null, cultureid, useEncryption);
        }

        /// <summary>
        /// Connects when needed, optionally checks for a client update, checks the minimum server
        /// version, sends the login, and waits up to secTimeout seconds for OnLoginResponse to set
        /// the session. On success it wires up the handlers, replays event groups and log
        /// listeners, starts the ping thread and raises Connected.
        /// </summary>
        public RemoteResult Login(string targethost, int targetport, string user, string key, bool silent, 
                                  IUpdateHandler updateCallback, IConnectLog clog, string minServerVersion, string cultureid, bool useEncryption = false, int secTimeout = 15)
        {
            RemoteResult result = RemoteResult.Unknown;
            this.ErrorMessage = null;
            this._sessionClosed = false;
            this._disconnectSent = false;
            // The domain name is reduced to a 64-bit hash derived from SHA-256; an empty domain
            // gives 0.
            this.domainHash = (this.Target.Domain.HasContent() ? (ulong)Sha256.GetUInt64HashCode(this.Target.Domain) : 0);
            if (!base.Connected)
            {
                result = this.Connect(targethost, targetport, silent, clog);
            }
            if (result == RemoteResult.Ok)
            {
                try
                {
                    if (user.HasContent() && key.HasContent())
                    {
                        this.Target.User = user;
                        this.Target.Key = key;
                        this.Target.UseEncryption = useEncryption;
                        this.Target.CultureId = StringUtil.NotNull(cultureid);
                        // A snapshot of the external hosts, or null when there are none.
                        WelronixHost[] exhosts = (this._exHosts.Count > 0 ? this._exHosts.ToArray() : null);
                        // ServerVersion comes from the version exchange, so the check is skipped
                        // when that exchange produced no version or the caller passed no update
                        // handler.
                        if (this.CheckForUpdates && updateCallback != null && this.ServerVersion != null)
                        {                            
                            this.SendEvent(ConnectionInfoEvent.CheckingForUpdates);
                            this.AddLog(clog, string.Format("Checking for updates (ServerVersion={0}) ...", this.ServerVersion));
                            string url;
                            string item;
                            string description;
                            if (this.CheckForSoftwareUpdate(ClientType.ToString(), this.ServerVersion, out item, out url, out description))
                            {
                                this.AppendLog(clog, "Ok");                                
                                // True when the server's remote-layer version equals
                                // REMOTEVERSION; the handler receives this flag with the update
                                // details.
                                bool isRemoteUpdate = ServerRemoteVersion.Equals(REMOTEVERSION);
                                this.AddLog(clog, "A new version is available");
                                if (log != null)
                                {
                                    this.log.Debug("Connection.Login", "Calling callback with new update, connection=" + this + " url=" + url);
                                }
                                // A true return from the handler means it will install the update,
                                // so Login returns Terminate without creating a session.
                                if (updateCallback.OnUpdate(ClientType, item, url, description, isRemoteUpdate))
                                {
                                    if (this.log != null)
                                    {
                                        this.log.Info("Connection.Login", "Updatehandler will process updates - returning terminate, connection=" + this + " url=" + url);
                                    }
                                    result = RemoteResult.Terminate;
                                    return result;
                                }
                            }
                            else
                            {
                                this.AppendLog(clog, "Ok");
                            }
                            this._checkForUpdates = false;
                        }
                        
                        // The check runs only when both versions are known; a server that
                        // VersionUtil.Compare ranks below minServerVersion ends the login with
                        // AuthFailed before any credentials are sent.
                        if (minServerVersion.HasContent() && this.ServerVersion.HasContent())
                        {
                            if (VersionUtil.Compare(this.ServerVersion, minServerVersion, VersionUtil.VersionOption.ReleaseCandidate) < 0)
                            {
                                this.ErrorMessage = "Server version is to old!";
                                return RemoteResult.AuthFailed;
                            }
                        }

                        if (this.log != null && !silent)
                        {
                            this.log.Debug("Connection.Login", string.Concat(new object[]
							{
								"Creating session -> ", 
								user, 
								" (", 
								this.ClientType, 
								")"
							}));
                        }
                        // The handle is reset before sending, so a Set left over from an earlier
                        // login can't release the wait below before this reply arrives.
                        this._loginWaitHandle.Reset();

                        this.AddLog(clog, string.Format("Login >> {0}@{1}{2} ...", user, this.Target.Domain,StringUtil.HasContent(cultureid) ? " ("+ cultureid + ")" : ""));
                        // An Ok result only means the request went out; the session itself comes
                        // from OnLoginResponse on the receiving side.
                        result = this.SendLogin(this.ClientType, this.Target.Domain, this.Target.User, this.Target.Key, exhosts, this.Version, Connection.REMOTEVERSION, 
                                                (this._sysinfo.Count > 0 ? this._sysinfo.ToArray() : null), 
                                                (this._methods.Count > 0 ? this._methods.ToArray() : null),this.Target.CultureId,useEncryption);
                        if (result == RemoteResult.Ok)
                        {
                            // The default secTimeout of 15 gives a 15000 ms wait. The session is
                            // checked afterwards in every case, so a timeout and a refused login
                            // both take the else branch.
                            this._loginWaitHandle.WaitOne(1000 * secTimeout, true);
                            if (session != null)
                            {
                                this.AppendLog(clog, "Ok");
                                // The handlers are bound to this connection only now, because
                                // Close replaced them with fresh instances that have no connection
                                // or log.
                                this._remoteMessageHandler.Connection = this;
                                this._remoteMessageHandler.Log = base.log;
                                this._remoteMessageHandler.RouteToAll = false;
                                this._remoteSystemHandler.Connection = this;
                                this._remoteSystemHandler.Log = base.log;
                                this._remoteSystemHandler.RouteToAll = false;
                                lock (this._eventGroups)
                                {
                                    if (this._eventGroups.Count > 0)
                                    {
                                        this.RegisterEventListeners(this._eventGroups, clog);
                                    }
                                }
                                // addToList is false, so each stored log listener is sent to the
                                // server again without its mask being merged into the list a
                                // second time.
                                lock (this._loggs)
                                {
                                    foreach (Pair<string, int> p in this._loggs)
                                    {
                                        this.AddLogListener(p.First, p.Second, false);
                                    }
                                }
                                this.StartSessionUpdater();
                                this.SendEvent(ConnectionInfoEvent.Connected);
                                result = RemoteResult.Ok;
                            }
                            else
                            {
                                // The failure text from the login reply ends with the result code
                                // in brackets: a message of Denied [5] gives lidx and ridx around
                                // the 5, which is parsed and cast to RemoteResult.
                                if (this.ErrorMessage != null)
                                {
                                    int lidx = this.ErrorMessage.LastIndexOf('[');
                                    int ridx = this.ErrorMessage.LastIndexOf(']');
                                    result = (RemoteResult)int.Parse(this.ErrorMessage.Substring(lidx + 1, ridx - lidx - 1));
                                }
                                else
                                {
                                    result = RemoteResult.Error;
                                }
                                this.Close("Login->No Session, error="+ this.ErrorMessage);
                                this.AppendLog(clog, "Failed - " + this.ErrorMessage);
                            }
                        }
                        else
                        {
                            // The login request could not be sent, so the connection is closed and
                            // AuthFailed is returned.
                            this.Close("Login->" + result.ToString());
                            this.AppendLog(clog, "Failed");
                            if (this.log != null && !silent)
                            {
                                this.log.Warning("Connection.Login", "Auth failed");
                            }
                            this.ErrorMessage = "Authantication failed";
                            result = RemoteResult.AuthFailed;
                        }
                    }
                    else
                    {
                        this.AppendLog(clog, "Failed");
                        if (this.log != null && !silent)
                        {
                            this.log.Warning("Connection.Login", "User, Key or Host was empty!");
                        }
                        this.ErrorMessage = "User, Key or Host was empty";
                        result = RemoteResult.FailedConnectingToHost;
                    }
                }
                catch (System.Exception e)
                {
                    if (this.log != null && !silent)
                    {
                        this.log.Exception("Connection.Login", e.ToString());
                    }
                    this.ErrorMessage = e.Message;
                    result = RemoteResult.Exception;
                    this.Close("Login.Exception->" + e.Message);
                }
            }
            return result;
        }


        /// <summary>
        /// Aborts any earlier ping thread, stamps the last call time and starts a new thread on
        /// UpdateSession.
        /// </summary>
        private void StartSessionUpdater()
        {
            if (this._updateThread != null)
            {
                this._updateThread.Abort();
                this._updateThread = null;
            }
            this._updateThread = new Thread(new ThreadStart(this.UpdateSession));
            this._lastCall.Value = DateTime.Now.ToFileTime();
            this._updateThread.Start();
        }

        /// <summary>
        /// Fetches version.txt from the update folder for this application and the server's
        /// version, and reports an update only when the listed version is newer than Version. Web
        /// errors are swallowed and give false; other exceptions are logged and give false.
        /// </summary>
        protected bool CheckForSoftwareUpdate(string appname, string serverversion, out string updatever, out string updateurl, out string description)
        {
            bool isupdate = false;
            updateurl = null;
            updatever = null;
            description = null;
            try
            {
                // For application Viewer the folder is MasterUrl/update/viewer/ followed by the
                // server version formatted by VersionUtil, then a slash; System.Version.Parse
                // throws if the server version is not a plain version string.
                string updateroot = string.Format("{0}/update/{1}/{2}/", this.MasterUrl, appname.ToLower(), VersionUtil.ToString(System.Version.Parse(serverversion), VersionUtil.VersionOption.ReleaseCandidate));
                string url = updateroot + "version.txt";
                if (this.log != null)
                {
                    this.log.Debug("Connection.CheckForSoftwareUpdate", "Checking, url=" + url);
			    }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 10000;


                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();                
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    string result = null;
                    using (StreamReader read = new StreamReader(resp.GetResponseStream(), Encoding.ASCII))
                    {
                        result = read.ReadToEnd().ToString().Trim();
                    }

                    if (result.HasContent())
                    {
                        // The file holds a version and a file name separated by a space. The text
                        // 5.1.0 app.zip gives updatever 5.1.0 and an update URL of the folder plus
                        // app.zip; a line with only one item is ignored.
                        string[] items = result.TrimStart(new char[] { ' ' }).Split(new char[] { ' ' });
                        if (items != null && items.Length > 1)
                        {
                            string ver = items[0];
                            string file = items[1];
                            if (VersionUtil.Compare(ver,this.Version, VersionUtil.VersionOption.ReleaseCandidate) > 0)
                            {
                                updatever = ver;
                                updateurl = updateroot + file;
                                if (this.log != null)
                                {
                                    this.log.Debug("Connection.CheckForSoftwareUpdate", "There is a new version for update, ourversion="+this.Version + " updateversion="+ver);
                                }
                                isupdate = true;
                            }
                            else
                            {
                                if (this.log != null)
                                {
                                    this.log.Debug("Connection.CheckForSoftwareUpdate", "We are on the latest version, ourversion=" + this.Version + " updateversion="+ver);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (this.log != null)
                        {
                            this.log.Debug("Connection.CheckForSoftwareUpdate", "Failed to find url");
                        }
                    }
                }
            }
            catch (WebException)
            {
            }
            catch (System.Exception e)
            {
                this.log.Debug("Connection.CheckForSoftwareUpdate", "Exception = " + e.Message);
            }
            return isupdate;
        }

        /// <summary>
        /// Stops the ping thread and, while a session exists, asks the server to terminate it.
        /// Close is not called here.
        /// </summary>
        public RemoteResult Logout()
        {
            RemoteResult result = RemoteResult.Ok;
            try
            {
                if (this._updateThread != null)
                {
                    this._updateThread.Abort();
                    this._updateThread = null;
                }
                if (this.log != null)
                {
                    this.log.Debug("Connection.Logout", "Terminating session");
                }
                if (this.session != null)
                {
                    this.SendTerminate();
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.Logout", e.ToString());
                }
                result = RemoteResult.Exception;
            }
            return result;
        }

        public RemoteResult PostMessage(IMessage message)
        {
            return this.SendMessage(null, message);
        }

        public RemoteResult PostMessage(IDeviceSession deviceSession, IMessage message)
        {
            return this.SendMessage(deviceSession, message);
        }

        /// <summary>
        /// Only senders that implement one of the callback interfaces are accepted; others get
        /// InvalidCallback. For a message that expects a reply, the sender is stored under the
        /// message id so the reply goes to it alone.
        /// </summary>
        public RemoteResult PostMessage(IDeviceSession deviceSession, IMessage message, object sender)
        {
            RemoteResult mResult = RemoteResult.Unknown;
            if (typeof(IMessageCallback).IsAssignableFrom(sender.GetType()) || typeof(IMessageCallbackEx).IsAssignableFrom(sender.GetType()))
            {
                bool added = false;
                if (sender != null && message.Reply)
                {
                    lock (this._messageIds)
                    {
                        // A second pending message with the same id makes Dictionary.Add throw.
                        this._messageIds.Add(message.Id, sender);
                        added = true;
                    }
                }
                mResult = this.SendMessage(deviceSession, message);
                // If sending fails the reply can't come, so the pending entry is removed again.
                if (added && mResult != RemoteResult.Ok)
                {
                    lock (this._messageIds)
                    {
                        this._messageIds.Remove(message.Id);
                    }
                }
            }
            else
            {
                mResult = RemoteResult.InvalidCallback;
            }
            return mResult;
        }

        public override RemoteResult SendMessage(IDeviceSession ds, IMessage m)
        {
            // The debug hook runs before the base send, on the caller's thread, under the reader
            // lock.
            using (new ReaderLock(this._debugLock))
            {
                if (this._debugCallback != null)
                {
                    this._debugCallback.OnMessageSend(this, ds, m);
                }
            }
            return base.SendMessage(ds, m);
        }

        public string[] DeviceKeys
        {
            get
            {
                return this._deviceList;
            }
            set
            {
                this._deviceList = value;
            }
        }
        #endregion

        /// <summary>
        /// Every three seconds, while a session and transport exist, sends a ping carrying the
        /// device keys and statistics. A run of more than five failed pings in a row, so the sixth
        /// consecutive failure, drops the session and closes the connection. An abort ends the
        /// loop; other exceptions are logged and the loop continues.
        /// </summary>
        private void UpdateSession()
        {
            bool flag = true;
            int countPingFail = 0;
            while (flag)
            {
                try
                {
                    Thread.Sleep(3000);
                    if (this.session != null && base.Connected)
                    {
                        try
                        {
                            this.SendEvent(ConnectionInfoEvent.Ping);
                            if (base.SendPing(this._deviceList, (this._stat.Count > 0 ? this._stat.ToArray() : null)) != RemoteResult.Ok)
                            {
                                countPingFail++;
                            }
                            else
                            {
                                // Any successful ping resets the count, so only consecutive
                                // failures lead to the drop.
                                countPingFail = 0;
                            }
                            this._lastCall.Value = DateTime.Now.ToFileTime();
                        }
                        catch (System.Exception e)
                        {
                            if (this.log != null)
                            {
                                this.log.Exception("Connection.UpdateSession", e.ToString());
                            }
                        }
                    }
                    // _sessionClosed keeps the drop from running again; flag ends the loop before
                    // Close, which leaves this thread running because it is the current thread.
                    if (countPingFail > 5 & !this._sessionClosed)
                    {
                        if (this.log != null)
                        {
                            this.log.Warning("Connection.UpdateSession", "Session invalid - ping failed " + countPingFail + " times, session=" +(session != null ? session.ToString() : "NULL") + " connected="+Connected +" LastPing=" + DateTime.FromFileTime(this._lastCall.Value));
                        }
                        this.session = null;
                        this._sessionClosed = true;
                        flag = false;
                        this.Close("Session invalid");
                    }
                }
                catch (ThreadAbortException)
                {
                    flag = false;
                }
                catch (System.Exception e)
                {
                    log.Exception("Connection.UpdateSession", e.ToString());
                }
            }
        }

        /// <summary>
        /// Unpacks each server transport by command and passes the fields to the matching handler;
        /// commands not listed go to the base class. Exceptions are logged and not rethrown, so one
        /// bad transport doesn't stop later ones.
        /// </summary>
        public override void ProcessTransport(WelronixTalkTransport transport)
        {
            try
            {
                switch (transport.Command)
                {
                    case WelronixTalkCommand.Login:
                        {
                            Welronix.Remote.Session.ISession session = transport.GetObject("s") as Welronix.Remote.Session.ISession;
                            string suser = transport.GetObject("u") as string;
                            Domain d = null;
                            // The domain arrives as an XML string and is parsed only when the key
                            // is present; otherwise the login reply carries a null domain.
                            if (transport.HasKey("d"))
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml((string)transport.GetObject("d"));
                                d = new Domain(doc.DocumentElement);
                            }
                            string lname = transport.GetObject("l") as string;
                            // The failure message under key m is read only when no session came
                            // back.
                            this.OnLoginResponse(session, suser, d, lname, (session == null ? (string)transport.GetObject("m") : null));
                            break;
                        }
                    case WelronixTalkCommand.Ping:
                        {
                            object invalidList = transport.GetObject("list");
                            this.OnPingResponse((invalidList != null ? (string[])invalidList : null));
                            break;
                        }
                    case WelronixTalkCommand.Version:
                        {
                            string application = transport.GetObject("app") as string;
                            string version = transport.GetObject("ver") as string;
                            string remoteversion = transport.GetObject("rver") as string;
                            string cultureList = transport.GetObject("clist") as string;
                            this.OnVersionResponse(application, version, remoteversion, cultureList);
                            break;
                        }
                    case WelronixTalkCommand.Message:
                        {
                            object deviceSession = transport.GetObject("ds");
                            this.OnMessage((deviceSession != null ? (IDeviceSession)deviceSession : null), (IMessage)transport.GetObject("m"));
                            break;
                        }
                    case WelronixTalkCommand.Event:
                        {
                            this.OnEvent((IEvent)transport.GetObject("e"));
                            break;
                        }
                    default:
                        {
                            base.ProcessTransport(transport);
                            break;
                        }
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.ProcessTransport", e.ToString());
                }
            }
        }

        /// <summary>
        /// The server ended the session: the ping thread is stopped, the connection closed, and the
        /// session cleared in finally even if Close throws.
        /// </summary>
        public override void OnTerminate()
        {
            if (this.log != null)
            {
                this.log.Info("Connection.OnTerminate", "Terminating");
            }
            try
            {
                if (this._updateThread != null)
                {
                    this._updateThread.Abort();
                    this._updateThread = null;
                }
                this.Close("Got terminate command");
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.OnTerminate", e.ToString());
                }
            }
            finally
            {
                this.session = null;
            }
        }

        /// <summary>
        /// Proxy-socket messages are consumed here and never reach receivers. A systeminfo message
        /// updates the cached system data first and is then passed on like any other message.
        /// </summary>
        public override void OnMessage(IDeviceSession deviceSession, IMessage message)
        {
            try
            {
                if (this.log != null)
                {
                    this.log.Debug("Connection.OnMessage", "Received message=" + message);
                }
                string cmd = message.Method.ToLower();
                if (cmd.Equals("proxysocketdata", System.StringComparison.CurrentCultureIgnoreCase) || cmd.Equals("closeproxysocket", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    this.HandleProxySocketMessage(message);
                }
                else
                {
                    if (cmd.Equals("systeminfo", System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        this.HandleSystemInfoMessage(message);
                    }
                    this.SendMessageCallback(new Pair<IDeviceSession, IMessage>(deviceSession, message));
                }
            }
            catch (System.Exception e)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.OnMessage", e.ToString());
                }
            }
        }

        /// <summary>
        /// Parses the system instance and the system services from the payload XML and raises
        /// SystemInfoUpdate. Invalid XML throws before anything changes.
        /// </summary>
        private void HandleSystemInfoMessage(IMessage message)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(message.Data);
            XmlNode systemInstanceNode = doc.SelectSingleNode("/payload/" + SystemInstance.XMLNODENAME);
            // The clock offset is the server's message time minus local now: a server stamp of
            // 12:00:05 read at a local 12:00:00 gives plus five seconds, matching ServerTime =
            // ClientTime + TimeDiff.
            if (systemInstanceNode != null)
            {
                lock (this._systemInstanceLock)
                {
                    this._systemInstance = new SystemInstance(systemInstanceNode);
                    this.MasterUrl = StringUtil.NotNull(this._systemInstance.MasterUrl);
                }
                //This is simple time diff between client and server 
                this.ServerTimeDiff = DateTime.FromFileTime(message.Time).Subtract(DateTime.Now);
                this.ServerUTCOffset = message.TimeBias;
            }
            lock (this._systemServices)
            {
                // Services are rebuilt from each message, so a service missing from a newer
                // message disappears. A repeated unique name makes Add throw, which leaves the
                // rest unread and skips the SystemInfoUpdate event.
                this._systemServices.Clear();
                XmlNodeList systemServiceNode = doc.SelectNodes("/payload/" + SystemService.XMLNODENAME);
                if (systemServiceNode != null)
                {
                    foreach (object node in systemServiceNode)
                    {
                        SystemService sys = new SystemService((XmlNode)node);
                        if (!sys.Domain.HasContent())//For now, ignore domain systemservices
                        {
                            this._systemServices.Add(sys.UniqueName, sys);
                        }
                    }
                }
            }
            this.SendEvent(ConnectionInfoEvent.SystemInfoUpdate);
        }

        /// <summary>
        /// Delivers one received message. A message whose ReplyId matches a pending entry goes only
        /// to the object that posted the request, and the entry is removed. Any other message goes
        /// to every registered receiver, regardless of the event groups they registered for.
        /// </summary>
        protected void SendMessageCallback(object state)
        {
            Pair<IDeviceSession, IMessage> p = (Pair<IDeviceSession, IMessage>)state;
            object sender = null;

            using (new ReaderLock(this._debugLock))
            {
                if (this._debugCallback != null)
                {
                    this._debugCallback.OnMessageRecv(this, p.First, p.Second);
                }
            }

            if (StringUtil.HasContent(p.Second.ReplyId))
            {
                lock (this._messageIds)
                {
                    if (this._messageIds.TryGetValue(p.Second.ReplyId, out sender))
                    {
                        this._messageIds.Remove(p.Second.ReplyId);
                    }
                }
            }
            if (sender != null)
            {
                // The connection itself as sender means the reply needs no further delivery, so it
                // is only logged.
                if (sender != this)
                {
                    if (typeof(IMessageCallbackEx).IsAssignableFrom(sender.GetType()))
                    {
                        ((IMessageCallbackEx)sender).OnMessage(this, p.First, p.Second);
                    }
                    else
                    {
                        ((IMessageCallback)sender).OnMessage(p.First, p.Second);
                    }
                }
                else
                {
                    this.log.Debug("Connection.SendMessageCallback", "Message has already been handeled, message=" + p.Second + " sender=" + sender);
                }
            }
            else
            {
                // Receivers run on this thread while the reader lock is held, one after another in
                // dictionary order.
                this._listenersRwLock.AcquireReaderLock(-1);
                try
                {
                    foreach (object callback in this._listeners.Keys)
                    {
                        if (typeof(IMessageCallbackEx).IsAssignableFrom(callback.GetType()))
                        {
                            ((IMessageCallbackEx)callback).OnMessage(this, p.First, p.Second);
                        }
                        else
                        {
                            ((IMessageCallback)callback).OnMessage(p.First, p.Second);
                        }
                    }
                }
                finally
                {
                    this._listenersRwLock.ReleaseReaderLock();
                }
            }
        }

        /// <summary>
        /// System events update the cached domain first and are then delivered to receivers like
        /// other events; exceptions are logged.
        /// </summary>
        public override void OnEvent(IEvent e)
        {
            try
            {
                if (e.EventGroup == EventGroup.System)
                {
                    this.HandleSystemEvent(e as SystemEvent);
                }
                this.SendEventCallback(e);
            }
            catch (System.Exception ex)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.OnEvent", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Acts only on events for the domain of the current login. A status change takes the new
        /// status from the event's Id; a config change refetches the domain on the thread pool, so
        /// the synchronous wait for the reply doesn't hold up OnEvent's caller.
        /// </summary>
        private void HandleSystemEvent(SystemEvent e)
        {
            if (this.DomainObj != null && e.Domain.HasContent() && e.Domain.Equals(this.DomainObj.Name))
            {
                if (e.EventId == (uint)(SystemEvent.SystemEventId.DomainStatusChange))
                {
                    this.DomainObj.Status = (DomainStatus)((int)e.Id);
                }
                else if (e.EventId == (uint)(SystemEvent.SystemEventId.DomainConfigChange))
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.UpdateDomain));
                }
            }
        }

        /// <summary>
        /// Requests the domain and waits for the reply; a timeout, a missing domain node or a
        /// different domain name leaves DomainObj unchanged and raises no event.
        /// </summary>
        private void UpdateDomain(Object state)
        {
            IMessage m = this.SyncHandler.WaitForResponse(this.SystemHandler.SendGetDomain(this.SyncHandler, this.DomainObj.Name));
            if (m != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(m.Data);
                XmlNode node = doc.SelectSingleNode("/payload/" + DomainInfo.XMLNODENAME);
                if (node != null)
                {
                    Domain d = new Domain(node);
                    if (d.Name.Equals(this.DomainObj.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        this.DomainObj.Update(d);
                        this.log.Info("Connection.UpdateDomain", "Domain updated, domain=" + d);
                        this.SendEvent(ConnectionInfoEvent.DomainUpdate);
                    }
                }
            }
        }

        /// <summary>
        /// Delivers an event to each receiver whose group mask shares at least one bit with the
        /// event's group. A receiver registered for two groups gets events of either one, and a
        /// receiver with no matching bit is skipped.
        /// </summary>
        protected void SendEventCallback(object state)
        {
            IEvent e = (IEvent)state;
            this._listenersRwLock.AcquireReaderLock(-1);           
            try
            {
                foreach (KeyValuePair<Object, EventGroup> pair in this._listeners)
                {
                    if(((int)pair.Value & (int)e.EventGroup) > 0)
                    {
                        if (typeof(IMessageCallbackEx).IsAssignableFrom(pair.Key.GetType()))
                        {
                            ((IMessageCallbackEx)pair.Key).OnEvent(this, e);
                        }
                        else
                        {
                            ((IMessageCallback)pair.Key).OnEvent(e);
                        }
                    }
                }
            }
            finally
            {
                this._listenersRwLock.ReleaseReaderLock();
            }            
        }

        /// <summary>
        /// A non-null session marks success; the user XML is parsed only when suser is present, and
        /// the domain and license name are stored only in that case. On failure the message is kept
        /// in ErrorMessage for Login to parse. The wait handle is set last in both cases.
        /// </summary>
        protected void OnLoginResponse(ISession session, string suser, Domain d, string lname, string message)
        {
            if (session != null)
            {
                this.session = session;
                if (suser != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(suser);
                    this.SessionUser = new Welronix.Remote.User.User(doc.DocumentElement);
                    this.DomainObj = d;

                    this.LicenseName = lname;
                    if (this.log != null && d != null)
                    {
                        this.log.Info("Connection.OnLoginResponse", "Got loginresponse, domain=" + d.Name + " location=" + d.Location.ToString());
                    }
                }
                if (this.log != null)
                {
                    this.log.Debug("Connection.OnLoginResponse", "Login successfull, session=" + session + " user=" + this.SessionUser);
                }
            }
            else
            {
                if (this.log != null)
                {
                    this.log.Warning("Connection.OnLoginResponse", "Login failed, message=" + message);
                }
                this.ErrorMessage = message;
                this.session = null;
                this.SessionUser = null;
            }
            this._loginWaitHandle.Set();
        }

        /// <summary>
        /// Resets the handle, sends, and on Ok waits up to ten seconds for OnVersionResponse. The
        /// result is the send result, so a reply that never arrives still returns Ok with the
        /// server version unchanged.
        /// </summary>
        public override RemoteResult SendVersion(string application, string version, string remoteversion, List<CultureDefinition> cultures)
        {
            this._versionWaitHandle.Reset();
            RemoteResult result = base.SendVersion(application, version, remoteversion,null);
            if (result == RemoteResult.Ok)
            {
                this._versionWaitHandle.WaitOne(10000, true);
            }
            return result;
        }

        /// <summary>
        /// Culture items are separated by #, and each item's id and name by a colon, semicolon or
        /// comma: en:English#sv:Svenska gives two pairs. An item without a separator adds a null
        /// entry.
        /// </summary>
        protected void OnVersionResponse(string application, string version, string remoteversion, string clist)
        {                        
            this.ServerVersion = version;
            this.ServerRemoteVersion = remoteversion;
            this._serverCultures.Clear();
            if (StringUtil.HasContent(clist))
            {
                string[] items = clist.Split(new char[] {'#'});
                foreach (string s in items)
                {
                    string[] c = s.Split(new char[] { ':',';', ',' });                    
                    this._serverCultures.Add((c.Length > 1 ? new Pair<string, string>(c[0], c[1]) : null));
                }
            }
            this._versionWaitHandle.Set();
        }

        /// <summary>
        /// Only a non-null list is stored and announced; a ping reply without a list leaves an
        /// earlier unread list in place.
        /// </summary>
        protected void OnPingResponse(string[] invalidList)
        {
            if (invalidList != null)
            {
                this._invalidDs = invalidList;
                this.SendEvent(ConnectionInfoEvent.InvalidDeviceSession);
            }

        }

        /// <summary>
        /// Returns the stored list once and clears it, so a second call returns null until another
        /// ping reply reports invalid sessions.
        /// </summary>
        public string[] GetIvalidDeviceList()
        {
            string[] temp = this._invalidDs;
            this._invalidDs = null;
            return temp;
        }

        /// <summary>
        /// A listener already present gets its flags replaced, so each listener has one entry.
        /// </summary>
        public void AddActivityListener(IRTActivityCallback listener, RTActivity flags)
        {
            this._actListenersLock.AcquireWriterLock(-1);
            try
            {
                Pair<IRTActivityCallback, RTActivity> p = null;
                foreach (Pair<IRTActivityCallback, RTActivity> p2 in this._actListeners)
                {
                    if (p2.First.Equals(listener))
                    {
                        p = p2;
                        break;
                    }
                }
                if (p == null)
                {
                    this._actListeners.Add(new Pair<IRTActivityCallback, RTActivity>(listener, flags));
                }
                else
                {
                    p.Second = flags;
                }
            }
            finally
            {
                this._actListenersLock.ReleaseWriterLock();
            }
        }

        public void RemoveActivityListener(IRTActivityCallback listener)
        {
            this._actListenersLock.AcquireWriterLock(-1);
            try
            {
                foreach (Pair<IRTActivityCallback, RTActivity> p in this._actListeners)
                {
                    if (p.First.Equals(listener))
                    {
                        this._actListeners.Remove(p);
                        break;
                    }
                }
            }
            finally
            {
                this._actListenersLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Read and Write are forwarded at most once a second: with the last forward at t, a Read
        /// at t+0.4 s is dropped and one at t+1.2 s is forwarded. Start and Finish activities are
        /// always forwarded and restart that one-second window.
        /// </summary>
        public override void OnActivity(RTActivity act, int size, int processedsize, int totalsize)
        {
            base.OnActivity(act, size, processedsize, totalsize);
            switch (act)
            {
                case RTActivity.Read:
                case RTActivity.Write:
                    {
                        if (DateTime.Now.Subtract(DateTime.FromFileTime(Interlocked.Read(ref this._lastActivity))).TotalSeconds >= 1.0)
                        {
                            Interlocked.Exchange(ref this._lastActivity, DateTime.Now.ToFileTime());
                            ThreadPool.QueueUserWorkItem(new WaitCallback(this.FlushActivity), new object[]
							{
								act, 
								size, 
								processedsize, 
								totalsize
							});
                        }
                        break;
                    }
                case RTActivity.StartRead:
                case RTActivity.FinishRead:
                case RTActivity.StartWrite:
                case RTActivity.FinishWrite:
                    {
                        Interlocked.Exchange(ref this._lastActivity, DateTime.Now.ToFileTime());
                        ThreadPool.QueueUserWorkItem(new WaitCallback(this.FlushActivity), new object[]
						{
							act, 
							size, 
							processedsize, 
							totalsize
						});
                        break;
                    }
            }
            this._lastAct = act;
        }

        /// <summary>
        /// Unpacks the array built in OnActivity in the same order: activity, size, processed size,
        /// total size. A listener is called only when its flags share a bit with the activity, and
        /// one that throws is removed after the reader lock is released.
        /// </summary>
        private void FlushActivity(object state)
        {
            List<IRTActivityCallback> removelist = null;
            this._actListenersLock.AcquireReaderLock(-1);
            try
            {
                RTActivity act = (RTActivity)((object[])state)[0];
                int size = (int)((object[])state)[1];
                int processedsize = (int)((object[])state)[2];
                int totalsize = (int)((object[])state)[3];
                foreach (Pair<IRTActivityCallback, RTActivity> pair in this._actListeners)
                {
                    try
                    {
                        if (((int)pair.Second & (int)act) > 0)
                        {
                            pair.First.OnActivity(act, size, processedsize, totalsize);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (this.log != null)
                        {
                            this.log.Exception("Connection.FlushActivity", ex.ToString());
                        }
                        if (removelist == null)
                        {
                            removelist = new List<IRTActivityCallback>();
                        }
                        removelist.Add(pair.First);
                    }
                }
            }
            catch (Exception ex2)
            {
                if (this.log != null)
                {
                    this.log.Exception("Connection.FlushActivity", ex2.ToString());
                }
            }
            finally
            {
                this._actListenersLock.ReleaseReaderLock();
            }
            if (removelist != null)
            {
                foreach (IRTActivityCallback listener in removelist)
                {
                    this.RemoveActivityListener(listener);
                }
            }
        }
        #region *** PROXY SOCKETS ***
        /// <summary>
        /// Handles the two server proxy-socket commands by lower-cased method name; other methods
        /// are ignored.
        /// </summary>
        public void HandleProxySocketMessage(IMessage msg)
        {
            string key;
            switch ((key = msg.Method.ToLower()))
            {
                case "proxysocketdata":
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(msg.Data);
                        XmlNode node = doc.DocumentElement.SelectSingleNode("/payload/socket");
                        // The socket element carries the id and sequence number as attributes and
                        // the data as base64 text; a missing attribute reads as 0. The data is
                        // written to the local socket together with its sequence number.
                        long sid = XmlHelper.GetAttributeAsLong(node, "id", 0);
                        long seq = XmlHelper.GetAttributeAsLong(node, "seq", 0);
                        byte[] rawData = Convert.FromBase64String(node.InnerText);
                        this.log.Debug("Connection.HandleProxySocketMessage", "Received server ProxySocket data, id=" + sid + " seq=" + seq + " len=" + rawData.Length);
                        lock (_proxySockets)
                        {
                            Pair<IWelronixProxySocketCallback, WelronixProxySocket> ps;
                            if (_proxySockets.TryGetValue(sid, out ps))
                            {
                                ps.Second.Write(seq, rawData, rawData.Length);
                            }
                            else
                            {
                                // Data for an unknown id is logged and dropped.
                                this.log.Error("Connection.HandleProxySocketMessage", "Received server ProxySocket data but failed to find local socket, id=" + sid);
                            }
                        }
                        break;
                    }
                case "closeproxysocket":
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(msg.Data);
                        XmlNode node = doc.DocumentElement.SelectSingleNode("/payload/socket");
                        // The server closed it, so it is not told again.
                        CloseProxySocket(XmlHelper.GetAttributeAsLong(node, "id", 0), false);
                        break;
                    }
            }
        }
        /// <summary>
        /// A close started locally notifies the server so it closes its end too.
        /// </summary>
        public void CloseProxySocket(long id)
        {
            CloseProxySocket(id, true);
        }
        /// <summary>
        /// Unknown ids are ignored. The local socket is closed and removed under the lock before
        /// the optional server notice.
        /// </summary>
        private void CloseProxySocket(long id, bool notifyServer)
        {
            lock (this._proxySockets)
            {
                Pair<IWelronixProxySocketCallback, WelronixProxySocket> p;
                if (_proxySockets.TryGetValue(id, out p))
                {                    
                    p.Second.Close();
                    _proxySockets.Remove(id);
                    if (notifyServer)
                        SystemHandler.SendCloseProxySocket(null, id);
                }
            }
        }
        /// <summary>
        /// Starts a local listener on the loopback address at localproxyport first, then asks the
        /// server to connect to realaddress:realport. A positive id from the reply registers the
        /// socket and is returned; otherwise the listener is closed, error explains why, and 0 is
        /// returned.
        /// </summary>
        public long CreateProxySocket(IWelronixProxySocketCallback cb, String realaddress, int realport, int localproxyport, out String error)
        {
            long id = 0;
            try
            {         
                WelronixProxySocket rps = new WelronixProxySocket(this, this.log);
                rps.StartListen("127.0.0.1", localproxyport);                                   
                IMessage response = this.SyncHandler.WaitForResponse(this.SystemHandler.SendCreateProxySocket(this.SyncHandler, realaddress, realport));
                if (response != null)
                {
                    RemoteResult rr = WelronixMessage.GetResult(response);
                    if (rr == RemoteResult.Ok)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(response.Data);
                        id = XmlHelper.GetAttributeAsLong(doc.DocumentElement.SelectSingleNode("/payload/socket"), "id", 0);                        
                        error = null;
                    }
                    else
                    {
                        error = "Server reported error >> " + rr;
                    }
                }
                else
                {
                    error = "Server timeout";
                }
                if (id > 0)
                {
                    rps.Id = id;
                    lock (_proxySockets)
                    {
                        this._proxySockets.Add(id, new Pair<IWelronixProxySocketCallback, WelronixProxySocket>(cb, rps));
                    }                    
                }
                else
                {
                    rps.Close();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }                      
            return id;
        }


        public void OnConnect(long id)
        {
            log.Info("Connection.OnConnect", "Local ProxySocket connected, id=" + id);
        }

        /// <summary>
        /// Data read from a local proxy socket goes to the server with its id and sequence number,
        /// and the server's side matches it to the remote connection.
        /// </summary>
        public void OnRead(long id, long seq, byte[] data,int size)
        {
           this.SystemHandler.SendProxySocketData(null, id, seq, data, size);
        }

        /// <summary>
        /// Only logs the closed local socket.
        /// </summary>
        public void OnClose(long id)
        {
            log.Info("Connection.OnConnect", "Local ProxySocket closed, id=" + id);
        }
        #endregion
    }
}
