using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welronix.Checksum;
using Welronix.Log;
using Welronix.Net.Transport;
using Welronix.Remote;
using Welronix.Remote.Event;
using Welronix.Remote.Messaging;
using Welronix.Remote.Session;
using Welronix.Serialization;
using Xunit;

namespace GalnelorValneLix.Tests.Remote.Protocol
{
    /// <summary>Connection, transport and the system requests against the loopback server.</summary>
    public class ProtocolTests
    {
        internal static Connection Open(LoopbackSdmServer server, string key, out RemoteResult r, Action<Connection> before = null)
        {
            var c = new Connection(new Logger("client", false, false), "test", "5.0.0.0", server.Domain, ClientType.Manager);
            before?.Invoke(c);
            r = c.Login("127.0.0.1", server.Port, server.User, key, true, null, null, "");
            return c;
        }

        internal static bool WaitFor(Func<bool> condition, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        [Fact]
        public void LogsInGetsRepliesRefusesAWrongKeyAndLogsOut()
        {
            using (var server = new LoopbackSdmServer())
            {
                server.Handlers["getuser"] = m => m.CreateReplyMessage("<user id=\"U1\" name=\"jdoe\"/>", RemoteResult.Ok);
                RemoteResult r;
                Connection c = Open(server, "secret", out r);
                Assert.Equal(RemoteResult.Ok, r);
                Assert.Equal("jdoe", c.SessionUser.Name);
                Assert.Equal("acme", c.DomainObj.Name);
                Assert.Equal("5.0.0.0", c.ServerVersion);
                Assert.Equal("test licence", c.LicenseName);

                IMessage reply = c.SyncHandler.WaitForResponse(c.MessageHandler.SendGetUser(c.SyncHandler, "U1"));
                Assert.Equal(RemoteResult.Ok, WelronixMessage.GetResult(reply));
                Assert.Contains("name=\"jdoe\"", reply.Data);
                reply = c.SyncHandler.WaitForResponse(c.MessageHandler.SendInvalidateCache(c.SyncHandler, "D1", EntityType.Device));
                Assert.Equal(RemoteResult.UnknownMethod, WelronixMessage.GetResult(reply));

                Assert.Equal(RemoteResult.Ok, c.Logout());
                Assert.True(WaitFor(() => server.Last.Terminated && !c.Connected));
                c.Close("done");

                Connection wrong = Open(server, "wrong", out r);
                Assert.Equal(RemoteResult.InvalidUserOrKey, r);
                Assert.False(wrong.IsLoggedIn());
                Assert.Contains("Invalid user or key", wrong.ErrorMessage);
            }
        }

        [Fact]
        public void AnUnansweredWaitTimesOutAndFreesItsId()
        {
            var sync = new RemoteSyncHandler(10);
            Assert.Null(sync.WaitForResponse("m1"));
            Assert.Null(sync.WaitForResponse("m1"));
        }

        [Fact]
        public void ALargeMessageTravelsCompressedAndSplit()
        {
            using (var server = new LoopbackSdmServer())
            {
                server.Handlers["echo"] = m => m.CreateReplyMessage(m.Data);
                RemoteResult r;
                Connection c = Open(server, "secret", out r);
                var bytes = new byte[200000];
                new Random(1).NextBytes(bytes);
                var m1 = new WelronixMessage("echo", "test", RemoteMessageHandler.WelronixPluginSignature, "<payload>" + Convert.ToBase64String(bytes) + "</payload>", true);

                IMessage reply = c.SyncHandler.WaitForResponse(c.MessageHandler.PostMessage(c.SyncHandler, m1));
                c.Close("done");

                Assert.Equal(m1.Data, reply.Data);
                Assert.True(server.Last.CompressedIn > 10, "compressed packets: " + server.Last.CompressedIn);
            }
        }

        [Fact]
        public void ARemoteDatabaseOpensAndRunsAQueryOnTheServer()
        {
            using (var server = new LoopbackSdmServer())
            {
                server.Handlers["dbopen"] = m => m.CreateReplyMessage(m.GetDataNode("/payload/db/@name").Value == "main" ? RemoteResult.Ok : RemoteResult.NotFound);
                server.Handlers["dbexecute"] = m => m.CreateReplyMessage("<scalar>" + Convert.ToBase64String(SerializeHelper.SerializeObject(42)) + "</scalar>", RemoteResult.Ok);
                RemoteResult r;
                Connection c = Open(server, "secret", out r);
                Assert.Throws<Exception>(() => RemoteDatabase.Open(c, "other", c.Log));
                RemoteDatabase db = RemoteDatabase.Open(c, "main", c.Log);
                Assert.Equal(42, db.ExecuteScalar("select count(*) from device where name <> ''"));
                c.Close("done");
                Assert.Contains("dbexecute <payload><query db=\"main\" type=\"Scalar\">select count(*) from device where name &lt;&gt; &apos;&apos;</query></payload>", server.Requests);
            }
        }

        [Fact]
        public void AFileIsCopiedToItsTargetOnTheServer()
        {
            using (var server = new LoopbackSdmServer())
            {
                server.Handlers["copyfile"] = m => m.CreateReplyMessage(RemoteResult.Ok);
                RemoteResult r;
                Connection c = Open(server, "secret", out r);
                global::Welronix.Remote.File.FileHelper.CopyFile(c, "/apps/a.ipa", "/archive/a.ipa", true, out r);
                c.Close("done");
                Assert.Equal(RemoteResult.Ok, r);
                Assert.Contains("copyfile <payload><path node=\"/apps/a.ipa\" targetnode=\"/archive/a.ipa\" create=\"True\"/></payload>", server.Requests);
            }
        }

        [Fact]
        public void SmsAndApplePushPayloadsReachTheMessagingPlugin()
        {
            using (var server = new LoopbackSdmServer())
            {
                var received = new ConcurrentQueue<IMessage>();
                server.Handlers["sendsms"] = server.Handlers["sendapplepush"] = m => { received.Enqueue(m); return m.CreateReplyMessage(RemoteResult.Ok); };
                RemoteResult r;
                Connection c = Open(server, "secret", out r);
                var push = new IphoneMessage("0a0b", "{\"mdm\":\"magic\"}", CertificateType.SSL_Apple_MDM, "acme");
                Assert.NotNull(c.SyncHandler.WaitForResponse(c.MessageHandler.SendSms(c.SyncHandler, new TextMessage("Welronix", "+46700000000", "hälsning <&>"))));
                Assert.NotNull(c.SyncHandler.WaitForResponse(c.MessageHandler.SendApplePush(c.SyncHandler, push)));
                c.Close("done");

                IMessage[] got = received.ToArray();
                var sms = new TextMessage();
                Assert.True(sms.XmlRead(got[0].GetDataNode("/payload/sms")));
                Assert.Equal(new[] { "Welronix", "+46700000000", "hälsning <&>" }, new[] { sms.From, sms.Recipients.Single().Address, sms.Text });
                Assert.Equal("549B0757-A1E9-49DF-A163-51B2E884780F", got[1].Destination);
                Assert.Equal("0a0b", got[1].GetDataNode("/payload/iphonemessage/@token").Value);
            }
            // command 1, identifier 7, expiry 0, token length 2, token, payload length 15, payload
            var frame = new IphoneMessage("0a0b", "{\"mdm\":\"magic\"}", CertificateType.SSL_Apple_MDM, "acme").CreateEnhancedPushNotification(7);
            Assert.Equal(new byte[] { 1, 0, 0, 0, 7, 0, 0, 0, 0, 0, 2, 0x0a, 0x0b, 0, 15 }, frame.Take(15).ToArray());
            Assert.Equal(30, frame.Length);
        }

        [Fact]
        public void FramingTakesV1AndV2HeadersAndDropsBadSignaturesAndChecksums()
        {
            byte[] body = SerializeHelper.SerializeObject(new Hashtable { { "app", "raw" }, { "ver", "1.0" }, { "rver", "5.0.0.0" } });
            uint crc = Crc32.GetBytesCRC32(body);
            using (var server = new LoopbackSdmServer())
            {
                using (Socket s = Raw(server, RTHeaderHelper.CreateHeader(1, RTHeaderFlags.None, WelronixTalkCommand.Version, body.Length, 0, body.Length, crc), body))
                {
                    Assert.Equal(new byte[] { 0xCB, 0xBF }, Read(s, 2)); // answered in v1
                    RTHeader h = RTHeaderHelper.ReadHeaderV1(Read(s, 30));
                    Assert.Equal(WelronixTalkCommand.Version, h.Command);
                    var reply = (Hashtable)SerializeHelper.DeSerializeObject(Read(s, h.Size), 0, h.Size);
                    Assert.Equal("5.0.0.0", reply["ver"]);
                }
                Assert.True(Closed(Raw(server, RTHeaderHelper.CreateHeader(1, RTHeaderFlags.None, WelronixTalkCommand.Version, body.Length, 0, body.Length, crc + 1, 1, 2, 3, 4), body)));
                Assert.True(Closed(Raw(server, null, new byte[] { 0, 0 })));
            }

            byte[] v2 = RTHeaderHelper.WriteHeader(RTHeaderHelper.CreateHeader(7, RTHeaderFlags.Compression, WelronixTalkCommand.Message, 10, 20, 30, 99, 1, 2, 3, 4));
            Assert.Equal(56, v2.Length);
            var back = (RTHeaderV2)RTHeaderHelper.ReadHeaderV2(v2.Skip(2).ToArray());
            Assert.Equal(new object[] { 7L, RTHeaderFlags.Compression, WelronixTalkCommand.Message, 10, 20, 30, 99u, 1, 2L, 3UL, 4 },
                         new object[] { back.TransportId, back.Flags, back.Command, back.Size, back.Offset, back.TotalSize, back.TotalChecksum, back.RealPort, back.RealIp, back.Domain, back.ClientType });
            v2[2 + 18] = 21; // the chunk would end past the total size
            Assert.Null(RTHeaderHelper.ReadHeaderV2(v2.Skip(2).ToArray()));
        }

        private static Socket Raw(LoopbackSdmServer server, RTHeader h, byte[] body)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 15000 };
            s.Connect(IPAddress.Loopback, server.Port);
            if (h != null) s.Send(RTHeaderHelper.WriteHeader(h));
            s.Send(body);
            return s;
        }

        private static byte[] Read(Socket s, int n)
        {
            var b = new byte[n];
            for (int read = 0; read < n;) read += s.Receive(b, read, n - read, SocketFlags.None);
            return b;
        }

        private static bool Closed(Socket s)
        {
            using (s)
            {
                try { return s.Receive(new byte[1]) == 0; }
                catch (SocketException e) { return e.SocketErrorCode != SocketError.TimedOut; }
            }
        }

        [Fact]
        public void ThePoolHandsOutReusesAndReleasesLoggedInConnections()
        {
            using (var server = new LoopbackSdmServer())
            {
                var pool = RemoteConnectionManager.Create(new Logger("pool", false, false), "test", "5.0.0.0", ClientType.Manager,
                                                          "127.0.0.1", server.Port, "jdoe", "secret", SecurityMode.None);
                Connection c = pool.GetConnection("ACME");
                Assert.True(c.IsLoggedIn());
                Assert.Same(c, pool["acme"]);
                Assert.Contains(server.Requests, q => q.StartsWith("addeventlisteners") && q.Contains("Alerts") && q.Contains("System"));
                RemoteResult r;
                Assert.Same(c, pool.CreateConnection("acme", "acme", "jdoe", "secret", null, null, null, out r));
                Assert.Equal(RemoteResult.Exists, r);

                c.Close("gone");
                Connection next = null;
                Assert.True(WaitFor(() => (next = pool.GetConnection("acme")) != c));
                Assert.True(next.IsLoggedIn());
                pool.Release();
                Assert.False(next.Connected);
            }
        }

        [Fact]
        public void EventLogAndConnectionInfoListenersGetWhatTheServerSends()
        {
            using (var server = new LoopbackSdmServer { InvalidDevices = new[] { "D9" } })
            {
                var listener = new Recorder();
                RemoteResult r;
                Connection c = Open(server, "secret", out r, x =>
                {
                    x.RegisterConnectionInfoListener(listener);
                    x.RegisterListener(listener, EventGroup.System);
                });
                Assert.Equal(RemoteResult.Ok, c.AddEventListener(EventGroup.System));
                Assert.Equal(RemoteResult.Ok, c.AddLogListener("system", 3));
                server.Last.SendEvent(new SystemEvent(SystemEvents.DomainStatus, "acme", (long)DomainStatus.Disabled, "disabled"));
                server.Last.Push("logentry", "<log name=\"system\">started</log>");

                Assert.True(WaitFor(() => listener.Events.Count == 1 && listener.Messages.Any(m => m.Method == "logentry")
                                          && listener.Infos.Contains(ConnectionInfoEvent.InvalidDeviceSession)));
                Assert.Equal(DomainStatus.Disabled, c.DomainObj.Status);
                Assert.Contains(ConnectionInfoEvent.Connected, listener.Infos);
                Assert.Equal(new[] { "D9" }, c.GetIvalidDeviceList());
                Assert.Contains(server.Requests, q => q.StartsWith("addeventlistener <payload><eventlistener group=\"System\""));
                Assert.Contains(server.Requests, q => q.StartsWith("addloglistener <payload><loglistener name=\"system\" types=\"3\""));
                c.Close("done");
                Assert.True(WaitFor(() => listener.Infos.Contains(ConnectionInfoEvent.Disconnected)));
            }
        }

        private class Recorder : IMessageCallback, IConnectionInfo
        {
            public readonly ConcurrentQueue<IEvent> Events = new ConcurrentQueue<IEvent>();
            public readonly ConcurrentQueue<IMessage> Messages = new ConcurrentQueue<IMessage>();
            public readonly ConcurrentQueue<ConnectionInfoEvent> Infos = new ConcurrentQueue<ConnectionInfoEvent>();
            public void OnMessage(IDeviceSession ds, IMessage m) { Messages.Enqueue(m); }
            public void OnEvent(IEvent e) { Events.Enqueue(e); }
            public void OnConnectionInfoEvent(Connection c, ConnectionInfoEvent e) { Infos.Enqueue(e); }
        }

        [Fact]
        public void AProxySocketTunnelCarriesBytesBothWays()
        {
            using (var server = new LoopbackSdmServer())
            {
                var far = new TcpListener(IPAddress.Loopback, 0);
                far.Start();
                Task<string> farEnd = Task.Run(() =>
                {
                    using (Socket s = far.AcceptSocket())
                    {
                        var b = new byte[16];
                        int n = s.Receive(b);
                        s.Send(Encoding.ASCII.GetBytes("pong"));
                        return Encoding.ASCII.GetString(b, 0, n);
                    }
                });
                RemoteResult r;
                Connection c = Open(server, "secret", out r);
                int local = TestPaths.FreePort();
                string error;
                long id = c.CreateProxySocket(c, "127.0.0.1", ((IPEndPoint)far.LocalEndpoint).Port, local, out error);
                Assert.True(id > 0, error);
                using (var client = new TcpClient("127.0.0.1", local))
                {
                    client.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    var b = new byte[4];
                    client.ReceiveTimeout = 15000;
                    for (int read = 0; read < 4;) read += client.GetStream().Read(b, read, 4 - read);
                    Assert.Equal("pong", Encoding.ASCII.GetString(b));
                }
                Assert.Equal("ping", farEnd.Result);
                c.CloseProxySocket(id);
                c.Close("done");
                far.Stop();
            }
        }
    }
}
