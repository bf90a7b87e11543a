/*
 * Tracks the servers and services of one cluster by listening for multicast XML heartbeats. It
 * keeps lookup tables of servers by instance name, by domain name and by domain hash, and can log
 * in to servers and fetch their domain ACLs. Start launches the worker threads. The listener
 * queues raw packets and signals a semaphore; the processing thread parses each packet, filters it
 * by cluster name and sender, and sends it to heartbeat, message or command handling. The update
 * thread drops entries whose heartbeats stop, and the ACL thread fetches ACLs for domains that
 * UpdateDomainsInfo queues. Create must run before Instance returns anything, and Start must run
 * before any packet is handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;
using System.IO;
using Welronix.Common;
using Welronix.Util;
using Welronix.Log;
using Welronix.Remote;
using Welronix.Remote.Acl;
using Welronix.Remote.Multicast;
using Welronix.Remote.Session;
using Welronix.Remote.Update;
using Welronix.Checksum;
using Welronix;
using Welronix.Collection;
using Welronix.Remote.Cluster;
using Welronix.Common.Threading;

namespace Welronix.Remote.Cluster
{
    /// <summary>
    /// Implements IConnectionInfo because Connect registers this object on every Connection it
    /// creates, so disconnect, ping and invalid-session events come back through
    /// OnConnectionInfoEvent.
    /// </summary>
    public class ClusterClient : IConnectionInfo
    {
        /// <summary>
        /// High Availibiltiy, heartbeat implementation
        /// </summary>

        // Internal members
        private static ClusterClient _instance = null;
        /// <summary>
        /// Logger shared by all worker threads and by the Connections this client creates.
        /// </summary>
        private readonly Logger _log = null;
        private readonly Settings _settings = null;
        /// <summary>
        /// Separate settings source; ConnectToServer reads the login UserName and UserKey from it,
        /// while _settings supplies the cluster and heartbeat values.
        /// </summary>
        private readonly Settings _srvsettings = null;
        /// <summary>
        /// Flag set tested through HasOption; it decides whether servers are connected
        /// automatically, whether self packets and commands are handled, and whether domain ACLs
        /// are loaded.
        /// </summary>
        private readonly ClusterClientOption _options;
        private readonly IClusterClientCallback _cb = null;
        private readonly IMessageCallbackEx _mcb = null;
        /// <summary>
        /// Instance name of this client; ProcessMessages compares it, ignoring case, with the
        /// sender name in each packet to detect its own heartbeats.
        /// </summary>
        private readonly string _source = null;
        private readonly string _version = null;
        private readonly ClientType _ct;
        private readonly Int64 _instanceId;
        private Thread _updateThread = null;
        private Thread _listenerThread = null;
        private Thread _processingThread = null;
        /// <summary>
        /// Raw datagrams passed from the listener thread to the processing thread; guarded by
        /// locking the queue itself, with one _processingBlock release per enqueued packet.
        /// </summary>
        private Queue<byte[]> _messageQueue = new Queue<byte[]>();
        /// <summary>
        /// Counts queued packets so ProcessMessages blocks until one is available; Start creates it
        /// before the listener starts, so Listen never releases a null semaphore.
        /// </summary>
        private Semaphore _processingBlock = null;
        /// <summary>
        /// Created only when the LoadDomainAcl option is set; UpdateDomainsInfo checks it for null
        /// before queueing ACL requests, so without that option no ACL fetch is ever queued.
        /// </summary>
        private Semaphore _domainAclUpdateBlock;
        private Thread _domainAclUpdateThread = null;

        /// <summary>
        /// Assigned on the listener thread once the multicast socket is open; both Listen's finally
        /// block and Release close it.
        /// </summary>
        private MulticastReceiver _multicast = null;

        // server information
        private Dictionary<string, ClusterServerInfo> _serverInfoByInstance = new Dictionary<string, ClusterServerInfo>();
        /// <summary>
        /// Lowercased domain name to owning server; a domain has one owner at a time, and
        /// UpdateDomainsInfo keeps the first server that claimed it.
        /// </summary>
        private Dictionary<string, ClusterServerInfo> _serverInfoByDomain = new Dictionary<string, ClusterServerInfo>();
        /// <summary>
        /// Same ownership as _serverInfoByDomain, keyed by Sha256.GetUInt64HashCode of the
        /// lowercased name; every add and remove updates both tables together.
        /// </summary>
        private Dictionary<UInt64, ClusterServerInfo> _serverInfoByDomainHash = new Dictionary<UInt64, ClusterServerInfo>();
        /// <summary>
        /// Guards _serverInfoByInstance, _serverInfoByDomain and _serverInfoByDomainHash;
        /// UpdateDomainsInfo takes no lock of its own and relies on its callers holding this as
        /// writer.
        /// </summary>
        private ReaderWriterLock _serverInfoLock = new ReaderWriterLock();

        // service information
        private Dictionary<string, ClusterServiceInfo> _serviceInfoByInstanceKey = new Dictionary<string, ClusterServiceInfo>();
        /// <summary>
        /// Guards _serviceInfoByInstanceKey only, so server and service lookups never block each
        /// other.
        /// </summary>
        private ReaderWriterLock _serviceInfoLock = new ReaderWriterLock();

        // domain ACL cache
        private Dictionary<UInt64, Pair<AclHandler, DateTime>> _domainAcl = new Dictionary<UInt64, Pair<AclHandler, DateTime>>();
        /// <summary>
        /// Domains waiting for an ACL fetch; guarded by locking the queue itself and paired with
        /// one _domainAclUpdateBlock release per entry.
        /// </summary>
        private Queue<DomainInfo> _domainAclUpdateQueue = new Queue<DomainInfo>();
        private int _defaultDomainAclTimeoutSec = 1800; // 30 minutes

        // command queue for received commands
        private Dictionary<string, Pair<ClusterCommand, DateTime>> _commands = new Dictionary<string, Pair<ClusterCommand, DateTime>>();

        // servers being connected to
        private Dictionary<Int64, Pair<ClusterServerInfo, Thread>> _connectionThreads = new Dictionary<Int64, Pair<ClusterServerInfo, Thread>>();

        // properties
        private int _heartbeatRate = 5000;
        /// <summary>
        /// Default multicast group and port, both replaced in the constructor when the settings
        /// supply values.
        /// </summary>
        private string _heartbeatGroupAddress = "234.3.2.1";
        private int _heartbeatPort = 12000;
        private readonly string _clusterName = null;
        /// <summary>
        /// Milliseconds; Update compares it with TotalMilliseconds, so the default drops a server
        /// or service after 90 seconds without a heartbeat.
        /// </summary>
        private int _dropServerTimeout = 90000;
        private int _keepHistory = 86400; //24 hours
        private readonly bool _diagnostics = false;
        private readonly bool _allowWelronixDomain = false;
        /// <summary>
        /// Each receive allocates a buffer of this many bytes, which Listen then trims to the
        /// length actually received.
        /// </summary>
        private const int HeartbeatBufferSize = 16384;
        /// <summary>
        /// Milliseconds passed to the ReaderLock used by Update and Diagnostics.
        /// </summary>
        private const int LockTimeout = 60000;

        /// <summary>
        /// Private so that Create is the only way to build an instance and the static Instance is
        /// always set alongside it.
        /// </summary>
        private ClusterClient(Logger log, Settings settings, Settings srvsettings, IClusterClientCallback cb, IMessageCallbackEx mcb, ClusterClientOption options, string source, string version, ClientType ct, Int64 instanceId)
        {
            _cb = cb;
            _mcb = mcb;
            _options = options;
            _log = log;
            _settings = settings;
            _srvsettings = srvsettings;
            _source = source;
            _version = version;
            _ct = ct;
            _instanceId = instanceId;

            // With no ClusterName setting, a random numeric suffix is used, so an unconfigured
            // client's name will rarely match other clusters; the lowercasing matters because
            // ProcessMessages compares it with the packet's cluster name using plain Equals.
            _clusterName = _settings.GetString("ClusterName", "cluster" + Welronix.Util.Random.GetNextInt(1, 99999), true).ToLower();
            // Each value is read once at construction; the field initializers above act as
            // defaults when a setting is absent.
            _dropServerTimeout = _settings.GetInt("DropServerTimeout", _dropServerTimeout, true);
            _heartbeatRate = _settings.GetInt("Heartbeat", _heartbeatRate, true);
            _heartbeatPort = _settings.GetInt("HeartbeatPort", _heartbeatPort, true);
            _heartbeatGroupAddress = _settings.GetString("HeartbeatGroupAddress", _heartbeatGroupAddress, true);
            _allowWelronixDomain = _settings.GetBool("AllowWelronixDomain", _allowWelronixDomain, true);
            _diagnostics = _settings.GetBool("Diagnostics", _diagnostics, true);
        }

        /// <summary>
        /// Stops the worker threads and closes the socket; the listener and ACL thread fields are
        /// cleared, the update and processing fields are not, and connection threads started by
        /// ConnectToServer are left running.
        /// </summary>
        public void Release()
        {
            foreach (Thread t in new[] { _updateThread, _processingThread })
            {
                if (t != null)
                {
                    // Thread.Abort raises ThreadAbortException inside the worker, and each worker
                    // loop catches it and sets running to false.
                    t.Abort();
                }
            }
            if (_listenerThread != null)
            {
                _listenerThread.Abort();
                _listenerThread = null;
            }
            if (_domainAclUpdateThread != null)
            {
                _domainAclUpdateThread.Abort();
                _domainAclUpdateThread = null;
            }
            if (_domainAclUpdateBlock != null)
            {
                // Releases the ACL semaphore once after aborting its thread.
                _domainAclUpdateBlock.Release();
            }
            if (_multicast != null)
            {
                // Listen's finally block also closes the receiver when that thread ends.
                _multicast.Close();
            }
        }

        /// <summary>
        /// Each call replaces the static instance; an earlier instance is not released here, so its
        /// threads keep running unless Release is called on it.
        /// </summary>
        public static ClusterClient Create(Logger log, Settings settings, Settings srvsettings, IClusterClientCallback cb, IMessageCallbackEx mcb, ClusterClientOption options, string source, string version, ClientType ct, Int64 instanceId)
        {
            _instance = new ClusterClient(log, settings, srvsettings, cb, mcb, options, source, version, ct, instanceId);
            return _instance;
        }

        /// <summary>
        /// Null until Create has run.
        /// </summary>
        public static ClusterClient Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// The order matters: both semaphores are created before the listener starts, so no
        /// heartbeat can reach ProcessMessages or UpdateDomainsInfo while a semaphore is still
        /// null.
        /// </summary>
        public void Start()
        {
            try
            {
                _log.Info("ClusterClient.Start", "Starting ClusterClient, cluster=" + _clusterName + " port=" + _heartbeatPort + " options=" + _options);

                _processingBlock = new Semaphore(0, int.MaxValue);
                _processingThread = new Thread(ProcessMessages);
                _processingThread.Start();

                if (_options.HasFlag(ClusterClientOption.LoadDomainAcl))
                {
                    _domainAclUpdateBlock = new Semaphore(0, int.MaxValue);
                    _domainAclUpdateThread = new Thread(UpdateDomainAcl);
                    _domainAclUpdateThread.Start();
                }

                _listenerThread = new Thread(Listen);
                _listenerThread.Start();

                _updateThread = new Thread(Update);
                _updateThread.Start();

            }
            catch (Exception e)
            {
                // A failure is only logged; any thread started before the exception keeps running.
                _log.Exception("ClusterClient.Start", e.ToString());
            }
        }

        /// <summary>
        /// Runs on the update thread until aborted, checking every entry once per cycle and also
        /// writing diagnostics when enabled.
        /// </summary>
        private void Update()
        {
            DateTime lastDiagnostics = DateTime.Now;
            bool running = true;
            while (running)
            {
                try
                {
                    // Captured before sleeping, so an entry counts as stale only if it received no
                    // heartbeat during the whole sleep; with the default 5000 ms rate, the sleep
                    // is 10 s.
                    DateTime heartbeatThreshold = DateTime.Now;
                    Thread.Sleep(_heartbeatRate * 2);

                    // Drops are collected first and applied after the read locks are released,
                    // because DropServer and DropService take writer locks on the same locks being
                    // iterated under.
                    List<ClusterBaseInfo> drops = new List<ClusterBaseInfo>();

                    using (ReaderLock m = new ReaderLock(_serverInfoLock, ClusterClient.LockTimeout, true))
                    {
                        // Go through the server list to find timedout servers
                        foreach (ClusterServerInfo info in _serverInfoByInstance.Values)
                        {
                            if (info.LastUpdate < heartbeatThreshold)
                            {
                                TimeSpan ago = DateTime.Now.Subtract(info.LastUpdate);
                                _log.Warning("ClusterClient.Update", "Server has not supplied message for " + ago.TotalSeconds + " seconds, server=" + info);

                                // Example with the default 90000 ms: an entry last updated 95 s
                                // ago gives 95000 > 90000 and is dropped, while one last seen 30 s
                                // ago only gets the warning.
                                if (ago.TotalMilliseconds > _dropServerTimeout)
                                {
                                    _log.Error("ClusterClient.Update", "Server has timeout - dropping, seconds=" + ago.TotalSeconds + " server=" + info);
                                    drops.Add(info);
                                }
                            }
                        }
                    }

                    using (ReaderLock m = new ReaderLock(_serviceInfoLock, ClusterClient.LockTimeout, true))
                    {
                        // Go through the service list to find timedout services
                        foreach (ClusterServiceInfo info in _serviceInfoByInstanceKey.Values)
                        {
                            if (info.LastUpdate < heartbeatThreshold)
                            {
                                TimeSpan ago = DateTime.Now.Subtract(info.LastUpdate);
                                _log.Warning("ClusterClient.Update", "Service has not supplied message for " + ago.TotalSeconds + " seconds, service=" + info);

                                // Services use the same timeout as servers.
                                if (ago.TotalMilliseconds > _dropServerTimeout)
                                {
                                    _log.Error("ClusterClient.Update", "Service has timeout - dropping, seconds=" + ago.TotalSeconds + " service=" + info);
                                    drops.Add(info);
                                }
                            }
                        }
                    }

                    foreach (ClusterBaseInfo b in drops)
                    {
                        // The list holds both kinds of entries, so the runtime type picks the
                        // matching drop routine.
                        if (b is ClusterServerInfo)
                        {
                            // After the lock has been released for reading - drop the server
                            DropServer(b as ClusterServerInfo);
                        }
                        else
                        {
                            DropService(b as ClusterServiceInfo);
                        }
                    }

                    if (DateTime.Now.Subtract(lastDiagnostics).Seconds > 15)
                    {
                        if (_diagnostics)
                        {
                            Diagnostics(_log);
                        }
                        // The timestamp is reset whether or not diagnostics are enabled.
                        lastDiagnostics = DateTime.Now;
                    }
                }
                catch (ThreadAbortException)
                {
                    _log.Info("ClusterClient.Update", "Update was aborted");
                    // Only an abort ends the loop; any other exception is logged and the next
                    // cycle runs.
                    running = false;
                }
                catch (Exception e)
                {
                    _log.Exception("ClusterClient.Update", e.ToString());
                }
            }
        }

        /// <summary>
        /// Logs each known server and service; the two read locks are taken one after the other,
        /// never together, and any exception is logged rather than thrown to Update.
        /// </summary>
        private void Diagnostics(Logger log)
        {
            try
            {
                log.Info("ClusterClient.Diagnostics", "-------------------------- Cluster Diagnostics --------------------------------------------------");
                using (ReaderLock m = new ReaderLock(_serverInfoLock, ClusterClient.LockTimeout, true))
                {
                    foreach (ClusterServerInfo info in _serverInfoByInstance.Values)
                    {
                        log.Info("ClusterClient.Diagnostics", "Server: " + info);
                    }
                }
                using (ReaderLock m = new ReaderLock(_serviceInfoLock, ClusterClient.LockTimeout, true))
                {
                    foreach (ClusterServiceInfo info in _serviceInfoByInstanceKey.Values)
                    {
                        log.Info("ClusterClient.Diagnostics", "Service: " + info);
                    }
                }

                log.Info("ClusterClient.Diagnostics", "-------------------------------------------------------------------------------------------------");
            }
            catch (Exception e)
            {
                log.Exception("ClusterClient.Diagnostics", e);
            }
        }

        /// <summary>
        /// Runs on the listener thread: opens the multicast receiver and then loops, moving each
        /// datagram into the processing queue.
        /// </summary>
        private void Listen()
        {
            bool running = true;

            try
            {
                // IPAddress.Parse throws on a malformed group address; the outer catch logs it and
                // the thread ends without retrying.
                _multicast = MulticastReceiver.Create(_log, IPAddress.Parse(_heartbeatGroupAddress), _heartbeatPort);
                while (running)
                {
                    try
                    {
                        byte[] buf = new byte[ClusterClient.HeartbeatBufferSize];
                        // The buffer is shrunk to the byte count returned by Receive, so the UTF-8
                        // decoder in ProcessMessages sees only received bytes.
                        Array.Resize(ref buf, _multicast.Receive(buf));

                        // Add packet to processing queue
                        lock (_messageQueue)
                        {
                            _messageQueue.Enqueue(buf);
                        }
                        // One release per enqueued packet keeps the semaphore count equal to the
                        // queue length, so each WaitOne in ProcessMessages is matched by one
                        // Dequeue.
                        _processingBlock.Release();
                    }
                    catch (ThreadAbortException)
                    {
                        running = false;
                    }
                    catch (Exception e)
                    {
                        _log.Exception("ClusterClient.Listen", e.ToString());
                        // Pauses one second after a receive error so that a lasting error does not
                        // spin the loop.
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Exception("ClusterClient.Listen", e.ToString());
            }
            finally
            {
                if (_multicast != null)
                {
                    _multicast.Close();
                }
            }
        }

        /// <summary>
        /// Runs on the processing thread, handling one packet per semaphore signal in arrival
        /// order; every handler it calls runs on this same thread.
        /// </summary>
        private void ProcessMessages()
        {
            bool running = true;

            while (running)
            {
                try
                {
                    _processingBlock.WaitOne();

                    byte[] buf;
                    lock (_messageQueue)
                    {
                        buf = _messageQueue.Dequeue();
                    }
                    // Check for cluster heartbeat
                    string xml = Encoding.UTF8.GetString(buf);

                    // Only payloads that begin with this prefix are parsed; any other datagram is
                    // skipped without a log entry.
                    if (xml.StartsWith("<welronix"))
                    {
                        XmlDocument doc = new XmlDocument();
                        // Malformed XML throws here; the generic catch below logs it, and the loop
                        // goes on with the next packet.
                        doc.LoadXml(xml);

                        // Get the cluster name, message type and client type
                        ClusterMessageType mt;
                        ClientType ct;
                        string iname;
                        // Returns null when the root carries no cluster name; such packets are
                        // ignored, and the out values supply the message type, sender client type
                        // and instance name.
                        string cluster = ClusterHelper.GetClusterName(doc.DocumentElement, out mt, out ct, out iname);

                        if (cluster != null)
                        {
                            // Check cluster name - ignore all messages from other clusters
                            if (_clusterName.Equals("any") || _clusterName.Equals(cluster))
                            {
                                // Check for message from self
                                bool fromSelf = iname.Equals(StringUtil.NotNull(_source), StringComparison.CurrentCultureIgnoreCase);

                                // Check for ignore from self
                                if (!this.HasOption(ClusterClientOption.IgnoreSelf) || !fromSelf)
                                {
                                    /*
                                     * Heartbeats are available to all clients
                                     * */
                                    if (mt == ClusterMessageType.Heartbeat)
                                    {
                                        // Message types are checked in this order; a command from
                                        // self, a command without the ProcessCommands option, or
                                        // any other type is dropped with no log entry.
                                        ProcessHeartbeat(doc, ct, iname, fromSelf);
                                    }
                                    /*
                                     * Messages are available to all clients
                                     * */
                                    else if (mt == ClusterMessageType.Message)
                                    {
                                        ProcessMessage(doc, ct, iname, fromSelf);
                                    }
                                    /*
                                     * Commands should first be available ONLY to servers
                                     * */
                                    else if (!fromSelf && mt == ClusterMessageType.Command && HasOption(ClusterClientOption.ProcessCommands))
                                    {
                                        ProcessCommand(doc, ct, iname, fromSelf);
                                    }
                                }
                                else
                                {
                                    _log.Debug("ClusterClient.ProcessMessages", "Message from self - Ignoring, instancename=" + iname);
                                }
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    running = false;
                }
                catch (Exception e)
                {
                    _log.Exception("ClusterClient.ProcessMessages", e.ToString());
                }
            }
        }

        /// <summary>
        /// Validates the message and hands it to the callback synchronously, so a slow
        /// OnClusterMessage delays every later packet in the queue.
        /// </summary>
        private void ProcessMessage(XmlDocument doc, ClientType ct, string iname, bool fromSelf)
        {
            ClusterMessage msg = new ClusterMessage(doc.DocumentElement);

            if (msg.Valid())
            {
                if (_cb != null)
                {
                    _cb.OnClusterMessage(msg);
                }
            }
            else
            {
                _log.Error("ClusterClient.ProcessMessage", "Got invalid message, from=" + iname + " msg=" + msg);
            }
        }

        /// <summary>
        /// Delivers each command id at most once: the first command with a given MessageId is
        /// cached with its arrival time and passed on, and a repeat is logged and discarded.
        /// </summary>
        private void ProcessCommand(XmlDocument doc, ClientType ct, string iname, bool fromSelf)
        {
            // Get the cluster command
            ClusterCommand cmd = new ClusterCommand(doc.DocumentElement);

            if (cmd.Valid())
            {
                bool ok = true;
                lock (_commands)
                {
                    Pair<ClusterCommand, DateTime> pair = null;
                    // Ensure we havent received the command already
                    if (_commands.TryGetValue(cmd.MessageId, out pair))
                    {
                        // A duplicate is only logged; the cached entry keeps its original command
                        // and time.
                        ok = false;
                        _log.Error("ClusterClient.ProcessCommand", "Command id has already been processed, cmd=" + cmd.ToString());
                    }
                    else
                    {
                        // Cache command
                        _commands[cmd.MessageId] = new Pair<ClusterCommand, DateTime>(cmd, DateTime.Now);
                    }
                }

                if (ok)
                {
                    // Send command to all clients
                    if (_cb != null)
                    {
                        // Called after the lock on _commands is released, so a slow callback does
                        // not block other threads that lock the command cache.
                        _cb.OnClusterCommand(cmd);
                    }
                }
            }
            else
            {
                _log.Error("ClusterClient.ProcessCommand", "Got invalid command, cmd=" + cmd.ToString());
            }
        }

        /// <summary>
        /// Server heartbeats update or create ClusterServerInfo entries, and Gateway, Messaging and
        /// WebAPI heartbeats update or create ClusterServiceInfo entries; heartbeats from other
        /// client types are ignored.
        /// </summary>
        private void ProcessHeartbeat(XmlDocument doc, ClientType ct, string iname, bool fromSelf)
        {
            if (ct == ClientType.Server)
            {
                // Take the received heartbeat and turn it into a clusterinfo object
                ClusterServerInfo ci = new ClusterServerInfo(doc.DocumentElement);

                // Check that we have a valid clusterinfo record
                if (ci.Valid())
                {
                    if (_cb != null)
                    {
                        // Runs on a thread pool thread and passes the freshly parsed ci, not the
                        // stored entry, so the callback sees exactly what was broadcast.
                        ThreadPool.QueueUserWorkItem(delegate (object state)
                        {
                            _cb.OnClusterServerEvent(ClusterCallbackServerEvent.ServerHeartbeat, ci, null);
                        });
                    }

                    ClusterServerInfo info = this.GetByInstanceName(ci.Name);

                    if (info != null)
                    {
                        // Make sure that when using autoconnect the server is already connected
                        if (this.HasOption(ClusterClientOption.AutoConnect) && info.Status != ClusterServerInfoStatus.Connected)
                        {
                            _log.Error("ClusterClient.ProcessHeartbeat", "Got clusterinfo by not connected yet, ci=" + info + " Status=" + ci.Status);
                        }
                        // Make sure that the server id has not changed
                        else if (info.Id != ci.Id)
                        {
                            _log.Error("ClusterClient.ProcessHeartbeat", "Got clusterinfo by name but id was different, Name=" + info.Name + " Id=" + info.Id + " ReceivedId=" + ci.Id);
                        }
                        // Make sure that the server does not change cluster
                        else if (!info.Cluster.Equals(ci.Cluster))
                        {
                            _log.Error("ClusterClient.ProcessHeartbeat", "Got clusterinfo from existing id but cluster was different, Id=" + info.Id + " Cluster=" + info.Cluster + " ReceivedCluster=" + ci.Cluster);
                        }
                        else
                        {
                            // Worked out before UpdateFromBroadcast, so the comparison uses the
                            // stored checksum and not the one just merged in.
                            bool domainsChanged = !(info.DomainsChecksum == ci.DomainsChecksum);

                            info.UpdateFromBroadcast(ci, false);

                            // Check if server domains has been updated
                            if (domainsChanged)
                            {
                                // The domain tables are rebuilt only when the domain checksum
                                // differs; UpdateDomainsInfo requires the caller to hold this
                                // writer lock.
                                using (WriterLock m = new WriterLock(this._serverInfoLock))
                                {
                                    UpdateDomainsInfo(info, ci);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Under AutoConnect an unknown server is added only after a successful
                        // login in Connect, so until then each of its heartbeats comes back here.
                        if (this.HasOption(ClusterClientOption.AutoConnect))
                        {
                            // This is a new server - attempt to connect
                            ConnectToServer(ci);
                        }
                        else
                        {
                            // Add new server info to the dictionary
                            AddServerInfo(ci);
                        }
                    }
                }
                else
                {
                    _log.Error("ClusterClient.ProcessHeartbeat", "Got invalid clusterinfo, Id=" + ci.Id + " Name=" + StringUtil.NotNull(ci.Name));
                }
            }
            else if (ct == ClientType.Gateway || ct == ClientType.Messaging || ct == ClientType.WebAPI)
            {
                bool isnew = false;
                ClusterServiceInfo ci = new ClusterServiceInfo(doc.DocumentElement);
                // The lookup runs under the read lock, and the writer lock is taken from it only
                // when the key is missing.
                using (ReaderLock m = new ReaderLock(this._serviceInfoLock))
                {
                    // Check that we do not already know the service
                    ClusterServiceInfo info;
                    string key = GetServiceKey(ci);
                    if (_serviceInfoByInstanceKey.TryGetValue(key, out info))
                    {
                        // The stored entry is refreshed in place and then used for the callback,
                        // so listeners always receive the same object for a given service.
                        info.Update(ci);
                        ci = info;
                    }
                    else
                    {
                        using (WriterLock m2 = new WriterLock(m))
                        {
                            _serviceInfoByInstanceKey[key] = ci;
                        }
                        isnew = true;
                    }
                }

                // Unlike server events, service events are raised synchronously on the processing
                // thread.
                if (_cb != null)
                {
                    if (isnew)
                    {
                        _cb.OnClusterServiceEvent(ClusterCallbackServiceEvent.NewService, ci);
                    }
                    else
                    {
                        _cb.OnClusterServiceEvent(ClusterCallbackServiceEvent.ServiceHeartbeat, ci);
                    }
                }
            }
        }

        /// <summary>
        /// Example: Id 42 with ClientType Gateway gives "42#Gateway", so one id registered under
        /// two client types is kept as two services.
        /// </summary>
        private string GetServiceKey(ClusterBaseInfo ci)
        {
            return string.Format("{0}#{1}", ci.Id, ci.ClientType);
        }

        /// <summary>
        /// True when any bit of option is also set in _options; for example, with options
        /// AutoConnect|IgnoreSelf, HasOption(AutoConnect) is true, and a combined argument matches
        /// if any one of its flags is set.
        /// </summary>
        public bool HasOption(ClusterClientOption option)
        {
            if ((_options & option) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a list over services available
        /// </summary>
        public List<ClusterServiceInfo> GetServices()
        {
            // Returns a copy of the list taken under the read lock; the ClusterServiceInfo objects
            // in it are the live entries.
            List<ClusterServiceInfo> list = new List<ClusterServiceInfo>();
            using (ReaderLock m = new ReaderLock(_serviceInfoLock))
            {
                list.AddRange(_serviceInfoByInstanceKey.Values);
            }
            return list;
        }

        /// <summary>
        /// Gets cluster server info by instance name
        /// </summary>
        public ClusterServerInfo GetByInstanceName(string name)
        {
            // The name is passed through StringUtil.NotNull and lowercased to match the keys that
            // AddServerInfo stores.
            ClusterServerInfo ret = null;
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                _serverInfoByInstance.TryGetValue(StringUtil.NotNull(name).ToLower(), out ret);
            }
            return ret;
        }

        /// <summary>
        /// Gets a cluster server info by domain hash
        /// </summary>
        public ClusterServerInfo GetByDomainHash(UInt64 domainHash)
        {
            ClusterServerInfo ret = null;
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                // The hash must come from Sha256.GetUInt64HashCode of the lowercased domain name,
                // as UpdateDomainsInfo computes it.
                _serverInfoByDomainHash.TryGetValue(domainHash, out ret);
            }
            return ret;
        }

        public ClusterServerInfo GetByDomain(string domain)
        {
            ClusterServerInfo ret = null;
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                // Lowercased to match the keys UpdateDomainsInfo stores.
                _serverInfoByDomain.TryGetValue(StringUtil.NotNull(domain).ToLower(), out ret);
            }
            return ret;
        }

        /// <summary>
        /// Scans every server in the instance table and returns the first whose Connection matches,
        /// or null when none does.
        /// </summary>
        public ClusterServerInfo GetByConnection(Connection c)
        {
            ClusterServerInfo ret = null;
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                foreach (ClusterServerInfo csi in _serverInfoByInstance.Values)
                {
                    if (csi.Connection == c)
                    {
                        ret = csi;
                        break;
                    }
                }
            }
            return ret;
        }

        public List<ClusterServerInfo> GetAll()
        {
            List<ClusterServerInfo> ret;
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                ret = _serverInfoByInstance.Values.ToList();
            }
            return ret;
        }

        /// <summary>
        /// Tries one randomly chosen server first to spread load; if it is not Connected, returns
        /// the first Connected server in enumeration order, or null when none is connected or no
        /// server is known.
        /// </summary>
        public Connection GetAnyConnection()
        {
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                if (_serverInfoByInstance.Count > 0)
                {
                    // Get a random connection to start with
                    ClusterServerInfo info = _serverInfoByInstance.Values.ElementAt<ClusterServerInfo>(Welronix.Util.Random.GetNextInt(0, _serverInfoByInstance.Count));

                    // Check for connected state
                    if (info.Status == ClusterServerInfoStatus.Connected)
                    {
                        return info.Connection;
                    }

                    // Pick another connection
                    foreach (ClusterServerInfo csi in _serverInfoByInstance.Values)
                    {
                        if (csi.Status == ClusterServerInfoStatus.Connected)
                        {
                            return csi.Connection;
                        }
                    }
                    // If we reach here no connection has been found
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the number of connections
        /// </summary>
        public int NumConnections
        {
            get
            {
                using (ReaderLock m = new ReaderLock(_serverInfoLock))
                {
                    return _serverInfoByInstance.Values.Count();
                }
            }
        }

        /// <summary>
        /// Gets all connections
        /// </summary>
        public List<Connection> GetAllConnections()
        {
            List<Connection> ret = new List<Connection>();
            // Skips servers with a null Connection or a status other than Connected.
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                foreach (ClusterServerInfo csi in _serverInfoByInstance.Values)
                {
                    if (csi.Connection != null && csi.Status == ClusterServerInfoStatus.Connected)
                    {
                        ret.Add(csi.Connection);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the lowercased domain names whose owning server uses connection c.
        /// </summary>
        public List<string> GetDomains(Connection c)
        {
            List<string> ret = new List<string>();
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                foreach (KeyValuePair<string, ClusterServerInfo> kvp in _serverInfoByDomain)
                {
                    if (kvp.Value.Connection == c)
                    {
                        ret.Add(kvp.Key);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the DomainInfo of every domain in the domain table, read from the owning
        /// server's own domain list.
        /// </summary>
        public List<DomainInfo> GetDomains()
        {
            List<DomainInfo> ret = new List<DomainInfo>();
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                foreach (KeyValuePair<string, ClusterServerInfo> kvp in _serverInfoByDomain)
                {
                    // Only the entry's own domain: the server's other domains have entries of their own.
                    ret.AddRange(kvp.Value.ListDomainInfo().Where(di => di.Name.ToLower() == kvp.Key));
                }
            }
            return ret;
        }

        public List<ClusterServerInfo> GetServers()
        {
            using (ReaderLock m = new ReaderLock(_serverInfoLock))
            {
                return _serverInfoByInstance.Values.ToList();
            }
        }

        /// <summary>
        /// Sets the status on the owning server under the writer lock; an unknown domain is
        /// ignored, and the domain keeps its original casing when passed to SetDomainStatus.
        /// </summary>
        public void SetDomainStatus(string domain, DomainStatus status)
        {
            using (WriterLock m = new WriterLock(_serverInfoLock))
            {
                ClusterServerInfo info;
                if (_serverInfoByDomain.TryGetValue(StringUtil.NotNull(domain).ToLower(), out info))
                {
                    info.SetDomainStatus(domain, status);
                }
            }
        }

        /// <summary>
        /// Registers a server and its domains under one writer lock, then raises NewServer on the
        /// thread pool once the lock is released.
        /// </summary>
        private void AddServerInfo(ClusterServerInfo ci)
        {
            // This is a new server - add it
            using (WriterLock m = new WriterLock(_serverInfoLock))
            {
                // Dictionary.Add throws ArgumentException if the lowercased name is already
                // present, and in that case no domains are registered.
                _serverInfoByInstance.Add(ci.Name.ToLower(), ci);
                UpdateDomainsInfo(ci, null);
            }

            if (_cb != null)
            {
                ThreadPool.QueueUserWorkItem(delegate (object state)
                {
                    _cb.OnClusterServerEvent(ClusterCallbackServerEvent.NewServer, ci, null);
                });
            }
        }

        /// <summary>
        /// Starts at most one login thread per server id; a second request for the same id only
        /// logs a warning, unless the attempt in progress has run longer than three minutes.
        /// </summary>
        private void ConnectToServer(ClusterServerInfo ci)
        {
            Pair<ClusterServerInfo, Thread> pair;

            // Check that there is no connection in progress
            lock (_connectionThreads)
            {
                _connectionThreads.TryGetValue(ci.Id, out pair);
            }

            if (pair == null)
            {
                // Grab username / password from server settings
                string username = _srvsettings.GetString("UserName");
                string userkey = _srvsettings.GetString("UserKey");

                // Builds the connection parameters from the heartbeat's host and port, with an
                // empty domain, SecurityMode.None and the credentials read from server settings.
                ci.ConnectionInfo = new ConnectionInfo(ci.Name, ci.Host, ci.Port, "", SecurityMode.None, username, userkey);

                ci.Status = ClusterServerInfoStatus.Connecting;

                Thread conn = new Thread(Connect);
                // The thread name ends with the start time as a file time; ConnectToServer parses
                // it back to measure how long an attempt has been running.
                conn.Name = "Connection_" + ci.Host + ":" + ci.Port + "_" + DateTime.Now.ToFileTime();
                lock (_connectionThreads)
                {
                    _connectionThreads[ci.Id] = new Pair<ClusterServerInfo, Thread>(ci, conn);
                }
                // The ClusterServerInfo is passed as the thread argument and reaches Connect as
                // object o.
                conn.Start(ci);
            }
            else
            {
                // Last() takes the final underscore-separated part, so an underscore inside the
                // host name does not break the parse.
                DateTime started = DateTime.FromFileTime(Int64.Parse(pair.Second.Name.Split('_').Last()));
                // Example: an attempt started four minutes ago is older than now minus 3 minutes,
                // so it is removed and aborted; no new attempt starts in this call, but the next
                // heartbeat from that still-unknown server starts one.
                if (started < DateTime.Now.Subtract(TimeSpan.FromMinutes(3)))
                {
                    _log.Warning("ClusterClient.pConnectToServer", "Connection already in progress is overdue - terminating current connection, ci=" + ci);
                    try
                    {
                        lock (_connectionThreads)
                        {
                            _connectionThreads.Remove(ci.Id);
                        }
                        pair.Second.Abort();
                    }
                    catch (Exception e)
                    {
                        _log.Exception("ClusterClient.pConnectToServer", "While closing existing connection attempt, Exception=" + e.Message);
                    }
                }
                else
                {
                    _log.Warning("ClusterClient.pConnectToServer", "Not connecting - already in progress, ci=" + ci + " elasped=" + StringUtil.ToReadableTimeDiff(DateTime.Now.Subtract(started), false));
                }
            }
        }

        /// <summary>
        /// Runs on a dedicated connection thread: creates or reuses the server's Connection, logs
        /// in, and on success adds the server to the tables and reports Connected.
        /// </summary>
        private void Connect(object o)
        {
            ClusterServerInfo ci = o as ClusterServerInfo;
            try
            {
                // The Connection is created once per ClusterServerInfo and reused on later
                // attempts with the same object.
                if (ci.Connection == null)
                {
                    ci.Connection = new Connection(_log, _source, _version, ci.ConnectionInfo.Domain, _ct);
                    // Connection compression must be turned off when checking domain status
                    ci.Connection.CompressThreshhold = int.MaxValue; // max value = 2147483647
                    ci.Connection.Initialize(_mcb);
                    // Registers this client so disconnects and pings from this connection reach
                    // OnConnectionInfoEvent.
                    ci.Connection.RegisterConnectionInfoListener(this);
                }

                // Clear ExternalHosts in order to prevent Ping from going to wrong destination
                ci.Connection.ClearExternalHosts();

                if (_cb != null)
                {
                    // Locking the callback object serializes OnClusterEvent calls made from
                    // several connection threads at once.
                    lock (_cb)
                    {
                        _cb.OnClusterEvent(ClusterCallbackEvent.Connect, ci);
                    }
                }

                _log.Info("ClusterClient.pConnect", "Connecting to server, host=" + ci.ConnectionInfo.ServerAddress + " port=" + ci.ConnectionInfo.Serverport + " mode=" + ci.ConnectionInfo.Mode);
                ci.Connection.SecurityMode = ci.ConnectionInfo.Mode;
                RemoteResult rr = ci.Connection.Login(ci.ConnectionInfo.ServerAddress, ci.ConnectionInfo.Serverport, ci.ConnectionInfo.UserName, ci.ConnectionInfo.UserKey, true, null, null, null, false);
                if (rr == RemoteResult.Ok)
                {
                    // The status is set to Connected before AddServerInfo, so heartbeats that find
                    // the new entry pass the AutoConnect check in ProcessHeartbeat.
                    ci.Status = ClusterServerInfoStatus.Connected;
                    _log.Info("ClusterClient.pConnect", "Connected, session=" + ci.Connection.Session.ToString());

                    // Only a successful login adds the server, so under AutoConnect the tables
                    // hold only servers that completed a login.
                    AddServerInfo(ci);

                    if (_cb != null)
                    {
                        lock (_cb)
                        {
                            _cb.OnClusterEvent(ClusterCallbackEvent.Connected, ci);
                        }
                    }
                }
                else if (rr == RemoteResult.AuthFailed)
                {
                    _log.Error("ClusterClient.pConnect", "Failed to Connect, Wrong username or password!");
                    // Credential, locked-account and client-library failures become
                    // ConnectionFailed, and any other non-Ok result becomes ConnectionError; in
                    // all of these cases the server stays out of the tables.
                    ci.Status = ClusterServerInfoStatus.ConnectionFailed;
                }
                else if (rr == RemoteResult.UserAccountLocked)
                {
                    _log.Error("ClusterClient.pConnect", "Failed to Connect, User Account is locked!");
                    ci.Status = ClusterServerInfoStatus.ConnectionFailed;
                }
                else if (rr == RemoteResult.InvalidClientLib)
                {
                    _log.Error("ClusterClient.pConnect", "Failed to Connect, Wrong Client Library");
                    ci.Status = ClusterServerInfoStatus.ConnectionFailed;
                }
                else
                {
                    _log.Error("ClusterClient.pConnect", "Failed to Connect, result=" + rr.ToString());
                    ci.Status = ClusterServerInfoStatus.ConnectionError;
                }
            }
            catch (Exception e)
            {
                _log.Exception("ClusterClient.pConnect", e);
            }
            finally
            {
                // Always clears this server's entry so a later heartbeat can start a new attempt;
                // removing an id that ConnectToServer already removed after an abort does nothing.
                lock (_connectionThreads)
                {
                    _connectionThreads.Remove(ci.Id);
                }
            }
        }

        /// <summary>
        /// Removes the server from the instance table and removes every domain it owns, matched by
        /// id, from both domain tables, then closes its connection outside the lock.
        /// </summary>
        private void DropServer(ClusterServerInfo ci)
        {
            try
            {
                _log.Info("ClusterClient.pDropServer", "Dropping, server=" + ci);

                using (WriterLock writelock = new WriterLock(_serverInfoLock))
                {
                    _serverInfoByInstance.Remove(ci.Name.ToLower());

                    List<string> removeDomains = new List<string>();
                    foreach (KeyValuePair<string, ClusterServerInfo> kvp in _serverInfoByDomain)
                    {
                        if (kvp.Value.Id == ci.Id)
                        {
                            removeDomains.Add(kvp.Key);
                        }
                    }
                    foreach (string removeDomain in removeDomains)
                    {
                        _serverInfoByDomain.Remove(removeDomain);
                        // The hash key is recomputed from the lowercased domain key, matching how
                        // UpdateDomainsInfo inserted it.
                        _serverInfoByDomainHash.Remove(Sha256.GetUInt64HashCode(removeDomain));
                    }

                    if (_cb != null)
                    {
                        // Only queued while the writer lock is held; the callback runs later on a
                        // pool thread.
                        ThreadPool.QueueUserWorkItem(delegate (object state)
                        {
                            _cb.OnClusterServerEvent(ClusterCallbackServerEvent.DropServer, ci, null);
                        });
                    }

                }

                // Close connection if connected
                if (ci.Status == ClusterServerInfoStatus.Connected || ci.Status == ClusterServerInfoStatus.Connecting)
                {
                    ci.CloseConnection("Broadcast timeout");
                }
            }
            catch (Exception e)
            {
                _log.Exception("ClusterClient.pDropServer", e.ToString());
            }
        }

        /// <summary>
        /// Removes the service under its Id#ClientType key and raises DropService on the thread
        /// pool; any exception is logged.
        /// </summary>
        private void DropService(ClusterServiceInfo ci)
        {
            try
            {
                using (WriterLock writelock = new WriterLock(_serviceInfoLock))
                {
                    _serviceInfoByInstanceKey.Remove(GetServiceKey(ci));

                    if (_cb != null)
                    {
                        ThreadPool.QueueUserWorkItem(delegate (object state)
                        {
                            _cb.OnClusterServiceEvent(ClusterCallbackServiceEvent.DropService, ci);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                _log.Exception("ClusterClient.pDropService", e.ToString());
            }
        }

        #region IConnectionInfo members

        /// <summary>
        /// Disconnects are handed to the thread pool, so this method returns without waiting for
        /// DropServer; Ping and InvalidDeviceSession are forwarded synchronously with the server
        /// found for c, which is null when no entry uses that connection.
        /// </summary>
        public void OnConnectionInfoEvent(Connection c, ConnectionInfoEvent e)
        {
            if (e == ConnectionInfoEvent.Disconnected)
            {
                ThreadPool.QueueUserWorkItem(ConnectionDisconnected, c);
            }
            else if (e == ConnectionInfoEvent.Ping)
            {
                if (_cb != null)
                {
                    _cb.OnClusterEvent(ClusterCallbackEvent.Ping, this.GetByConnection(c));
                }
            }
            else if (e == ConnectionInfoEvent.InvalidDeviceSession)
            {
                if (_cb != null)
                {
                    _cb.OnClusterEvent(ClusterCallbackEvent.InvalidDeviceSession, this.GetByConnection(c));
                }
            }
        }

        /// <summary>
        /// Drops the server that owns the closed connection and then reports Disconnected; a
        /// connection that matches no entry is ignored.
        /// </summary>
        private void ConnectionDisconnected(object o)
        {
            ClusterServerInfo info = this.GetByConnection(o as Connection);
            if (info != null)
            {
                DropServer(info);

                if (_cb != null)
                {
                    _cb.OnClusterEvent(ClusterCallbackEvent.Disconnected, info);
                }
            }
        }

        /// <summary>
        /// Caller must hold the writer lock on _serverInfoLock. Copies the server's old domains,
        /// merges the new list in when newci is given, assigns each eligible current domain, and
        /// then unassigns the domains this server owned that are no longer listed.
        /// </summary>
        private void UpdateDomainsInfo(ClusterServerInfo ci, ClusterServerInfo newci)
        {
            Dictionary<string, DomainInfo> oldDomains = new Dictionary<string, DomainInfo>();
            // Copied before the merge so the old checksum and ACL flag of each domain can be
            // compared below.
            ci.CopyDomainsTo(oldDomains, false);

            if (newci != null)
            {
                ci.CopyDomainsFrom(newci, true);
            }

            Dictionary<string, DomainInfo> currentDomains = new Dictionary<string, DomainInfo>();
            ci.CopyDomainsTo(currentDomains, false);

            // Add new domains
            foreach (DomainInfo di in currentDomains.Values)
            {
                // With LoadedDomainsOnly, a domain whose status is not Ok is not assigned; if this
                // server already owned it, it stays assigned, because the drop pass below checks
                // only whether the domain is still listed.
                if (!this.HasOption(ClusterClientOption.LoadedDomainsOnly) || di.Status == DomainStatus.Ok)
                {
                    // The "welronix" domain is skipped unless AllowWelronixDomain is set.
                    if (_allowWelronixDomain || !di.Name.Equals("welronix", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ClusterServerInfo cs;
                        bool assign = true;
                        bool reqacl = false;
                        if (_serverInfoByDomain.TryGetValue(di.Name.ToLower(), out cs))
                        {
                            // Is the domain already assigned to this server?
                            if (cs.Id == ci.Id)
                            {
                                // Has the ACL in the domain info changed?
                                DomainInfo oldDomain;
                                oldDomains.TryGetValue(di.Name.ToLower(), out oldDomain);
                                // For a domain this server already owns, an ACL fetch is requested
                                // when no old entry exists, or when either version has an ACL and
                                // the checksums differ; if neither version has an ACL, a changed
                                // checksum alone requests nothing.
                                reqacl = (oldDomain == null || oldDomain.HasAcl || di.HasAcl) && (oldDomain == null || oldDomain.Checksum != di.Checksum);
                            }
                            // A domain owned by another server keeps its owner; the new claimant
                            // gets it only after DropServer or that owner's own update releases
                            // it. The exception is "welronix", which reaches this point only when
                            // allowed and is reassigned to the latest server.
                            if (cs.Id != ci.Id && !di.Name.Equals("welronix", StringComparison.CurrentCultureIgnoreCase))
                            {
                                _log.Error("ClusterClient.UpdateDomainsInfo", "Domain was already assigned to other server - waiting for other server to release domain, domain=" + di.Name + " Server=" + ci);
                                assign = false;
                            }
                        }
                        else
                        {
                            _log.Info("ClusterClient.UpdateDomainsInfo", "Assigning domain to server, domain=" + di + " Server=" + ci);
                            // Notify that there is a new domain
                            if (_cb != null)
                            {
                                ThreadPool.QueueUserWorkItem(delegate (object state)
                                {
                                    _cb.OnClusterServerEvent(ClusterCallbackServerEvent.NewDomain, ci, di.Name.ToLower());
                                });
                            }

                            // A newly assigned domain needs an ACL fetch only if its info reports
                            // an ACL.
                            reqacl = di.HasAcl;
                        }

                        if (assign)
                        {
                            // Both tables are written together so lookups by name and by hash
                            // agree.
                            _serverInfoByDomain[di.Name.ToLower()] = ci;
                            _serverInfoByDomainHash[Sha256.GetUInt64HashCode(di.Name.ToLower())] = ci;
                        }

                        // Queued only when the ACL thread exists; each enqueue is matched by one
                        // release for UpdateDomainAcl.
                        if (reqacl && _domainAclUpdateBlock != null)
                        {
                            lock (_domainAclUpdateQueue)
                            {
                                _domainAclUpdateQueue.Enqueue(di);
                            }
                            _domainAclUpdateBlock.Release();
                        }
                    }
                    else
                    {
                        _log.Debug("ClusterClient.UpdateDomainsInfo", "Not assigning global domain - this is shared by all servers, domain=" + di.Name + " server=" + ci);
                    }
                }
                else
                {
                    _log.Debug("ClusterClient.UpdateDomainsInfo", "Not assigning domain - only adding fully loaded domains, domain=" + di.Name + " server=" + ci + " options=" + _options.ToString());
                }
            }

            // Names are gathered first because removing from a Dictionary while enumerating it
            // throws.
            List<string> dropList = new List<string>();

            // If domains have been removed
            foreach (KeyValuePair<string, ClusterServerInfo> kvp in _serverInfoByDomain)
            {
                // Compares by reference, so only domains mapped to this exact ClusterServerInfo
                // object are considered.
                if (kvp.Value == ci && !currentDomains.ContainsKey(kvp.Key))
                {
                    dropList.Add(kvp.Key);
                }
            }

            foreach (string name in dropList)
            {
                _log.Info("ClusterClient.UpdateDomainsInfo", "Unassigning domain from server, domain=" + name + " Server=" + ci);
                _serverInfoByDomain.Remove(name);
                _serverInfoByDomainHash.Remove(Sha256.GetUInt64HashCode(name));

                // Notify that a domain has been dropped
                if (_cb != null)
                {
                    ThreadPool.QueueUserWorkItem(delegate (object state)
                    {
                        _cb.OnClusterServerEvent(ClusterCallbackServerEvent.DropDomain, ci, name.ToLower());
                    });
                }
            }
        }

        /// <summary>
        /// Returns the ACL cached for the domain hash, or null when none has been loaded; the key
        /// is Sha256.GetUInt64HashCode of the lowercased domain name.
        /// </summary>
        public AclHandler GetDomainAcl(UInt64 domainHash)
        {
            AclHandler ret = null;
            lock (_domainAcl)
            {
                Pair<AclHandler, DateTime> pair;
                if (_domainAcl.TryGetValue(domainHash, out pair))
                {
                    ret = pair.First;
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs on the ACL thread, taking one queued domain per semaphore signal; the connection is
        /// looked up only now, so a domain whose server was dropped meanwhile is logged and
        /// discarded.
        /// </summary>
        private void UpdateDomainAcl()
        {
            bool running = true;
            while (running)
            {
                try
                {
                    _domainAclUpdateBlock.WaitOne();

                    DomainInfo info;
                    lock (_domainAclUpdateQueue)
                    {
                        info = _domainAclUpdateQueue.Dequeue();
                    }
                    Connection c = this.GetByDomain(info.Name)?.Connection;
                    if (c != null)
                    {
                        UpdateDomainAclFromServer(c, info.Name);
                    }
                    else
                    {
                        _log.Warning("ClusterClient.UpdateDomainAcl", string.Format("Connection was null, domain={0}", info.Name));
                    }
                }
                catch (ThreadAbortException)
                {
                    running = false;
                }
                catch (Exception e)
                {
                    _log.Exception("ClusterClient.UpdateDomainAcl", e.ToString());
                }
            }
        }

        /// <summary>
        /// Public as well as used by the ACL thread. Sends a GetDomain request on the given
        /// connection, waits for the reply, and merges the returned access control list into the
        /// cache under the domain's hash.
        /// </summary>
        public void UpdateDomainAclFromServer(Connection c, string dm)
        {
            string name = StringUtil.NotNull(dm.ToLower());

            try
            {
                _log.Info("ClusterClient.UpdateDomainAclFromServer", string.Format("Requesting domain from server, name={0}", name));

                // Query domain on authentication server
                IMessage msg = c.SyncHandler.WaitForResponse(c.SystemHandler.SendGetDomain(c.SyncHandler, name));
                if (msg != null)
                {
                    // The XPath "//" prefix finds the domain node at any depth below the root of
                    // the reply.
                    XmlNode node = GetNodeFromXmlString(msg.Data, "//" + DomainInfo.XMLNODENAME);
                    if (node != null)
                    {
                        Domain domain = new Domain(node);
                        lock (_domainAcl)
                        {
                            Pair<AclHandler, DateTime> pair;
                            UInt64 uc = Sha256.GetUInt64HashCode(name);
                            // A cache entry is created the first time a domain's ACL arrives;
                            // later replies reuse the same AclHandler, and the DateTime in the
                            // pair keeps its creation time.
                            if (!_domainAcl.TryGetValue(uc, out pair))
                            {
                                pair = new Pair<AclHandler, DateTime>(new AclHandler(), DateTime.Now);
                                _domainAcl.Add(uc, pair);
                            }
                            _log.Info("ClusterClient.UpdateDomainAclFromServer", string.Format("Setting new ACL, domain={0} hash={1} acl={2}", name, uc, domain.AccessControlList.Count));
                            pair.First.AddList(domain.AccessControlList, true);
                        }
                    }
                    else
                    {
                        _log.Error("ClusterClient.UpdateDomainAclFromServer", "Domain node was null, name=" + name);
                    }
                }
                else
                {
                    _log.Error("ClusterClient.UpdateDomainAclFromServer", "Failed to request domain - response was null, name=" + name);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the ACL thread moves on to the next
                // queued domain.
                _log.Error("ClusterClient.UpdateDomainAclFromServer", "Name=" + dm + " >> Exception=" + e);
            }
        }

        /// <summary>
        /// Returns null for empty input or when nothing matches the XPath; malformed XML makes
        /// LoadXml throw, and the exception passes to the caller.
        /// </summary>
        private XmlNode GetNodeFromXmlString(string xml, string xpath)
        {
            if (!StringUtil.HasContent(xml))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode node = doc.DocumentElement;
            if (node != null)
            {
                node = node.SelectSingleNode(xpath);
            }
            return node;
        }

        #endregion IConnectionInfo members
    }
}
