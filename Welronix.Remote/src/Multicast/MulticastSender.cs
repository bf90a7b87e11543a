/*
 * Sends UDP datagrams to an IPv4 multicast group and port. The static Create overloads fill in the
 * group, port, TTL and outgoing interface address, and resolve a default interface address from
 * the host's DNS entries when none was given. No socket exists until the first Send. CreateMEP
 * then builds it lazily under mepLock and keeps it in multicastEndpoint together with the
 * destination endpoint. Any send failure clears that field so the next Send builds a fresh one,
 * and Close drops the group membership and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using Welronix.Log;
using System.Linq;

namespace Welronix.Remote.Multicast
{
    /// <summary>
    /// Pairs the destination group endpoint with the socket that sends to it, so both are created,
    /// stored and discarded together.
    /// </summary>
    public class MulticastEP
    {
        public MulticastEP(IPEndPoint ep, Socket s)
        {
            BroadcastEndpoint = ep;
            Socket = s;
        }

        public IPEndPoint BroadcastEndpoint { get; set; }
        public Socket Socket { get; set; }
    }

    public class MulticastSender
    {
        private Logger log;
        public IPAddress MulticastAddress { get; set; }
        public int MulticastPort { get; set; }
        public IPAddress LocalAddress { get; set; }
        public bool ReuseAddress { get; set; }
        public int TimeToLive { get; set; }


        /// <summary>
        /// Guards multicastEndpoint in Send, so concurrent senders build at most one endpoint and
        /// never send through one that is being cleared.
        /// </summary>
        private object mepLock = new object();
        private MulticastEP multicastEndpoint = null;

        private MulticastSender(Logger log)
        {
            this.log = log;
            LocalAddress = null;
            MulticastAddress = null;
            // 255 is the largest IPv4 TTL value; the Create overloads also pass it when no ttl is
            // given.
            TimeToLive = 255;
        }

        public MulticastSender(Logger log, IPAddress groupAddress, int port)
            : this(log)
        {
            MulticastAddress = groupAddress;
            MulticastPort = port;
        }

        /// <summary>
        /// The overloads chain: no ttl becomes 255, and no local address becomes null, which Create
        /// then resolves from DNS.
        /// </summary>
        public static MulticastSender Create(Logger log, IPAddress groupAddress, int port)
        {
            return Create(log, groupAddress, port, 255);
        }

        public static MulticastSender Create(Logger log, IPAddress groupAddress, int port, int ttl)
        {
            return Create(log, groupAddress, port, ttl, null);
        }

        public static MulticastSender Create(Logger log, IPAddress groupAddress, int port, int ttl, IPAddress localAddress)
        {
            MulticastSender mcr = new MulticastSender(log, groupAddress, port);
            if (localAddress != null)
                mcr.LocalAddress = localAddress;
            mcr.ReuseAddress = true;
            mcr.TimeToLive = ttl;
            mcr.Create();
            return mcr;
        }

        private void Create()
        {
            try
            {
                if (LocalAddress == null)
                {
                    // Takes the first IPv4 address the host name resolves to; if there is none,
                    // LocalAddress stays null.
                    foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()).Where(i => i.AddressFamily == AddressFamily.InterNetwork))
                    {
                        log.Info("MulticastSender.Create", "Local broadcast address not specified - using default, ip=" + ip.ToString());
                        LocalAddress = ip;
                        break;
                    }
                }
            }
            catch (SocketException ex)
            {
                // DNS lookups report failures as SocketException, which is logged and rethrown so
                // that the static Create overload fails too.
                log.Info("MulticastSender.Create", String.Format("Exception occurred when creating multicast socket: {0}", ex.Message));
                throw;
            }

        }

        /// <summary>
        /// Keeps adapters that are up, support multicast, list at least one multicast address and
        /// have IPv4 properties.
        /// </summary>
        private List<NetworkInterface> GetMulticatsInterfaces()
        {
            List<NetworkInterface> multicastIntfs = new List<NetworkInterface>();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                if ((properties.MulticastAddresses.Any())            // non-null adapter addresses
                    && (adapter.SupportsMulticast)          // multicast is meaningless for this type of connection
                    && (OperationalStatus.Up == adapter.OperationalStatus))  // this adapter is off or not connected
                {
                    IPv4InterfaceProperties p = adapter.GetIPProperties().GetIPv4Properties();
                    if (null != p)  // IPv4 is not configured on this adapter
                    {
                        multicastIntfs.Add(adapter);
                    }
                }
            }
            return multicastIntfs;
        }

        /// <summary>
        /// Sends the buffer to the multicast address
        /// </summary>
        public void Send(byte[] buffer)
        {
            try
            {
                lock (mepLock)
                {
                    // CreateMEP returns false when no endpoint exists and building one failed. The
                    // buffer is then dropped, and the failure is only logged by CreateMEP.
                    if (CreateMEP())
                        multicastEndpoint.Socket.SendTo(buffer, multicastEndpoint.BroadcastEndpoint);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so callers never see a failed send; clearing the
                // endpoint makes the next call rebuild the socket.
                log.Exception("MulticastSender.Send", ex.ToString());
                lock (mepLock)
                    multicastEndpoint = null;
            }
        }

        private bool CreateMEP()
        {
            bool localReturnValue = false;
            Socket socket = null;
            try
            {
                // An existing endpoint is reused as is; only a null one leads to a new socket.
                localReturnValue = multicastEndpoint != null;
                if (!localReturnValue)
                {

                    log.Info("MulticastSender.CreateEP", "Creating Multicast Endpoint, address=" + MulticastAddress + " port=" + MulticastPort + " localaddress=" + LocalAddress.ToString() + " TTL=" + TimeToLive);
                    IPEndPoint targEp = new IPEndPoint(MulticastAddress, MulticastPort);
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // The TTL limits how many router hops the datagrams may cross.
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, TimeToLive);

                    // For IPv4 this option takes the local address bytes and selects the interface
                    // that outgoing datagrams leave by.
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, LocalAddress.GetAddressBytes());
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, ReuseAddress);
                    // Loopback lets receivers on this same host get the datagrams too.
                    socket.MulticastLoopback = true;

                    // Bind to any address, random port.
                    socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                    // Joins the group on LocalAddress, in addition to setting it as the outgoing
                    // interface above; joining must happen after Bind.
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastAddress, LocalAddress));
                    multicastEndpoint = new MulticastEP(targEp, socket);
                    localReturnValue = true;
                }
            }
            catch (Exception ex)
            {
                log.Exception("MulticastSender.CreateEP", ex.ToString());
                // The half-configured socket is disposed so a failed build leaves nothing open.
                // multicastEndpoint stays null and the next Send retries.
                if (socket != null)
                    socket.Dispose();
                multicastEndpoint = null;
            }

            return localReturnValue;
        }

        public void Close()
        {
            if (multicastEndpoint != null)
            {
                // Membership is dropped with the same group and local address it was joined with
                // in CreateMEP.
                multicastEndpoint.Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(MulticastAddress, LocalAddress));
                multicastEndpoint.Socket.Close();
                multicastEndpoint = null;
            }
        }


    }


}
