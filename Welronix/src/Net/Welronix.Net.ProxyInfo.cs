/*
 * Holds the settings for reaching a server through a proxy: address, port, credentials, proxy
 * type, command, authentication mode and a few HTTP fields. The two shorter constructors chain to
 * the full one, which stores the values and derives the command from the type and the
 * authentication mode from the user name. After construction each field can be changed through its
 * property, and UserName is the only setter that also updates another field.
 */
using System;

namespace Welronix.Net {
    public class ProxyInfo {
        private string host;
        /// <summary>
        /// The 1080 default is always overwritten, since every constructor takes a port.
        /// </summary>
        private int port = 1080;
        private string userName;
        private string password;
        private string httpVersion = "1.0";
        private string domain;
        private string userAgent;
        private ProxyType proxyType;
        private ProxyCommand proxyCommand;
        private ProxyAuth proxyAuth;
        private bool enabled = true;

        public ProxyInfo(string host, int port, ProxyType proxyType, ProxyCommand proxyCommand, string userName, string password) {
            this.host = host;
            this.port = port;
            this.proxyType = proxyType;
            this.password = password;

            // HTTP proxies get Connect whatever command was passed; the Type and Command setters
            // don't reapply this rule, so changing Type later leaves the command as it was.
            if (proxyType == ProxyType.Http) {
                this.proxyCommand = ProxyCommand.Connect;
            } else {
                this.proxyCommand = proxyCommand;
            }

            // Assigned through the property rather than the field so that Authentication is
            // derived here.
            this.UserName = userName;
        }
        /// <summary>
        /// Passes Stream as the command, which the full constructor turns into Connect when the
        /// type is Http.
        /// </summary>
        public ProxyInfo(string host, int port, ProxyType proxyType, string userName, string password) :
            this(host, port, proxyType, ProxyCommand.Stream, userName, password) {
        }
        public ProxyInfo(string host, int port, ProxyType proxyType) :
            this(host, port, proxyType, ProxyCommand.Stream, null, null) {
        }

        /// <summary>
        /// Gives only the proxy type name, e.g. "Http", without host or port.
        /// </summary>
        public override string ToString() {
            return this.proxyType.ToString();
        }

        public string Host {
            get { return this.host; }
            set { this.host = value; }
        }

        public int Port {
            get { return this.port; }
            set { this.port = value; }
        }

        public string UserName {
            get { return this.userName; }
            // A null or empty name gives None, anything else UsernamePassword, overwriting any
            // Authentication set earlier.
            set {
                this.userName = value;
                if (this.userName == null || this.userName.Length == 0) {
                    this.Authentication = ProxyAuth.None;
                }else {
                    this.Authentication = ProxyAuth.UsernamePassword;
                }
            }
        }
        public string Password {
            get { return this.password; }
            set { this.password = value; }
        }

        public string HttpVersion {
            get { return this.httpVersion; }
            set { this.httpVersion = value; }
        }

        public string Domain {
            get { return this.domain; }
            set { this.domain = value; }
        }

        public string UserAgent {
            get { return this.userAgent; }
            set { this.userAgent = value; }
        }
        public ProxyType Type {
            get { return this.proxyType; }
            set { this.proxyType = value; }
        }
        public ProxyCommand Command {
            get { return this.proxyCommand; }
            set { this.proxyCommand = value; }
        }

        public ProxyAuth Authentication {
            get { return this.proxyAuth; }
            set { this.proxyAuth = value; }
        }

        public bool Enabled {
            get { return this.enabled; }
            set { this.enabled = value; }
        }
    }
}
