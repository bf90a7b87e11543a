/*
 * Holds the settings for one remote connection: instance name, server address and port, domain,
 * security mode, user credentials, optional proxy settings and an encryption switch.
 */
using System;
using Welronix.Net;

namespace Welronix.Remote
{
    public class ConnectionInfo
    {
        public string InstanceName;

        public string Domain;

        public SecurityMode Mode;

        public string ServerAddress;

        public int Serverport;

        public string UserName;

        public string UserKey;

        public bool UseProxy;

        public string ProxyHost;

        /// <summary>
        /// Proxy defaults are port 443 and the HTTP proxy type; the constructors leave these and
        /// the other proxy fields unchanged.
        /// </summary>
        public int ProxyPort = 443;

        public string ProxyPassword;

        public string ProxyUser;

        public ProxyType ProxyProtocol = ProxyType.HTTP;

        public DateTime Connected = DateTime.MinValue;

        public bool UseEncryption;

        public ConnectionInfo() { }

        public ConnectionInfo(string instanceName, string host, int port, string domain, SecurityMode mode, string userName, string userKey) : this()
        {
            this.InstanceName = instanceName;
            this.ServerAddress = host;
            this.Serverport = port;
            this.Domain = domain;
            this.Mode = mode;
            this.UserName = userName;
            this.UserKey = userKey;
        }
    }

}
