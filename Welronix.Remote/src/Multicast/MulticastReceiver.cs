using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;


using Welronix.Log;

namespace Welronix.Remote.Multicast
{
    /// <summary>
    /// Joins a multicast group on a UDP socket that is bound and joined in Create; the socket is
    /// then read with Receive.
    /// </summary>
    public class MulticastReceiver
    {
        private Logger log;
        public IPAddress MulticastAddress { get; set; }
        public int MulticastPort { get; set; }
        public IPAddress LocalAddress { get; set; }
        public IPAddress BindAddress { get; set; }
        public bool ReuseAddress { get; set; }
        public bool BindMembership { get; set; }
        public int TimeToLive { get; set; }

        private Socket listener;



        private MulticastReceiver(Logger log)
        {
            this.log = log;
            LocalAddress = null;
            BindAddress = null;
            MulticastAddress = null;
            // Stored but never applied to the socket here.
            TimeToLive = 255;
            BindMembership = true;
        }

        public MulticastReceiver(Logger log, IPAddress groupAddress, int port)
            : this(log)
        {
            MulticastAddress = groupAddress;
            MulticastPort = port;
        }

        /// <summary>
        /// Creates a receiver on a specified address without binding to a specfic local interface address.
        /// </summary>
        public static MulticastReceiver Create(Logger log, IPAddress groupAddress, int port)
        {
            return Create(log, groupAddress, port, null);
        }

        /// <summary>
        /// Creates a receiver on a specified address and binds the receiver to the specified interface address.
        /// An interface address must be specified. Can have several gives on the same multicast-group address on different interface addresses but same port.
        /// </summary>
        public static MulticastReceiver Create(Logger log, IPAddress groupAddress, int port, IPAddress interfaceAddress)
        {
            // Passing null for bindAddress means the socket binds to IPAddress.Any.
            return Create(log, groupAddress, port, interfaceAddress, null, true);
        }

        /// <summary>
        /// Creates a receiver on a specified address, bind to specified interface address and lets you decide whether to bind the receiver to a specified interface address.
        /// </summary>
        public static MulticastReceiver Create(Logger log, IPAddress groupAddress, int port, IPAddress interfaceAddress, IPAddress bindAddress, bool bindMembership)
        {
            MulticastReceiver mcr = new MulticastReceiver(log, groupAddress, port);
            if (interfaceAddress != null)
                mcr.LocalAddress = interfaceAddress;
            if (bindAddress != null)
                mcr.BindAddress = bindAddress;
            mcr.BindMembership = bindMembership;

            // ReuseAddress must be set before Create. That lets several receivers share one port,
            // for example one per interface on the same group.
            mcr.ReuseAddress = true;
            mcr.Create();
            return mcr;
        }

        private void Create()
        {
            log.Info("MulticastReceiver.Create", "Creating, multicastaddress=" + MulticastAddress + " multicastport=" + MulticastPort);
            try
            {
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // The option must be set before Bind, or it has no effect on the bind.
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, ReuseAddress);

                IPAddress localBindAddress = BindAddress == null ? IPAddress.Any : BindAddress;
                log.Info("MulticastReceiver.Create", "Binding the socket, address=" + localBindAddress.ToString() + " port=" + MulticastPort);
                listener.Bind(new IPEndPoint(localBindAddress, MulticastPort));

                IPAddress localAddress = LocalAddress == null ? IPAddress.Any : LocalAddress;
                if (BindMembership)
                {
                    log.Info("MulticastReceiver.Create", "Adding membership, multicast=" + MulticastAddress.ToString() + " local=" + localAddress.ToString());
                    // Joining must happen after Bind. Here the join goes out on the chosen
                    // interface, or on Any when LocalAddress is null.
                    listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastAddress, localAddress));
                }
                else
                {
                    log.Info("MulticastReceiver.Create", "Adding membership, multicast=" + MulticastAddress.ToString());
                    // Here the operating system picks the interface for the join.
                    listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastAddress));
                }

            }
            catch (SocketException ex)
            {
                log.Info("MulticastReceiver.Create", String.Format("Exception occurred when creating multicast socket: {0}", ex.Message));
                throw;
            }

        }

        /// <summary>
        /// Lists adapters that are up, support multicast, have multicast addresses and have IPv4
        /// configured.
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

        public int Receive(byte[] buffer)
        {
            if (LocalAddress != null)
            {
                // The endpoint is overwritten with the sender's address; the source address is
                // discarded.
                EndPoint receivEP = new IPEndPoint(LocalAddress, 0);
                return listener.ReceiveFrom(buffer, ref receivEP);
            }
            else
            {
                return listener.Receive(buffer);
            }
        }

        /// <summary>
        /// Drops membership on the interface that was joined. Every error is
        /// swallowed, so Close can always be called.
        /// </summary>
        public void Close()
        {
            try
            {
                if (listener != null)
                {
                    try
                    {
                        listener.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, BindMembership ? new MulticastOption(MulticastAddress, LocalAddress == null ? IPAddress.Any : LocalAddress) : new MulticastOption(MulticastAddress));
                    }
                    catch (SocketException)
                    { }
                    listener.Close();
                    listener = null;
                }
            }
            catch (Exception)
            { }
        }
    }
}
