/*
 * Keeps a process-wide pool of logged-in Connection objects keyed by a lower-cased name. The pool
 * is built through the static Create, which releases any earlier instance before replacing it.
 * GetConnection and CreateConnection look up the pool under a per-name lock. On a miss they build
 * a single-threaded Connection, log it in against the host and port given to Create, and add it
 * only when Login returns Ok, stamping LastUsedTime on every hit or new entry. A thread started in
 * the constructor runs CheckConnectionTimeouts every minute, and a Disconnected event queues the
 * same pass on the thread pool. The pass closes entries that are logged out or idle for
 * CacheMinutes or more.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Welronix.Log;
using Welronix.Common;
using Welronix.Util;
using Welronix.Collection;

namespace Welronix.Remote
{
    // requirements - to manage a pool of connections from this user
    // - get a connection to a domain
    // - timeout connections after x minutes
    public class RemoteConnectionManager : IConnectionInfo, IMessageCallback  
    {
        /// <summary>
        /// Set only by Create, so Instance returns null until Create has run once.
        /// </summary>
        private static RemoteConnectionManager _instance;

        private readonly Logger _log;
        private readonly string _source;
        private readonly string _version;
        private readonly Session.ClientType _ct;
        private readonly SecurityMode _mode;
        private readonly string _host;
        private readonly int _port;
        private readonly string _username;
        private readonly string _key;

        /// <summary>
        /// Keyed by lower-cased name; reads take the reader lock and every add or remove takes the
        /// writer lock.
        /// </summary>
        private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();
        private readonly ReaderWriterLock _connectionsRwLock = new ReaderWriterLock();

        /// <summary>
        /// One lock object per name, made on demand by GetLock and kept for the life of the
        /// manager, so callers for the same name run one at a time while different names proceed in
        /// parallel.
        /// </summary>
        private readonly Dictionary<string, object> _locks = new Dictionary<string, object>(); 

        private readonly Dictionary<string, Pair<Acl.AclHandler, DateTime>> _domainAcl = new Dictionary<string, Pair<Acl.AclHandler, DateTime>>();
        private readonly int _defaultDomainAclTimeoutSec = 30 * 60;

        /// <summary>
        /// Compared with the idle TotalMinutes on each pass; with 5, a connection last used 5.2
        /// minutes before a pass is closed, and since passes run a minute apart the idle time
        /// before closing can approach 6 minutes.
        /// </summary>
        private int _cacheMinutes = 5;

        private readonly Thread _timeoutThread;

        /// <summary>
        /// Optional listener that CloseConnection notifies before a pooled connection is removed
        /// and closed.
        /// </summary>
        public IRemoteConnection Callback { get; set; }

        public static RemoteConnectionManager Instance
        {
            get {  return _instance; }
        }

        #region Constructor
        /// <summary>
        /// Private so that instances come only from Create; every field is assigned before the
        /// timeout thread starts, so its first pass sees a complete object.
        /// </summary>
        private RemoteConnectionManager(Logger log, string source, string version, Session.ClientType ct, 
                                          string host, int port, string username, string key, SecurityMode mode)
        {
            _source = source;
            _version = version;
            _ct = ct;

            _host = host;
            _port = port;
            _username = username;
            _key = key;

            _log = log;
            _mode = mode;

            // a long time thread to check the timeouts
            _timeoutThread = new Thread(CheckTimeouts);
            _timeoutThread.Start();

        }

        public static RemoteConnectionManager Create(Logger log, string source, string version, Session.ClientType ct, 
                                          string host, int port, string username, string key, SecurityMode mode)
        {
            // The old instance is released first so its timeout thread stops and its pooled
            // connections are closed; the new one starts with an empty pool.
            if (_instance != null)
            {
                _instance.Release();
                _instance = null;
            }

            _instance = new RemoteConnectionManager(log, source, version, ct, host, port, username, key, mode);
            return _instance;
        }
        
        /// <summary>
        /// Stops the timeout check and closes the connections the pool holds.
        /// </summary>
        public void Release()
        {
            // Stops the minute loop before the pool is emptied, so no timeout pass runs during the
            // closing loop below.
            _timeoutThread.Abort();
            List<string> ids;
            using (new Common.Threading.ReaderLock(_connectionsRwLock))
            {
                // Keys are copied under the reader lock because CloseConnection takes the writer
                // lock to remove each entry, and the dictionary cannot change while it is
                // enumerated.
                ids = new List<string>(_connections.Keys);
            }
            foreach (var id in ids)
            {
                CloseConnection(id, "Released");
            }
        }

        /// <summary>
        /// Checks the timeouts
        /// </summary>
        private void CheckTimeouts()
        {
            // ThreadAbortException from Release ends the loop quietly; any other exception is
            // logged and the thread exits, after which only Disconnected events trigger checks.
            // The sleep comes first, so the first pass runs a minute after construction.
            try
            {
                while (true)
                {
                    Thread.Sleep(60000);
                    CheckConnectionTimeouts(null);
                }
            }
            catch (ThreadAbortException){}
            catch (Exception e)
            {
                _log.Exception("RemoteConnectionManager.CheckTimeouts", e);
            }

        }

        /// <summary>
        /// Returns the same object for a given string on every call; the lookup and insert run
        /// under one lock on _locks, so two callers can never get different objects for one name.
        /// </summary>
        private object GetLock(string domain)
        {
            object l;
            lock (_locks)
            {
                if (!_locks.TryGetValue(domain, out l))
                {
                    l = new object();
                    _locks[domain] = l;
                }
            }
            return l;
        }

        /// <summary>
        /// Reached from the timeout thread and from OnConnectionInfoEvent via the thread pool; the
        /// fixed lock key lets only one pass run at a time.
        /// </summary>
        private void CheckConnectionTimeouts(object state)
        {
            try
            {
                lock (GetLock("CHECKCONNECTIONTIMEOUTS"))
                {
                    _log.Debug("RemoteConnectionManager.CheckTimeouts", "Checking for timeouts and disconnects");

                    // Entries are collected first and closed after the reader lock is released,
                    // since closing and removing need the writer lock.
                    var toRemove = new List<Pair<string, string>>();
                    using (new Common.Threading.ReaderLock(_connectionsRwLock))
                    {
                        foreach (var pair in _connections)
                        {
                            // first, check to see if it is still connected
                            var c = pair.Value;
                            var ts = DateTime.Now.Subtract(c.LastUsedTime);
                            // The logged-in test comes first, so a dead connection is reported as
                            // Disconnected even when it is also idle; a live one idle 7.5 minutes
                            // against a limit of 5 is closed with reason Timeout.
                            if (!c.IsLoggedIn())
                            {
                                _log.Warning("RemoteConnectionManager.CheckTimeouts", "Connection was disconnected, connection=" + c);
                                toRemove.Add(new Pair<string, string>(pair.Key, "Disconnected"));
                            }
                            else if (ts.TotalMinutes >= _cacheMinutes)
                            {
                                _log.Info("RemoteConnectionManager.CheckTimeouts", "Connection was timed-out, connection=" + c + " minutesIdle=" + ts.TotalMinutes);
                                toRemove.Add(new Pair<string, string>(pair.Key, "Timeout"));
                            }
                        }
                    }

                    foreach (var pair in toRemove)
                    {
                        CloseConnection(pair.First, pair.Second);
                        using (new Common.Threading.WriterLock(_connectionsRwLock))
                        {
                            _connections.Remove(pair.First);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                _log.Exception("RemoteConnectionManager.CheckTimeouts", e);
            }
        }

        /// <summary>
        /// Looks the id up under the reader lock, tells Callback, removes the entry under the
        /// writer lock, then closes it; an id not in the pool does nothing. Exceptions from Close
        /// are discarded, so one bad connection does not stop a caller that is closing several.
        /// </summary>
        private void CloseConnection(string id, string reason)
        {
            Connection c;
            using (new Common.Threading.ReaderLock(_connectionsRwLock))
            {
                _connections.TryGetValue(id, out c);
            }

            if (c != null)
            {
                // Callback sees the connection while it is still in the pool and before Close
                // runs.
                Callback?.OnCloseConnection(c);

                using (new Common.Threading.WriterLock(_connectionsRwLock))
                {
                    _connections.Remove(id);
                }

                try
                {
                    c.Close(reason);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Read on every timeout pass, so a new value applies from the next check.
        /// </summary>
        public int CacheMinutes
        {
            get { return _cacheMinutes; }
            set { _cacheMinutes = value; }
        }

        /// <summary>
        /// Same as GetConnection, so reading the indexer can log in and pool a new connection.
        /// </summary>
        public Connection this[string domain]
        {
            get { return GetConnection(domain); }
        }

        #endregion

        #region GetConnection()
        /// <summary>
        /// Lower-cases the domain, so "Sales" and "sales" share one entry and one lock, and logs in
        /// with the user and key given to Create. Returns null when the name fails
        /// IsValidStorageString, when Login does not return Ok, or when an exception (a null domain
        /// included) is caught and logged.
        /// </summary>
        public Connection GetConnection(string domain)
        {
            Connection c = null;
            try
            {
                var name = domain.ToLower();

                // The per-name lock is held across lookup, login and add, so two callers for one
                // name do not both log in, and Add never meets a duplicate key from this path.
                lock (GetLock(name))
                {
                    using (new Common.Threading.ReaderLock(_connectionsRwLock))
                    {
                        _connections.TryGetValue(name, out c);
                    }

                    if (c == null)
                    {
                        if (StringUtil.IsValidStorageString(name, false, false))
                        {
                            // The manager is both message callback and info listener, so a
                            // Disconnected event from this connection reaches
                            // OnConnectionInfoEvent.
                            var tmpC = new Connection(_log, _source, _version, name, _ct);
                            tmpC.Initialize((IMessageCallback)this);
                            tmpC.SingleThreaded = true;
                            tmpC.CheckForUpdates = false;
                            tmpC.CompressThreshhold = int.MaxValue;
                            tmpC.SecurityMode = _mode;
                            tmpC.RegisterConnectionInfoListener(this);
                            tmpC.AddEventListeners(new[] { Event.EventGroup.Alerts, Event.EventGroup.System });

                            // Only Ok pools the connection; AuthFailed and InvalidClientLib are
                            // logged, and any other result returns null with no log line.
                            RemoteResult r = tmpC.Login(_host, _port, _username, _key, false, null, null, null, false);
                            if (r == RemoteResult.Ok)
                            {
                                c = tmpC;
                                using (new Common.Threading.WriterLock(_connectionsRwLock))
                                {
                                    _connections.Add(name, tmpC);
                                }
                            }
                            else if (r == RemoteResult.AuthFailed)
                                _log.Error("RemoteConnectionManager.GetConnection", "Failed to Connect, Wrong username or password!");
                            else if (r == RemoteResult.InvalidClientLib)
                                _log.Error("RemoteConnectionManager.GetConnection", "Failed to Connect, Wrong Client Library");

                        }
                        else
                        {
                            _log.Warning("RemoteConnectionManager.GetConnection", "Domain name is invalid, domainname=" + name);
                        }
                    }

                    // update last time
                    if (c != null) 
                        c.LastUsedTime = DateTime.Now;

                }

            }
            catch (Exception e)
            {
                _log.Exception("RemoteConnectionManager.GetConnection", e);
            }

            return c;
        }


        /// <summary>
        /// Pools a connection under the lower-cased id while logging in to domain with the caller's
        /// credentials. r is Exists when the id is already pooled (the existing connection is
        /// returned and stamped), otherwise the Login result, or Exception when something throws
        /// before r is set.
        /// </summary>
        public Connection CreateConnection(string id, string domain, string user, string password, Event.EventGroup[] eventGroups,
                                               IMessageCallback callback, IConnectionInfo info, out RemoteResult r)
        {
            Connection c = null;
            r = RemoteResult.Unknown;


            try
            {
                var name = id.ToLower();

                lock (GetLock(name))
                {
                    using (new Common.Threading.ReaderLock(_connectionsRwLock))
                    {
                        _connections.TryGetValue(name, out c);
                    }

                    // we are not in the map - we need to create the connection and
                    // add the connection to the map
                    if (c == null)
                    {
                        var tmpC = new Connection(_log, _source, _version, domain, _ct);
                        // The caller's callback gets messages when given; otherwise the manager
                        // does, whose OnMessage and OnEvent do nothing.
                        tmpC.Initialize(callback ?? this);
                        tmpC.SingleThreaded = true;
                        tmpC.CheckForUpdates = false;
                        tmpC.CompressThreshhold = int.MaxValue;
                        tmpC.SecurityMode = _mode;
                        // The manager is registered on every connection so that disconnects
                        // trigger a check; a caller's info listener is added alongside it.
                        tmpC.RegisterConnectionInfoListener(this);
                        if (info != null)
                            tmpC.RegisterConnectionInfoListener(info);

                        // Event listeners are added only for a non-empty array; null or empty
                        // leaves the connection with none.
                        if ((eventGroups != null) && (eventGroups.Length > 0))
                            tmpC.AddEventListeners(eventGroups);

                        // log in, and add the connection if it is valid
                        r = tmpC.Login(_host, _port, user, password, false, null, null, null, false);

                        if (r == RemoteResult.Ok)
                        {
                            c = tmpC;

                            using (new Common.Threading.WriterLock(_connectionsRwLock))
                            {
                                _connections.Add(name, tmpC);
                            }
                        }
                        else if (r == RemoteResult.AuthFailed)
                            _log.Error("RemoteConnectionManager.CreateConnection", "Failed to Connect, Wrong username or password!");
                        else if (r == RemoteResult.InvalidClientLib)
                            _log.Error("RemoteConnectionManager.CreateConnection", "Failed to Connect, Wrong Client Library");
                    }
                    else
                    {
                        r = RemoteResult.Exists;
                    }

                    // update last time
                    if (c != null) 
                        c.LastUsedTime = DateTime.Now;

                }
            }
            catch (Exception e)
            {
                _log.Exception("RemoteConnectionManager.CreateConnection", e);
                // Only replaces Unknown, so a result already returned by Login survives an
                // exception raised after it.
                r = r == RemoteResult.Unknown ? RemoteResult.Exception : r;
            }

            return c;


        }


        /// <summary>
        /// Only Disconnected matters; the queued pass checks every pooled connection, not just c,
        /// and runs off the thread that raised the event.
        /// </summary>
        public void OnConnectionInfoEvent(Connection c, ConnectionInfoEvent e)
        {
            if (e == ConnectionInfoEvent.Disconnected)
            {
                _log.Info("RemoteConnectionManager.OnConnectionInfoEvent", "A connection has closed - running check");
                ThreadPool.QueueUserWorkItem(CheckConnectionTimeouts, c);
            }
        }

        /// <summary>
        /// Empty: messages for connections that use the manager as callback are dropped.
        /// </summary>
        public void OnMessage(Session.IDeviceSession deviceSession, IMessage message)
        {

        }

        /// <summary>
        /// Empty: Alerts and System events on connections from GetConnection are dropped here.
        /// </summary>
        public void OnEvent(Event.IEvent e)
        {

        }

        
        #endregion
    }
}
