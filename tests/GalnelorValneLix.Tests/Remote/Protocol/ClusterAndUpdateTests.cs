using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Welronix.Log;
using Welronix.Remote;
using Welronix.Remote.Cluster;
using Welronix.Remote.Event;
using Welronix.Remote.Multicast;
using Welronix.Remote.Session;
using Welronix.Remote.Update;
using Welronix.Util;
using Xunit;

namespace GalnelorValneLix.Tests.Remote.Protocol
{
    /// <summary>Cluster heartbeats and the client update, both over loopback.</summary>
    public class ClusterAndUpdateTests
    {
        private static readonly Logger Log = new Logger("cluster", false, false);

        [Fact]
        public void ConnectionHandlerAndClusterClientTakeTheirHeartbeats()
        {
            int udp = TestPaths.FreePort();
            var beats = new ConcurrentQueue<string>();
            var handler = new ConnectionHandler(udp, new Recorder(beats), "c1", "all", Log) { UseCluster = true };
            handler.Start();
            using (var sender = new UdpClient())
            {
                Assert.True(ProtocolTests.WaitFor(() =>
                {
                    foreach (string beat in new[] { "welronix#srv3#127.0.0.1:11002#c1", "welronix#srv2#127.0.0.1:11001#c2#d9#1#1", "welronix#srv1#127.0.0.1:11000#c1#acme,beta#3#4" })
                        sender.Send(Encoding.ASCII.GetBytes(beat), beat.Length, "127.0.0.1", udp);
                    return beats.Count > 0;
                }));
            }
            handler.Release();
            Assert.Equal("c1 srv1 127.0.0.1:11000 acme,beta 3 4", beats.Distinct().Single());

            using (var server = new LoopbackSdmServer())
            {
                int port = TestPaths.FreePort();
                Settings settings = new XmlSettings("ClusterTest", false, false);
                settings.SetString("ClusterName", "c1");
                settings.SetString("HeartbeatGroupAddress", "239.255.42.99");
                settings.SetInt("HeartbeatPort", port);
                settings.SetString("UserName", server.User);
                settings.SetString("UserKey", server.Key);
                var recorder = new Recorder(beats);
                ClusterClient client = ClusterClient.Create(Log, settings, settings, recorder, recorder, ClusterClientOption.AutoConnect, "test", "5.0.0.0", ClientType.Manager, 1);
                client.Start();
                MulticastSender heartbeat = MulticastSender.Create(Log, IPAddress.Parse("239.255.42.99"), port, 1, IPAddress.Loopback);
                string xml = "<welronix cluster=\"c1\" cmt=\"Heartbeat\" ct=\"Server\"><instance>srv1</instance><id>42</id><heartbeat>1000</heartbeat>"
                             + "<host><address>127.0.0.1</address><port>" + server.Port + "</port></host><domains>" + LoopbackSdmServer.DomainXml("acme") + LoopbackSdmServer.DomainXml("Beta") + "</domains></welronix>";
                bool connected = ProtocolTests.WaitFor(() =>
                {
                    heartbeat.Send(Encoding.UTF8.GetBytes(xml));
                    Thread.Sleep(250);
                    return recorder.Cluster.Contains("Connected srv1") && recorder.Cluster.Contains("NewDomain srv1 acme") && recorder.Cluster.Contains("NewDomain srv1 beta");
                });
                ClusterServerInfo info = client.GetByDomain("acme");
                ClusterServerInfo beta = client.GetByDomain("beta");
                string[] domains = client.GetDomains().Select(d => d.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
                client.Release();
                heartbeat.Close();
                Assert.True(connected, string.Join(";", recorder.Cluster));
                Assert.Equal(ClusterServerInfoStatus.Connected, info.Status);
                Assert.Same(info, beta);
                Assert.Equal(new[] { "Beta", "acme" }, domains);
                Assert.True(info.Connection.IsLoggedIn());
                info.CloseConnection("done");
            }
        }

        private class Recorder : IConnectionHandlerCallback, IClusterClientCallback, IMessageCallbackEx
        {
            private readonly ConcurrentQueue<string> beats;
            public readonly ConcurrentQueue<string> Cluster = new ConcurrentQueue<string>();
            public Recorder(ConcurrentQueue<string> beats) { this.beats = beats; }
            public void OnHeartbeat(string cluster, string instance, string address, int port, string[] domains, int sessions, int devices)
            {
                beats.Enqueue(string.Format("{0} {1} {2}:{3} {4} {5} {6}", cluster, instance, address, port, string.Join(",", domains), sessions, devices));
            }
            public void OnClusterEvent(ClusterCallbackEvent cce, ClusterServerInfo ci) { Cluster.Enqueue(cce + " " + ci.Name); }
            public void OnClusterServerEvent(ClusterCallbackServerEvent cce, ClusterServerInfo ci, string domain) { Cluster.Enqueue(cce + " " + ci.Name + " " + domain); }
            public void OnClusterServiceEvent(ClusterCallbackServiceEvent cce, ClusterServiceInfo ci) { }
            public void OnClusterCommand(ClusterCommand cmd) { }
            public void OnClusterMessage(ClusterMessage msg) { }
            public void OnMasterChanged(bool master) { }
            public void OnMessage(Connection from, IDeviceSession ds, IMessage m) { }
            public void OnEvent(Connection from, IEvent e) { }
        }

        [Fact]
        public void UpdateHandlerDownloadsTheNewerVersionTheServerOffersAndStartsIt()
        {
            Process xvfb = null;
            if (Environment.GetEnvironmentVariable("DISPLAY") == null)
            {
                int display = 100 + Process.GetCurrentProcess().Id % 400;
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + display + " -nolisten tcp") { UseShellExecute = false });
                Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
                Assert.True(ProtocolTests.WaitFor(() => File.Exists("/tmp/.X11-unix/X" + display)));
            }
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Welronix", "Download");
            string installer = Path.Combine(Path.GetTempPath(), "WelronixUpdate.exe");
            var compiled = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = installer },
                "class U { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"/ran.txt\", \"ran\"); } }");
            Assert.False(compiled.Errors.HasErrors);

            int httpPort = TestPaths.FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            http.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = http.GetContext();
                        byte[] body = ctx.Request.Url.AbsolutePath.EndsWith("/version.txt") ? Encoding.ASCII.GetBytes("5.1.0.0 WelronixUpdate.exe") : File.ReadAllBytes(installer);
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                // The user: press OK once the download is done.
                ProtocolTests.WaitFor(() =>
                {
                    try
                    {
                        Form f = Application.OpenForms.OfType<UpdateHandlerForm>().FirstOrDefault();
                        return f != null && (bool)f.Invoke((Func<bool>)(() =>
                        {
                            var ok = (Button)f.AcceptButton;
                            if (ok.Enabled) ok.PerformClick();
                            return ok.Enabled;
                        }));
                    }
                    catch (Exception) { return false; }
                }, 30000);
            }) { IsBackground = true }.Start();

            try
            {
                using (var server = new LoopbackSdmServer { MasterUrl = "http://127.0.0.1:" + httpPort })
                {
                    var c = new Connection(Log, "test", "5.0.0.0", server.Domain, ClientType.Manager) { CheckForUpdates = true };
                    RemoteResult r = c.Login("127.0.0.1", server.Port, server.User, server.Key, true, new UpdateHandler(), null, "");
                    c.Close("done");
                    Assert.Equal(RemoteResult.Terminate, r);
                    Assert.True(ProtocolTests.WaitFor(() => File.Exists(Path.Combine(dir, "ran.txt"))));
                }
            }
            finally
            {
                http.Stop();
                File.Delete(Path.Combine(dir, "WelronixUpdate.exe"));
                File.Delete(Path.Combine(dir, "ran.txt"));
                File.Delete(installer);
                if (xvfb != null)
                {
                    xvfb.Kill();
                    Environment.SetEnvironmentVariable("DISPLAY", null);
                }
            }
        }
    }
}
