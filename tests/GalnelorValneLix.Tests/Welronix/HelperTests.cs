using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Welronix.Checksum;
using Welronix.Net;
using Welronix.Util;
using Xunit;

namespace GalnelorValneLix.Tests.Welronix
{
    /// <summary>Sockets through an HTTP proxy on loopback, and the small helpers.</summary>
    public class HelperTests
    {
        [Fact]
        public void ProxySocketTunnelsThroughAnHttpProxyAndNoBlockSocketCarriesTheData()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            int port = ((IPEndPoint)proxy.LocalEndpoint).Port;
            Task<string> server = Task.Run(() =>
            {
                using (Socket s = proxy.AcceptSocket())
                {
                    var buf = new byte[1024];
                    string request = "";
                    while (!request.EndsWith("\r\n\r\n"))
                        request += Encoding.ASCII.GetString(buf, 0, s.Receive(buf));
                    s.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    int n = s.Receive(buf);
                    s.Send(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(buf, 0, n)));
                    return request;
                }
            });

            var socket = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp,
                new ProxyInfo("127.0.0.1", port, ProxyType.Http, "user", "pw"));
            socket.Connect(new IPEndPoint(IPAddress.Loopback, 9443));
            NoBlockSocket client = NoBlockSocket.Create(socket);
            client.Send(Encoding.ASCII.GetBytes("ping"), 0, 4, SocketFlags.None);
            var reply = new byte[64];
            int read = client.Receive(reply, 0, reply.Length, SocketFlags.None);
            client.Close();
            proxy.Stop();

            Assert.Equal("echo:ping", Encoding.ASCII.GetString(reply, 0, read));
            Assert.StartsWith("CONNECT 127.0.0.1:9443 HTTP/", server.Result);
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pw")), server.Result);
        }

        [Fact]
        public void ProxySocketConnectsThroughASocks5ProxyByDomainName()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Task<string> server = Task.Run(() =>
            {
                using (Socket s = proxy.AcceptSocket())
                {
                    var buf = new byte[1024];
                    s.Receive(buf);
                    s.Send(new byte[] { 5, 0 });
                    s.Receive(buf);
                    string domain = Encoding.ASCII.GetString(buf, 5, buf[4]);
                    s.Send(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0x24, 0xE3 });
                    int n = s.Receive(buf);
                    s.Send(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(buf, 0, n)));
                    return domain;
                }
            });

            var socket = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp,
                new ProxyInfo("127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port, ProxyType.Socks5) { Domain = "sdm.example" });
            socket.ReceiveTimeout = 5000;
            socket.Connect(new IPEndPoint(IPAddress.Loopback, 9443));
            socket.Send(Encoding.ASCII.GetBytes("ping"));
            var reply = new byte[64];
            int read = socket.Receive(reply);
            socket.Close();
            proxy.Stop();

            Assert.Equal("echo:ping", Encoding.ASCII.GetString(reply, 0, read));
            Assert.Equal("sdm.example", server.Result);
        }

        [Fact]
        public void ProxyRefusalIsReportedWithItsStatus()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            Task.Run(() =>
            {
                using (Socket s = proxy.AcceptSocket())
                {
                    s.Receive(new byte[1024]);
                    s.Send(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\n\r\n"));
                }
            });
            var socket = new ProxySocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp,
                new ProxyInfo("127.0.0.1", ((IPEndPoint)proxy.LocalEndpoint).Port, ProxyType.Http));
            var e = Assert.Throws<ProxyException>(() => socket.Connect(new IPEndPoint(IPAddress.Loopback, 9443)));
            proxy.Stop();
            Assert.Equal(407, e.ErrorCode);
        }

        [Fact]
        public void HashCodecPinVersionAndDateHelpers()
        {
            Assert.Equal(0xCBF43926u, Crc32.GetStringCRC32("123456789", Encoding.ASCII));
            Assert.Equal(Sha256.GetUInt64HashCode("abc"), unchecked((ulong)Sha256.GetUInt64HashCodeAsInt64("abc")));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5.GetMD5("abc", Encoding.ASCII).ToLower());

            Assert.Equal(0x0102030405060708UL, Codec.UInt64FromByteArray(Codec.ByteArrayFromUInt64(0x0102030405060708UL)));
            Assert.Equal(new byte[] { 0xDE, 0xAD }, Codec.ByteArrayFromHexString(Codec.HexStringFromBinary(new byte[] { 0xDE, 0xAD })));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), Codec.DateTimeFromUnixTime(Codec.DateTimeToUnixTime(new DateTime(2020, 1, 2, 3, 4, 5))));

            string pin = PinUtil.CreatePin(64);
            Assert.Equal(64, pin.Length);
            Assert.DoesNotContain(pin, c => "IO01".IndexOf(c) >= 0 || !char.IsLetterOrDigit(c));

            Assert.True(VersionUtil.Compare("5.2.10", "5.2.9") > 0);
            Assert.Equal(0, VersionUtil.Compare("5.2.1.7", "5.2.1.9"));
            Assert.Equal("5.2.1", VersionUtil.ToString(new Version(5, 2, 1, 7), VersionUtil.VersionOption.Default));

            Assert.Equal(new DateTime(2020, 1, 2, 4, 0, 0), DateTimeUtil.Round(new DateTime(2020, 1, 2, 3, 30, 0), DateTimeUtil.RoundTo.Hour));
            Assert.Equal(new DateTime(2020, 1, 2, 23, 59, 59), DateTimeUtil.RoundToEndOfDay(new DateTime(2020, 1, 2, 8, 0, 0)));

            // Two pairs whose hash codes collide are still different pairs.
            var zero = new global::Welronix.Collection.Pair<string, object>("k", 0L);
            var other = new global::Welronix.Collection.Pair<string, object>("k", 0x100000001L);
            Assert.False(Compare.Equals(zero, other));
            Assert.False(Compare.Equals(new[] { zero }, new[] { other }));
            Assert.True(Compare.Equals(new[] { zero, other }, new[] { other, new global::Welronix.Collection.Pair<string, object>("k", 0L) }));
        }
    }
}
