using System;
using System.Collections;
using Welronix.Remote.Session;
using Welronix.Serialization;

namespace Welronix.Remote
{
    /// <summary>
    /// One WelronixTalk transport: a command and its named objects, stamped with the sender's
    /// domain hash, client type and real address. The objects travel as one serialized Hashtable.
    /// </summary>
    public class WelronixTalkTransport
    {
        private Hashtable args;

        public WelronixTalkTransport(WelronixTalkCommand command, ulong domain, ClientType clientType, long ip, int port)
            : this(command, null, domain, clientType, ip, port)
        {
        }

        public WelronixTalkTransport(WelronixTalkCommand command, Hashtable args, ulong domain, ClientType clientType, long ip, int port)
        {
            this.Command = command;
            this.args = args ?? new Hashtable();
            this.Domain = domain;
            this.ClientType = clientType;
            this.IPAddress = ip;
            this.Port = port;
        }

        public WelronixTalkCommand Command { get; private set; }

        public ulong Domain { get; private set; }

        public ClientType ClientType { get; private set; }

        public long IPAddress { get; private set; }

        public int Port { get; private set; }

        public void AddObject(string key, object value)
        {
            this.args[key] = value;
        }

        public object GetObject(string key)
        {
            return this.args[key];
        }

        public bool HasKey(string key)
        {
            return this.args.ContainsKey(key);
        }

        /// <summary>
        /// The serialized objects, or null when the transport carries none (it is then sent
        /// header-only).
        /// </summary>
        public byte[] GetTramsportBuffer()
        {
            return this.args.Count > 0 ? SerializeHelper.SerializeObject(this.args) : null;
        }
    }
}
