/*
 * Wraps one TCP connection to a Welronix peer. Connect opens a direct or proxied socket, chooses
 * plain or TLS streams through Authenticate and hands them to the base transport with Start. Each
 * received transport reaches ProcessTransport, which reads the keyed objects for its command and
 * calls the matching On* hook for a derived class to handle. The Send* methods build a transport
 * with GetCommand, add keyed objects and pass it to Write. OnActivity keeps the status flags and
 * the last-change time current, and Close stops the handler and releases the socket. SecurityMode
 * must be set before Connect, because Connect reads it when choosing streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using Welronix.Collection;
using Welronix.Net;
using Welronix.Xml;
using Welronix.Remote.Session;
using Welronix.Util;
using Welronix.Log;
using Welronix.Remote.Event;
using Welronix.Remote.Culture;
using Welronix.Certificate;
using Welronix.Remote.Helpers;

namespace Welronix.Remote
{
	//****************************************************************************
	public abstract class WelronixClient : WelronixTalkTransportHandler	
    {
        #region Client Status

        /// <summary>
        /// Holds a combination of ClientStatus flags; Reading and Writing can be set at the same
        /// time.
        /// </summary>
        protected ClientStatus status;
        /// <summary>
        /// Holds the time of the last OnActivity call as a file time. It stays 0 until the first
        /// activity is reported.
        /// </summary>
        private long lastStatusChange;
        /// <summary>
        /// A plain read of the flag field, with no lock; it may be read while OnActivity is
        /// changing it on another thread.
        /// </summary>
        public ClientStatus Status
        {
            get { return status; }
        }
        public long LastStatusChange
        {
            get { return Interlocked.Read(ref lastStatusChange); }
        }
        /// <summary>
        /// For example, with only Reading set, HasStatus(Reading | Writing) returns true, and
        /// HasStatus(Writing) returns false.
        /// </summary>
        public bool HasStatus(ClientStatus status)
        {
            // True if any of the given bits is set, not only when all of them are.
            if ((this.status & status) > 0)
                return true;
            return false;
        }
        /// <summary>
        /// ORs in every given bit. The check only skips the write when all of the bits are already
        /// present; the result is the same either way.
        /// </summary>
        protected void AddStatus(ClientStatus status)
        {
            if ((this.status & status) != status)
                this.status |= status;
        }
        /// <summary>
        /// Replaces all flags at once, unlike AddStatus and RemoveStatus, which change only the
        /// given bits.
        /// </summary>
        protected void SetStatus(ClientStatus status)
        {
            this.status = status;
        }
        /// <summary>
        /// Clears every given bit if any one of them is set. For example, with Reading | Writing
        /// set, RemoveStatus(Writing) leaves Reading.
        /// </summary>
        protected void RemoveStatus(ClientStatus status)
        {
            if(this.HasStatus(status))
                this.status &= ~status;
        }
        /// <summary>
        /// Maps the start and finish of reads and writes onto the Reading and Writing flags. Other
        /// activity values leave the flags as they are but still update the timestamp below.
        /// </summary>
        public override void OnActivity(RTActivity act, int size, int processedSize, int totalsize)
        {
            switch (act)
            {
                case RTActivity.StartRead:
                    this.AddStatus(ClientStatus.Reading);
                    break;
                case RTActivity.FinishRead:
                    this.RemoveStatus(ClientStatus.Reading);
                    break;
                case RTActivity.StartWrite:
                    this.AddStatus(ClientStatus.Writing);
                    break;
                case RTActivity.FinishWrite:
                    this.RemoveStatus(ClientStatus.Writing);
                    break;
            }
            // Stored as a file time through Interlocked, so LastStatusChange never reads a
            // half-written 64-bit value.
            Interlocked.Exchange(ref this.lastStatusChange, DateTime.Now.ToFileTime());
        }
        #endregion

        /// <summary>
        /// Null until Connect succeeds or the socket constructor supplies it. A failed Connect and
        /// Close both clear it, and Connected then reports false.
        /// </summary>
        private Socket client;

        /// <summary>
        /// Set once in the first constructor and stamped onto each transport built by GetCommand.
        /// The socket constructor leaves it at 0.
        /// </summary>
        protected ulong domainHash;
        /// <summary>
        /// Local address and port of the socket, filled in by Connect after authentication. Until
        /// then they are 0, and GetCommand sends those zeros.
        /// </summary>
        protected long localIp;
		protected int localPort;
		/// <summary>
		/// The peer's real address and port, recorded by ProcessTransport for protocol version 2.
		/// The value 0 marks that nothing is recorded yet.
		/// </summary>
		protected long remoteRealIp;
		protected int remoteRealPort;
		
		/// <summary>
		/// The name passed to the base handler. It is also exposed through Source.
		/// </summary>
		protected string source;

		/// <summary>
		/// Set from outside through Session, cleared by Close, and read by ToString for the user
		/// and domain text.
		/// </summary>
		protected ISession session;
		/// <summary>
		/// Read by Connect when it calls Authenticate, so it has to be set through SecurityMode
		/// before connecting.
		/// </summary>
		protected SecurityMode mode;

		/// <summary>
		/// Sets up the client without opening a socket. Connect does that later. The base receives
		/// 0 as the identifier together with the protocol version.
		/// </summary>
		public WelronixClient(Welronix.Log.Logger log, string source, int rtversion, string domain, ClientType ct)
            : base( log, source, 0, rtversion)
		{
			
			// With no domain the hash is 0. Every outgoing transport carries this value (see
			// GetCommand).
			this.domainHash =  ( StringUtil.HasContent(domain) ? (ulong) Welronix.Checksum.Sha256.GetUInt64HashCode( domain ) : 0);
			// Fixed here for outgoing transports, because GetCommand stamps ClientType onto every
			// command.
			this.ClientType = ct;
			this.source = source;
		}
		/// <summary>
		/// Used for a socket that is already connected, with streams that are already set up. The
		/// client type stays Unknown until a login sets it.
		/// </summary>
		public WelronixClient(Socket client, Stream readStream, Stream writeStream, Welronix.Log.Logger log, string source, long identifier)
            : base(log, readStream, writeStream, source, identifier)
		{
			this.source  = source;
			this.client = client;
            this.ClientType = ClientType.Unknown;
		}
	    
		//-------------------------------------------------------------------------
		public ClientType ClientType 
        {
            get;
            protected set;
        }
		//-------------------------------------------------------------------------
		public int RTVersion
        {
            get { return rtVersion; }
        }
		//============================================================================
        public override void Close(string reason)
        {
            if(log != null)
                log.Info("WelronixClient.Close", "Closing, Client=" + this + " reason=" + reason);

            // Cleared first: ProcessTransport logs exceptions only while the handler is running,
            // so errors raised by the shutdown itself are not logged.
            this.running = false;
            // Cleared before the transport closes, so ToString reports NONE for the user from here
            // on.
            this.session = null;

		    try 
            {
                // Runs before the socket is closed. If it throws, the outer catch skips the socket
                // close and the Terminated status.
                base.Close(reason);
                
                if(client != null) 
                {
				    try 
                    {
					    client.Close();
				    } 
                    catch(Exception  c) 
                    {
                        if(log != null)
                            log.Exception("WelronixClient.Disconnect", "When closing client: "+ c.Message);
				    }
				    // Cleared even when closing the socket threw, so Connected no longer sees a
				    // socket.
				    client = null;
                    
			    }
                // Replaces the whole status, which also drops any Reading or Writing flag.
                this.status = ClientStatus.Terminated;    
            }
		    catch(Exception  e) 
            {
                if(log != null)
                    log.Exception("WelronixClient.Disconnect", e.ToString() );
		    }
        }
        //============================================================================
        public bool Connect(string host, int port)
        {
            return this.Connect(host, port, null);
        }
		//------------------------------------------------------------------------
		public bool Connect(string host, int port, ProxyInfo proxyInfo) 
        {
			// A local bool that shadows the ClientStatus field of the same name; it only tracks
			// whether this connect succeeded.
			bool status = false;

			try
            {
                // A proxy is used only when both a ProxyInfo is given and it is enabled. A
                // disabled proxy falls back to a direct socket.
                if (proxyInfo != null && proxyInfo.Enabled)
                {
                    // The cast is needed so the connect goes through the proxy socket's own
                    // Connect method.
                    client = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, proxyInfo);
                    ((ProxySocket)client).Connect(host, port);
                }
                else
                {
                    // An InterNetwork socket is IPv4 only, so the host must be reachable over
                    // IPv4.
                    client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    client.Connect(host, port);
                }

                Stream readStream;
                Stream writeStream;
                // Picks plain or TLS streams according to SecurityMode. A false result fails the
                // connect without starting the transport.
                if (this.Authenticate(client, this.mode, host, out readStream, out writeStream))
                {
                    // The local endpoint is read only after authentication, so a failed TLS
                    // handshake leaves localIp and localPort unchanged.
                    localIp = ((IPEndPoint)client.LocalEndPoint).Address.ToIPLong();
                    localPort = ((IPEndPoint)client.LocalEndPoint).Port;

                    // Hands the chosen streams to the base transport. With TLS both arguments are
                    // the same SslStream.
                    Start(readStream, writeStream);
                    // On success Connect blocks for one extra second after the transport is
                    // started.
                    System.Threading.Thread.Sleep(1000);

                    status = true;
                }
                else if (log != null)
                {
                    log.Error("WelronixClient.Connect", "Failed to authenticate server");
                }
            }
            catch (Exception e)
            {
                // A refused connection is only detected by text in the exception message, and it
                // is not logged.
                if (log != null && !e.Message.Contains("actively refused it"))
                {
                    log.Exception("WelronixClient.Connect", e.Message);
                }
            }

            // On any failure the socket reference is cleared, so Connected reports false.
            if (!status) client = null;
			// False here means a connect, authentication or start failure. The reason is visible
			// only in the log, and a refused connection is not logged at all.
			return status;
		}
		//------------------------------------------------------------------------
		public SecurityMode SecurityMode 
        {
			set { this.mode = value; }
			get { return mode; }
		}
		//------------------------------------------------------------------------
		public string Source 
        {
			get { return source; }
		}
		//------------------------------------------------------------------------
		protected bool Authenticate(Socket client, SecurityMode mode, string targetHost, out Stream readStream, out Stream writeStream)
		{
			// Stays false unless one of the two supported branches finishes without an exception.
			bool status = false;
			try 
            {
                if (mode == SecurityMode.SSL_Server_Authentication) 
                {
                    // With TLS the same SslStream serves for both reading and writing. The server
                    // certificate is checked by the validation callback, and AuthenticateAsClient
                    // throws if the handshake fails.
                    readStream = new SslStream(new NetworkStream(client), false, new RemoteCertificateValidationCallback(CertificateValidation.ValidateRemoteCertificate));
                    ((SslStream)readStream).AuthenticateAsClient(targetHost);
                    // The read and write sides share one SslStream. Closing either one closes the
                    // TLS session.
                    writeStream = readStream;

                    status = true;
                }
                else if (mode == SecurityMode.SSL_Client_Authentication) 
                {
                    // Client-certificate mode always returns false, so Connect fails in this mode.
                    log.Error("WelronixListener.Authenticate", "Client Certificates not supported yet!");
                    // Both outputs are null so callers never receive half-set streams.
                    readStream = null;
                    writeStream = null;
                }
                else 
                {
                    // Without TLS, separate NetworkStream objects wrap the same socket for reading
                    // and writing.
                    readStream = new NetworkStream(client);
                    writeStream = new NetworkStream(client);
                    status = true;
                }
            } 
            catch (Exception e) 
            {
                // Exceptions from stream creation or the TLS handshake end up here and are
                // reported as a false result.
                log.Exception("WelronixListener.Authenticate", mode.ToString() + " authentication failed, client invalid/unauthorized, exception=" + e.Message);
                readStream = null;
                writeStream = null;
            }
            return status;
		}

        /// <summary>
        /// Checks three things in order. A null socket short-circuits before Connected is read, and
        /// a socket that reports connected still counts as down once the transport has stopped
        /// running.
        /// </summary>
        public bool Connected
        {
            get 
            {
                bool r = false;
                try
                {
                    // Requires a socket, a socket connected state and a running transport.
                    // Exceptions are swallowed and reported as false.
                    if (this.client != null && this.client.Connected && this.Running)
                    {
                        r = true;
                    }

                }
                catch (Exception) { }
                return r;
            }

        }
        //************************************************************************
        // EVENTS
        //************************************************************************
        #region Events
        //--------------------------------------------------------------------
        // DIRECTION: Client --> Host,  Login
        public virtual void OnLogin(ClientType ct, string domain, string user, string key, WelronixHost[] exHosts, string version, string remoteVersion, Pair<string, object>[] systemInfo, MethodInfo[] methods, IPAddress realIp, int realPort, string cultureid)
        {
        }
        //--------------------------------------------------------------------
        public abstract void OnTerminate();
        /// <summary>
        /// Does nothing by default. ProcessTransport calls it for Update commands, with data null
        /// when the sender left it out.
        /// </summary>
        public virtual void OnUpdate(string app, string ver, string rver, string data)
        {
        }
        /// <summary>
        /// Does nothing by default. ProcessTransport calls it for Version commands with the app,
        /// ver and rver values.
        /// </summary>
        public virtual void OnVersion(string app, string ver, string rver)
        {
        }
        //---------------------------------------------------------------------
        // DIRECTION: Client --> Host, Remote Agent Message -------------------
        public abstract void OnMessage(IDeviceSession ds, IMessage m);
        //---------------------------------------------------------------------
        // DIRECTION: Client --> Host, Remote Events Messages -----------------
        public abstract void OnEvent(IEvent e);
        //---------------------------------------------------------------------
        // DIRECTION: Client --> Host, Remote Ping Messages -------------------
        public virtual void OnPing(string[] deviceList, Pair<string, object>[] stat)
        {
        }

        #endregion
        // ISESSION
        public ISession Session
        {
            // Replaces the session reference without any check. Close sets it back to null.
            set
            {
                session = value;
            }
            get { return session; }
        }

        /// <summary>
        /// Returns null when there is no socket or the endpoint cannot be read, because the
        /// exception is caught and discarded.
        /// </summary>
        public IPEndPoint RemoteEndPoint
        {
            get
            {
                IPEndPoint endpoint = null;

                try
                {
                    endpoint = (IPEndPoint)client.RemoteEndPoint;
                }
                catch (Exception) { }

                return endpoint;
            }
        }

        //****************************************************************************
        // WELRONIXTRANSPORTHANDLER
        public override void ProcessTransport(WelronixTalkTransport transport)
        {
            // Every branch reads objects by key. A missing key or a wrong type makes a cast throw,
            // and the catch below then drops that transport.
            try
            {
                // For protocol version 2, the real address is taken from the first transport only;
                // 0 means not yet recorded.
                if (rtVersion == 2 && remoteRealIp == 0)
                {
                    remoteRealIp = transport.IPAddress;
                    remoteRealPort = transport.Port;
                }

                // Commands not listed here are ignored without any callback or log entry.
                switch (transport.Command)
                {
                    // The three version strings are cast directly, so each must be present as a
                    // string. Only data is optional.
                    case (WelronixTalkCommand.Update):
                        {
                            string app = (string)transport.GetObject("app");
                            string ver = (string)transport.GetObject("ver");
                            string rver = (string)transport.GetObject("rver");
                            string data = transport.HasKey("data") ? (string)transport.GetObject("data") : null;
                            this.OnUpdate(app, ver, rver, data);
                        }
                        break;

                    case (WelronixTalkCommand.Version):
                        {
                            string app = (string)transport.GetObject("app");
                            string ver = (string)transport.GetObject("ver");
                            string rver = (string)transport.GetObject("rver");
                            this.OnVersion(app, ver, rver);
                        }
                        break;

                    // Decodes the login fields, filling defaults for the optional ones, and passes
                    // them all to OnLogin.
                    case (WelronixTalkCommand.Login):
                        {
                            WelronixHost[] exHosts = null;

                            // The as-casts leave exHosts and methods null when the value has
                            // another type, instead of throwing.
                            object xhost = transport.GetObject("xhost");
                            if (xhost != null)
                                exHosts = (xhost as WelronixHost[]);

                            MethodInfo[] methods = null;
                            object omethods = transport.GetObject("methods");
                            if (omethods != null)
                                methods = (omethods as MethodInfo[]);

                            Pair<string, object>[] sysInfo = null;
                            object oSysInfo = transport.GetObject("sysinfo");
                            // Unlike the keys above this is a hard cast, so sysinfo of another
                            // type drops the whole login.
                            if (oSysInfo != null)
                                sysInfo = (Pair<string, object>[])oSysInfo;

                            string culture = (transport.GetObject("culture") as string);

                            // Defaults when a key is absent: version becomes the empty string and
                            // rversion becomes 1.0.0.0.
                            string version = "";
                            object oVer = transport.GetObject("ver");
                            if (oVer != null)
                                version = (string)oVer;

                            string rversion = "1.0.0.0";
                            object oRver = transport.GetObject("rver");
                            if (oRver != null)
                                rversion = (string)oRver;

                            // A login may carry the key in plain form, its MD5 form, or both; the
                            // plain key is preferred.
                            object key = transport.GetObject("key");
                            if (key == null)
                                key = transport.GetObject("keymd5");

                            // skey is null when neither key field holds a string.
                            string skey = (key as string);

                            // An address of 0 is passed on as null.
                            IPAddress realIp = (transport.IPAddress > 0) ? TCPUtil.ToIPAddress(transport.IPAddress) : null;
                            // "ct" must be present as a boxed int. Otherwise the cast throws and
                            // the login is dropped through the catch below.
                            this.OnLogin((ClientType)(int)transport.GetObject("ct"), (string)transport.GetObject("domain"), (string)transport.GetObject("user"), skey, exHosts, version, rversion, sysInfo, methods, realIp, transport.Port, culture);
                        }
                        break;
                    // Carries no payload; OnTerminate is abstract, so every derived class must
                    // handle it.
                    case (WelronixTalkCommand.Terminate):
                        OnTerminate();
                        break;
                    // The device session is optional and passed as null when absent. The message
                    // itself is hard-cast.
                    case (WelronixTalkCommand.Message):
                        {
                            object odev = transport.GetObject("ds");
                            this.OnMessage((odev != null ? (IDeviceSession)odev : null), (IMessage)transport.GetObject("m"));
                        }
                        break;
                    // Passes null to OnEvent when e is missing or is not an IEvent.
                    case (WelronixTalkCommand.Event):
                        this.OnEvent((transport.GetObject("e") as IEvent));
                        break;
                    // Both values are optional and become null when absent, matching SendPing,
                    // which adds each only when it is not null.
                    case (WelronixTalkCommand.Ping):
                        object olist = transport.GetObject("list");
                        object obstat = transport.GetObject("stat");

                        this.OnPing((olist != null ? (string[])olist : null), (obstat != null ? (Pair<string, object>[])obstat : null));
                        break;
                }

            }
            catch (Exception e)
            {
                // Handler exceptions never reach the transport loop. They are logged only while
                // the transport is still running.
                if (log != null && base.Running)
                    log.Exception("WelronixClient.ProcessTransport", e.ToString());
            }
        }

        //------------------------------------------------------------------------
        protected WelronixTalkTransport GetCommand(WelronixTalkCommand cmd)
        {
            // Every outgoing command is stamped with the domain hash, the client type and the
            // local endpoint recorded by Connect.
            return new WelronixTalkTransport(cmd, domainHash, ClientType, localIp, localPort);
        }
        //------------------------------------------------------------------------
        // SEND COMMAND METHODS, DIRECTION: Client --> Host
        //------------------------------------------------------------------------
        public virtual RemoteResult SendMessage(IDeviceSession ds, IMessage m)
        {
            // Exceptions are not passed on: any failure while building or writing the transport is
            // logged and returned as RemoteResult.Exception.
            RemoteResult status = RemoteResult.Ok;
            try
            {
                WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Message);
                if (ds != null)
                    cmd.AddObject("ds", ds);
                cmd.AddObject("m", m);
                // Message, Login, Update and Version are written with false as the second
                // argument, while Event, Terminate and Ping use true.
                this.Write(cmd, false);
            }
            catch (Exception e)
            {
                if (this.log != null)
                    this.log.Exception("WelronixClient.SendMessage", e.Message);

                status = RemoteResult.Exception;
            }
            return status;
        }
        /// <summary>
        /// Works like SendMessage, with the event stored under "e", which ProcessTransport reads
        /// back.
        /// </summary>
        public RemoteResult SendEvent(IEvent e)
        {
            RemoteResult status = RemoteResult.Ok;
            if (this.log != null)
                this.log.Debug("WelronixClient.SendEvent", "Sending, Event=" + e + " Client=" + this);

            try
            {
                WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Event);
                cmd.AddObject("e", e);
                this.Write(cmd, true);
            }
            catch (Exception ex)
            {
                if (this.log != null)
                    this.log.Exception("WelronixClient.SendEvent", ex.Message);

                status = RemoteResult.Exception;
            }
            return status;
        }
        /// <summary>
        /// Builds the login transport read by the Login case of ProcessTransport; each key written
        /// here matches a key read there.
        /// </summary>
        public RemoteResult SendLogin(ClientType ct, string domain, string user, string key, WelronixHost[] exHosts, string version, string remoteVersion, Pair<string, object>[] systemInfo, MethodInfo[] methods, string cultureid, bool useEncryption = false)
        {
            RemoteResult status = RemoteResult.Ok;
            try
            {
                if (this.log != null)
                    this.log.Debug("WelronixClient.SendLogin", "Sending, Domain=" + domain + " ClientType=" + ct + " User=" + user + " RVersion=" + remoteVersion + " CultureId=" + cultureid.NotNull());

                WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Login);
                // Stored as an int, because the receiving side unboxes ct with an int cast before
                // converting it to ClientType.
                cmd.AddObject("ct", (int)ct);
                cmd.AddObject("domain", domain);
                cmd.AddObject("user", user);
                if (this.log != null)
                    this.log.Debug("WelronixClient.SendLogin", "Using Encryptin: " + useEncryption.ToString());
                if (useEncryption)
                {
                    // With useEncryption set, the stored key is decrypted before sending, so both
                    // fields below carry the decrypted form.
                    key = Helpers.Encryption.ConvertToUnSecureString(Helpers.Encryption.Decrypt(key));
                }

                cmd.AddObject("key", key);
                // Both the key and its MD5 are sent; the receiving side reads "key" first and
                // falls back to "keymd5".
                cmd.AddObject("keymd5", MD5.GetMD5(key, Encoding.UTF8));

                cmd.AddObject("ver", version);
                cmd.AddObject("rver", remoteVersion);
                // Omitted when null, so the receiver's GetObject yields null and OnLogin gets null
                // hosts.
                if (exHosts != null) cmd.AddObject("xhost", exHosts);

                // An empty array is left out too, so the receiver sees null rather than an empty
                // array.
                if (systemInfo != null && systemInfo.Length > 0)
                    cmd.AddObject("sysinfo", systemInfo);

                if (methods != null)
                    cmd.AddObject("methods", methods);

                // The culture is always sent, even when no culture id is given.
                cmd.AddObject("culture", cultureid.NotNull());

                this.Write(cmd, false);
            }
            catch (Exception e)
            {
                if (this.log != null)
                    this.log.Exception("WelronixClient.SendLogin", e.Message);

                status = RemoteResult.Exception;
            }
            return status;
        }
        /// <summary>
        /// Sends only the header fields that GetCommand supplies. The receiver calls OnTerminate.
        /// </summary>
        public RemoteResult SendTerminate()
        {
            RemoteResult status = RemoteResult.Ok;
            try
            {
                if (this.log != null)
                    this.log.Debug("WelronixClient.SendTerminate", "Sending...");

                WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Terminate);
                this.Write(cmd, true);
            }
            catch (Exception e)
            {
                if (this.log != null)
                    this.log.Exception("WelronixClient.SendTerminate", e.Message);

                status = RemoteResult.Exception;
            }
            return status;
        }
        // APPLICATION INSTALL/UPDATE
        public virtual RemoteResult SendUpdate(string application, string version, string remoteversion, string data)
        {
            // Same error handling as the other senders, except that the full exception text is
            // logged.
            RemoteResult status = RemoteResult.Ok;
            if (this.log != null)
                this.log.Debug("WelronixClient.SendUpdate", " Client=" + this);

            try
            {
                WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Update);
                cmd.AddObject("app", application);
                cmd.AddObject("ver", version);
                cmd.AddObject("rver", remoteversion);
                // "data" is omitted when empty. The receiver then passes null to OnUpdate.
                if (data.HasContent())
                {
                    cmd.AddObject("data", data);
                }

                this.Write(cmd, false);
            }
            catch (Exception e)
            {
                if (this.log != null)
                    this.log.Exception("WelronixClient.SendUpdate", e.ToString());

                status = RemoteResult.Exception;
            }
            return status;
        }
        /// <summary>
        /// Besides the three version strings, sends the culture list as one text value under clist
        /// when it has any entries.
        /// </summary>
        public virtual RemoteResult SendVersion(string application, string version, string remoteversion, List<CultureDefinition> cultures)
        {
            RemoteResult status = RemoteResult.Ok;
            if (this.log != null)
                this.log.Debug("WelronixClient.SendVersion", " Client=" + this);

            try
            {
                WelronixTalkTransport cmd = GetCommand(WelronixTalkCommand.Version);
                cmd.AddObject("app", application);
                cmd.AddObject("ver", version);
                cmd.AddObject("rver", remoteversion);
                if (cultures != null && cultures.Count > 0)
                {
                    // The separator is added only before the second and later entries, so there is
                    // no leading or trailing '#'.
                    StringBuilder txt = new StringBuilder();
                    foreach (CultureDefinition def in cultures)
                    {
                        // Entries are joined with '#', e.g. ids 1 and 2 named "English" and
                        // "German" give "1:English#2:German".
                        txt.AppendFormat("{0}{1}:{2}", (txt.Length > 0 ? "#" : ""), def.Id, def.Name);
                    }
                    cmd.AddObject("clist", txt.ToString());
                }

                this.Write(cmd, false);
            }
            catch (Exception e)
            {
                if (this.log != null)
                    this.log.Exception("WelronixClient.SendVersion", e.ToString());

                status = RemoteResult.Exception;
            }
            return status;
        }

        //------------------------------------------------------------------------
        public RemoteResult SendPing(string[] deviceList, Pair<string, object>[] stat)
        {
            // Lists may be null; each is added only when it is present.
            RemoteResult status = RemoteResult.Ok;
            try
            {
                WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Ping);
                if (deviceList != null)
                    cmd.AddObject("list", deviceList);
                if (stat != null)
                    cmd.AddObject("stat", stat);
                this.Write(cmd, true);
            }
            catch (Exception e)
            {
                if (this.log != null)
                    this.log.Exception("WelronixClient.SendPing", e.Message);

                status = RemoteResult.Exception;
            }
            return status;
        }
		//------------------------------------------------------------------------
		//------------------------------------------------------------------------
		//------------------------------------------------------------------------
		public override string ToString() 
        {
			// Builds a single-line summary of the user, domain, host, running state and security
			// mode, using NONE for a missing session or socket.
			string txt;
			try  {
				// Any exception while building the text yields "EXCEPTION", so logging a client
				// never throws.
				txt = "User:"+ (session != null ? session.UId + "_Domain:" + session.Domain : "NONE" )+ "_Host:"+ (client != null ? client.ToAddressString() : "NONE")+ "_Listening:"+Running+ "_Mode:"+mode;
			}
			catch (Exception) 
            {
				txt = "EXCEPTION";
			}
			return txt;
		}
	}
}
