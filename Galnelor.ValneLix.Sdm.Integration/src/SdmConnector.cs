using System;
using Welronix.Log;
using Welronix.Remote;
using Welronix.Remote.Event;
using Welronix.Remote.Session;

namespace Galnelor.ValneLix.Sdm.Integration
{
    /// <summary>
    /// One Welronix.Remote connection to an SDM server. Get-SDMConnection makes it with the logon
    /// domain, Open-SDMConnection logs it in, and the Get- cmdlets send their requests through it.
    /// </summary>
    public class SdmConnector : ISdmConnector
    {
        public SdmConnector(string domain)
        {
            Domain = domain;
        }

        public string Domain { get; private set; }

        public string Server { get; private set; }

        public int Port { get; private set; }

        public string UserName { get; private set; }

        public Connection Connection { get; set; }

        /// <summary>
        /// Logs in to the server; Login connects by itself. A failed login closes the connection and
        /// throws with the server's RemoteResult.
        /// </summary>
        public void Connect(string address, int port, string userName, string password)
        {
            Disconnect();
            Server = address;
            Port = port;
            UserName = userName;

            Connection connection = new Connection(new Logger("SdmConnector", false, false), "Galnelor.ValneLix.Sdm.Integration",
                GetType().Assembly.GetName().Version.ToString(), Domain, ClientType.WebAPI);
            connection.Initialize(this);
            connection.RegisterConnectionInfoListener(this);
            RemoteResult result = connection.Login(address, port, userName, password, true, null, null, "");
            if (result != RemoteResult.Ok)
            {
                Close(connection);
                throw new InvalidOperationException(string.Format("Login to {0}:{1} as {2} failed: {3} ({4})",
                    address, port, userName, result, connection.ErrorMessage));
            }
            Connection = connection;
        }

        /// <summary>
        /// Logs out and closes the connection; its transport threads keep a process alive until then.
        /// </summary>
        public void Disconnect()
        {
            Connection connection = Connection;
            Connection = null;
            if (connection != null)
            {
                connection.Logout();
                Close(connection);
            }
        }

        private void Close(Connection connection)
        {
            connection.Close("SdmConnector closed");
            connection.UnregisterListener(this);
            connection.UnregisterConnectionInfoListener(this);
        }

        /// <summary>
        /// Replies reach SdmIntegrationHandler through the connection's sync handler; messages the
        /// server sends on its own have no use here.
        /// </summary>
        public void OnMessage(IDeviceSession ds, IMessage m)
        {
        }

        public void OnEvent(IEvent e)
        {
        }

        /// <summary>
        /// A dropped connection needs no action: it no longer counts as logged in, so the handler
        /// refuses further requests on it.
        /// </summary>
        public void OnConnectionInfoEvent(Connection c, ConnectionInfoEvent e)
        {
        }
    }
}
