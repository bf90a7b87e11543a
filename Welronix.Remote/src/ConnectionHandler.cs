/*
 * Listens on a UDP port on a background thread for heartbeat datagrams, parses them and forwards
 * the matching ones to the callback. Start runs Listen on a new thread, which binds the socket and
 * loops on receives while the listening flag is set. Release clears the flag and closes the
 * socket, which unblocks the pending receive and ends the loop through the outer catch. Packets
 * are filtered by instance name and, when UseCluster is set, by cluster hash before OnHeartbeat is
 * called. The flag and socket are shared between the caller's thread and the listener thread
 * without locks.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

using Welronix.Log;
using Welronix.Common;
using Welronix.Util;

namespace Welronix.Remote
{
    /// <summary>
    /// Creates a listener thread that monitors any heartbeat traffic using UDP protocol.
    /// Any heartbeat messages received will call <see cref="IConnectionHandlerCallback"/>.
    /// </summary>
    public class ConnectionHandler
    {
        private Logger log;
        private IConnectionHandlerCallback cb;
        private string instanceName;
        private string clusterName;
        private int udpPort;
        private bool useCluster;
        /// <summary>
        /// Created by Listen on the listener thread and closed by Release on the caller's thread.
        /// </summary>
        private Socket soUdp;
        private bool listening = false;
        private Thread listener;

        /// <summary>
        /// Socket and thread for receiving node heartbeat messages.
        /// </summary>
        public ConnectionHandler(int udpPort, IConnectionHandlerCallback cb, string clusterName,  string instanceName, Logger log)
        {
            this.udpPort = udpPort;
            this.cb = cb;
            this.instanceName = instanceName;
            this.clusterName = clusterName;
            this.log = log;
        }


        /// <summary>
        /// Start the connection handlers listener thread.
        /// </summary>
        public void Start(){
            // A second Start while a thread exists does nothing; after Release nulls the field,
            // Start creates a fresh thread.
            if (listener == null){
                listener = new Thread(Listen);
                listener.Name = "Connection Handler";
                listener.Start();
            }
        }

        /// <summary>
        /// Terminates listener thread.
        /// </summary>
        public void Release()
        {
            if (listener != null)
            {
                // Clearing the flag alone cannot stop a ReceiveFrom that is already blocked, so
                // the socket is also closed to break it out.
                listening = false;
                try
                {
                    if (log != null) log.Info("ConnectionHandler.Release", "Terminating listener");
                    if (soUdp != null)
                        soUdp.Close();
                }
                catch (Exception e)
                {
                    if (log != null) log.Exception("ConnectionHandler.Release", "When closing listenerthread: " + e.Message);
                }
                listener = null;
            }
        }

        /// <summary>
        /// True if thread is listening to udp port.
        /// </summary>
        public bool Listening
        {
            get { return this.listening; }
        }

        private void Listen()
        {
            // Set by the new thread itself, so Listening can still read false briefly after Start
            // returns.
            listening = true;

            try
            {
                soUdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Lets this socket bind a local address and port that another socket is already
                // bound to.
                soUdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                // The host string is parsed as an IP address; if Parse or Bind throws, the outer
                // catch logs it and the thread ends without listening.
                IPEndPoint endp = new IPEndPoint(IPAddress.Parse(TCPUtil.GetDefaultHost()), udpPort);
                soUdp.Bind(endp);
                char[] sep = new char[] { '#' };
                char[] sep2 = new char[] { ':' };
                while (listening)
                {
                    Byte[] buffer = new Byte[4096];
                    EndPoint endpTmp = new IPEndPoint(IPAddress.Any, udpPort);
                    soUdp.ReceiveFrom(buffer, ref endpTmp);
                    // The whole buffer is decoded, not just the received byte count, so the text
                    // ends with NUL characters from unused bytes.
                    string strBuff = Encoding.ASCII.GetString(buffer);
              
                    try
                    {
                    if (cb != null)
                    {
                        var data = strBuff.Split(sep);
                        // A heartbeat needs at least the prefix, the instance and host:port;
                        // shorter or foreign messages are ignored without logging.
                        if (data != null && data.Length > 2)
                        {                            
                            if (data[0].Equals("welronix", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // welronix#instance#host:port[#cluster_hash#host_hashes#cluster_size#host_size]
                                var ihost = StringUtil.Trim(data[1], '\0');
                                // A null or empty instanceName, or "all", accepts every sender;
                                // otherwise the sender's instance must match it, ignoring case.
                                if (!StringUtil.HasContent(instanceName) || instanceName.Equals("all", StringComparison.CurrentCultureIgnoreCase) || ihost.Equals(instanceName, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    var dt = data[2].Split(sep2); // ip:port

                                    if (dt != null && dt.Length > 1)
                                    {
                                        var theip = dt[0];
                                        // A non-numeric port throws into the inner catch, which
                                        // logs the message and keeps the loop running.
                                        var theport = int.Parse(dt[1]);
                                        string[] domains = null;
                                        int clustersize = 0, hostsize = 0;
                                        string clusterhash = null;
                                
                                        // Cluster fields are read only when clustering is on,
                                        // there are at least seven fields and the hash field is
                                        // non-empty; otherwise they stay null and zero.
                                        if (useCluster && data.Length > 6 && StringUtil.HasContent(data[3]))
                                        {
                                            clusterhash = data[3];
                                            var domainList = data[4];
                                            clustersize = int.Parse(data[5]);
                                            hostsize = int.Parse(data[6]);

                                            domains = domainList.Split(',');
                                        }

                                        // With UseCluster on, a heartbeat lacking cluster fields
                                        // keeps a null hash and is dropped; with it off, every
                                        // heartbeat that passed the instance filter is forwarded.
                                        if (!useCluster || ((clusterhash != null && clusterName != null && clusterName.Equals(clusterhash, StringComparison.CurrentCultureIgnoreCase))))
                                        {
                                            cb.OnHeartbeat(clusterhash, ihost, theip, theport, domains, clustersize, hostsize);
                                        }
                                    }
                                    else
                                    {
                                        if (log != null) log.Error(GetType().Name + ".Listen", "Got heartbeat but host invalid, message=" + strBuff);
                                    }
                                }
                                else
                                {
                                    if (log != null) log.Debug(GetType().Name + ".Listen", "Got heartbeat, instance=" + data[1] + " message=" + strBuff);
                                }
                            }
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        if (log != null) log.Error(GetType().Name + ".Listen", "Invalid heartbeat message=" + strBuff + " error=" + ex.Message);
                    }
                    
                } // end while listening
                
            }
            catch (Exception e)
            {
                if (log != null) log.Exception("ConnectionHandler.Listen", e.ToString());
            }
            // Reached whether the loop ended normally or by exception, so Listening always turns
            // false when the thread finishes.
            listening = false;

            if (log != null) log.Info("ConnectionHandler.Listen", "Listener terminated");
        }


        /// <summary>
        /// Whether or not heartbeats must match the cluster name.
        /// </summary>
        public bool UseCluster
        {
            get { return useCluster; }
            set { useCluster = value; }
        }
    } // end class ConnectionHandler
}
