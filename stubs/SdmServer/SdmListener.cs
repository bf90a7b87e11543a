// Stand-in for the SDM server's listener: accepts WelronixTalk clients on a loopback port.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Welronix.Log;

namespace SdmServer
{
    public class SdmListener : IDisposable
    {
        private readonly TcpListener listener;
        private readonly SdmData data;
        private readonly List<SdmConnection> connections = new List<SdmConnection>();
        private readonly Logger log = new Logger("SdmServer", false, false);

        /// <summary>Listens on 127.0.0.1:port (0: any free port, see Port).</summary>
        public SdmListener(SdmData data, int port)
        {
            this.data = data;
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true, Name = "SdmServer accept" }.Start();
        }

        public int Port { get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; } }

        private void Accept()
        {
            SdmConnection.Accepting = this.data;
            long id = 0;
            try
            {
                while (true)
                {
                    Socket s = this.listener.AcceptSocket();
                    lock (this.connections)
                    {
                        this.connections.RemoveAll(c => !c.Connected);
                        this.connections.Add(new SdmConnection(s, new NetworkStream(s), this.log, ++id));
                    }
                }
            }
            catch (SocketException)
            {
                // Dispose stopped the listener.
            }
        }

        public void Dispose()
        {
            this.listener.Stop();
            lock (this.connections)
            {
                foreach (SdmConnection c in this.connections)
                {
                    c.Close("server stopped");
                }
            }
        }
    }
}
