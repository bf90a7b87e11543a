using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Welronix.Log;

namespace Welronix.Remote
{
    /// <summary>
    /// The local end of a tunnel through the server (Connection.CreateProxySocket): listens on a
    /// local port, hands what the local client sends to the callback (OnRead, numbered from 1) and
    /// writes what the server sends back to the local client in the order of its numbers (from 1).
    /// </summary>
    public class WelronixProxySocket
    {
        private readonly IWelronixProxySocketCallback callback;
        private readonly Logger log;
        private readonly SortedDictionary<long, byte[]> pending = new SortedDictionary<long, byte[]>();
        private readonly ManualResetEvent connected = new ManualResetEvent(false);
        private TcpListener listener;
        private Socket client;
        private long nextWriteSeq = 1;

        public WelronixProxySocket(IWelronixProxySocketCallback callback, Logger log)
        {
            this.callback = callback;
            this.log = log;
        }

        public long Id { get; set; }

        public void StartListen(string ip, int port)
        {
            this.listener = new TcpListener(IPAddress.Parse(ip), port);
            this.listener.Start();
            new Thread(this.Run) { IsBackground = true, Name = "WelronixProxySocket " + ip + ":" + port }.Start();
        }

        private void Run()
        {
            try
            {
                this.client = this.listener.AcceptSocket();
                this.listener.Stop();
                this.connected.Set();
                this.callback.OnConnect(this.Id);
                byte[] buffer = new byte[8192];
                long seq = 0;
                int n;
                while ((n = this.client.Receive(buffer)) > 0)
                {
                    byte[] data = new byte[n];
                    Buffer.BlockCopy(buffer, 0, data, 0, n);
                    this.callback.OnRead(this.Id, ++seq, data, n);
                }
            }
            catch (Exception e)
            {
                if (this.log != null)
                {
                    this.log.Debug("WelronixProxySocket.Run", "Closed, id=" + this.Id + " -> " + e.Message);
                }
            }
            this.callback.OnClose(this.Id);
        }

        public void Write(long seq, byte[] data, int length)
        {
            byte[] copy = new byte[length];
            Buffer.BlockCopy(data, 0, copy, 0, length);
            this.connected.WaitOne(30000);
            lock (this.pending)
            {
                this.pending[seq] = copy;
                byte[] next;
                while (this.client != null && this.pending.TryGetValue(this.nextWriteSeq, out next))
                {
                    this.pending.Remove(this.nextWriteSeq++);
                    this.client.Send(next);
                }
            }
        }

        public void Close()
        {
            try
            {
                this.listener.Stop();
                if (this.client != null)
                {
                    this.client.Close();
                }
            }
            catch (Exception) { }
        }
    }
}
