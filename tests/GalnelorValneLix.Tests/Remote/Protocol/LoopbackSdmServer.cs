using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Welronix.Collection;
using Welronix.Log;
using Welronix.Remote;
using Welronix.Remote.Culture;
using Welronix.Remote.Event;
using Welronix.Remote.Session;
using Welronix.Xml;

namespace GalnelorValneLix.Tests.Remote.Protocol
{
    /// <summary>
    /// A stand-in SDM server on 127.0.0.1 for the protocol tests: each accepted socket is served by
    /// Welronix.Remote's own server-side WelronixClient. It logs in one user, answers the system
    /// requests, tunnels proxy sockets, and answers other methods through Handlers (or with
    /// UnknownMethod).
    /// </summary>
    public class LoopbackSdmServer : IDisposable
    {
        [ThreadStatic] internal static LoopbackSdmServer Accepting;

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<ServerConnection> Connections = new List<ServerConnection>();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        public readonly Dictionary<string, Func<IMessage, IMessage>> Handlers = new Dictionary<string, Func<IMessage, IMessage>>();
        public readonly Logger Log = new Logger("server", false, false);
        public string Domain = "acme", User = "jdoe", Key = "secret";
        public string MasterUrl;
        public string[] InvalidDevices;

        public LoopbackSdmServer()
        {
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; } }

        public ServerConnection Last
        {
            get { lock (this.Connections) return this.Connections[this.Connections.Count - 1]; }
        }

        private void Accept()
        {
            Accepting = this;
            try
            {
                while (true)
                {
                    Socket s = this.listener.AcceptSocket();
                    Stream stream = new NetworkStream(s);
                    lock (this.Connections) this.Connections.Add(new ServerConnection(s, stream, this.Log));
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            this.listener.Stop();
            lock (this.Connections) foreach (ServerConnection c in this.Connections) c.Close("server stopped");
        }

        public static string DomainXml(string name)
        {
            var d = new DomainInfo { Id = "1", Name = name, Status = DomainStatus.Ok, Enabled = true, Default = true, Culture = "" };
            return d.XmlWrite(new XmlDocument(), XmlWriteType.Default).OuterXml;
        }
    }

    public class ServerConnection : WelronixClient
    {
        // Set before the base constructor starts the reader and writer threads.
        private readonly LoopbackSdmServer server = LoopbackSdmServer.Accepting;
        private readonly Dictionary<long, Socket> sockets = new Dictionary<long, Socket>();
        private long nextSocketId;
        public int Pings;
        public bool Terminated;

        public ServerConnection(Socket s, Stream stream, Logger log) : base(s, stream, stream, log, "server", 1)
        {
        }

        public long PacketsIn { get { return this.packetsIn.Value; } }
        public long CompressedIn { get { return this.compressedIn.Value; } }

        public override void OnVersion(string app, string ver, string rver)
        {
            if (this.server.MasterUrl != null)
            {
                var instance = new SystemInstance("cluster", "sdm", 1, "", "5.0.0.0", "", "", 0, "", 5000, DateTime.Now, "", "", "", "", this.server.MasterUrl, new List<CultureDefinition>());
                this.Push("systeminfo", instance.XmlWrite(new XmlDocument(), XmlWriteType.Default).OuterXml);
                Thread.Sleep(300); // the client processes each transport on the thread pool: let this one go first
            }
            this.SendVersion("SdmServer", "5.0.0.0", "5.0.0.0", null);
        }

        public override void OnLogin(ClientType ct, string domain, string user, string key, WelronixHost[] exHosts, string version, string remoteVersion,
                                     Pair<string, object>[] systemInfo, MethodInfo[] methods, IPAddress realIp, int realPort, string cultureid)
        {
            WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Login);
            // An empty domain is a system login (the cluster client's).
            if (user == this.server.User && key == this.server.Key && (domain == this.server.Domain || domain == ""))
            {
                this.Session = new Session(domain, realIp == null ? "" : realIp.ToString(), realPort, "U1", "S1", SessionType.User, ct, new[] { "user" }, false, cultureid);
                cmd.AddObject("s", this.Session);
                cmd.AddObject("u", "<user id=\"U1\" name=\"" + user + "\" domain=\"" + domain + "\" culture=\"\" archived=\"False\" archivedtime=\"0\" created=\"0\" nattrib=\"None\" displayname=\"John Doe\" status=\"None\"><notes/></user>");
                cmd.AddObject("d", LoopbackSdmServer.DomainXml(this.server.Domain));
                cmd.AddObject("l", "test licence");
            }
            else
            {
                cmd.AddObject("m", "Invalid user or key [" + (int)RemoteResult.InvalidUserOrKey + "]");
            }
            this.Write(cmd);
        }

        public override void OnMessage(IDeviceSession ds, IMessage m)
        {
            this.server.Requests.Enqueue(m.Method + " " + m.Data);
            XmlNode socket = m.GetDataNode("/payload/socket");
            Func<IMessage, IMessage> handler;
            IMessage reply;
            switch (m.Method)
            {
                case "addeventlistener": case "addeventlisteners": case "addloglistener": case "removeloglistener":
                    reply = m.CreateReplyMessage(RemoteResult.Ok);
                    break;
                case "getdomain":
                    reply = m.CreateReplyMessage(LoopbackSdmServer.DomainXml(m.GetDataNode("/payload/domain").Attributes["name"].Value), RemoteResult.Ok);
                    break;
                case "createproxysocket":
                    var target = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    target.Connect(socket.Attributes["address"].Value, int.Parse(socket.Attributes["port"].Value));
                    long id = Interlocked.Increment(ref this.nextSocketId);
                    lock (this.sockets) this.sockets[id] = target;
                    new Thread(() => this.Tunnel(id, target)) { IsBackground = true }.Start();
                    reply = m.CreateReplyMessage("<socket id=\"" + id + "\"/>", RemoteResult.Ok);
                    break;
                case "proxysocketdata":
                    lock (this.sockets) this.sockets[long.Parse(socket.Attributes["id"].Value)].Send(Convert.FromBase64String(socket.InnerText));
                    return;
                case "closeproxysocket":
                    lock (this.sockets) this.sockets[long.Parse(socket.Attributes["id"].Value)].Close();
                    return;
                default:
                    reply = this.server.Handlers.TryGetValue(m.Method, out handler) ? handler(m) : m.CreateReplyMessage(RemoteResult.UnknownMethod);
                    break;
            }
            if (m.Reply)
            {
                this.SendMessage(null, reply);
            }
        }

        private void Tunnel(long id, Socket target)
        {
            byte[] buffer = new byte[8192];
            long seq = 0;
            int n;
            try
            {
                while ((n = target.Receive(buffer)) > 0)
                {
                    this.Push("proxysocketdata", "<socket id=\"" + id + "\" seq=\"" + (++seq) + "\">" + Convert.ToBase64String(buffer, 0, n) + "</socket>");
                }
            }
            catch (Exception) { }
        }

        /// <summary>A message the server sends on its own (no reply expected).</summary>
        public void Push(string method, string payload)
        {
            this.SendMessage(null, new WelronixMessage(method, "server", "client", "<payload>" + payload + "</payload>", false));
        }

        public override void OnPing(string[] deviceList, Pair<string, object>[] stat)
        {
            Interlocked.Increment(ref this.Pings);
            if (this.server.InvalidDevices != null)
            {
                WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Ping);
                cmd.AddObject("list", this.server.InvalidDevices);
                this.Write(cmd);
            }
        }

        public override void OnEvent(IEvent e)
        {
        }

        public override void OnTerminate()
        {
            this.Terminated = true;
            this.Close("terminate");
        }
    }
}
