using System.Collections.Generic;
using System.Text;
using Welronix.Collection;
using Welronix.Log;
using Welronix.Remote.Event;
using Welronix.Xml;

namespace Welronix.Remote
{
    /// <summary>
    /// System requests of a connection: event and log listeners, domains, proxy sockets, the
    /// server's databases and the domain services' remote methods. Each returns the id of the
    /// message sent (null when sending failed), like RemoteMessageHandler.
    /// </summary>
    public class RemoteSystemHandler : RemoteHandlerBase
    {
        /// <summary>
        /// Destination of the remote service methods (as in DepRemoteServiceHandler).
        /// </summary>
        protected static string welronixServicePluginDestination = "549B0757-A1A9-43DF-A163-51B2E884780F";

        public RemoteSystemHandler()
        {
        }

        public RemoteSystemHandler(string source, Connection connection, Logger log) : base(source, connection, log)
        {
        }

        private string Post(IMessageCallback sender, string method, string payload)
        {
            return this.Post(sender, method, RemoteMessageHandler.WelronixPluginSignature, payload);
        }

        private string Post(IMessageCallback sender, string method, string destination, string payload)
        {
            return PostMessage(sender, new WelronixMessage(method, source, destination, "<payload>" + payload + "</payload>", sender != null));
        }

        private static string Escape(string s)
        {
            return XmlHelper.EscapeSpecialChars(s ?? "");
        }

        public string SendAddEventListener(IMessageCallback sender, EventGroup group, bool allDomains)
        {
            return Post(sender, "addeventlistener", string.Format("<eventlistener group=\"{0}\" alldomains=\"{1}\"/>", group, allDomains));
        }

        public string SendAddEventListeners(IMessageCallback sender, List<Pair<EventGroup, bool>> groups)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Pair<EventGroup, bool> g in groups)
            {
                sb.AppendFormat("<eventlistener group=\"{0}\" alldomains=\"{1}\"/>", g.First, g.Second);
            }
            return Post(sender, "addeventlisteners", sb.ToString());
        }

        public IMessage SendAddLogListener(IMessageCallback sender, string logName, int logTypes)
        {
            return PostLogListener(sender, "addloglistener", string.Format("<loglistener name=\"{0}\" types=\"{1}\"/>", Escape(logName), logTypes));
        }

        public IMessage SendRemoveLogListener(IMessageCallback sender, string logName)
        {
            return PostLogListener(sender, "removeloglistener", string.Format("<loglistener name=\"{0}\"/>", Escape(logName)));
        }

        private IMessage PostLogListener(IMessageCallback sender, string method, string payload)
        {
            WelronixMessage m = new WelronixMessage(method, source, RemoteMessageHandler.WelronixPluginSignature, "<payload>" + payload + "</payload>", sender != null);
            return PostMessage(sender, m) != null ? m : null;
        }

        public string SendGetDomain(IMessageCallback sender, string domain)
        {
            return Post(sender, "getdomain", string.Format("<domain name=\"{0}\"/>", Escape(domain)));
        }

        public string SendCreateProxySocket(IMessageCallback sender, string address, int port)
        {
            return Post(sender, "createproxysocket", string.Format("<socket address=\"{0}\" port=\"{1}\"/>", Escape(address), port));
        }

        public void SendCloseProxySocket(IMessageCallback sender, long id)
        {
            Post(sender, "closeproxysocket", string.Format("<socket id=\"{0}\"/>", id));
        }

        public void SendProxySocketData(IMessageCallback sender, long id, long seq, byte[] data, int size)
        {
            Post(sender, "proxysocketdata", string.Format("<socket id=\"{0}\" seq=\"{1}\">{2}</socket>", id, seq, System.Convert.ToBase64String(data, 0, size)));
        }

        public string SendDBOpen(IMessageCallback sender, string db)
        {
            return Post(sender, "dbopen", string.Format("<db name=\"{0}\"/>", Escape(db)));
        }

        public string SendDBSchema(IMessageCallback sender, string db)
        {
            return Post(sender, "dbschema", string.Format("<db name=\"{0}\"/>", Escape(db)));
        }

        public string SendDBExecute(IMessageCallback sender, RemoteQuery query)
        {
            return Post(sender, "dbexecute", string.Format("<query db=\"{0}\" type=\"{1}\">{2}</query>", Escape(query.Database), query.Type, Escape(query.Query)));
        }

        public string SendProcessRemoteServiceMethod(IMessageCallback sender, string domain, string serviceId, string method, string payload)
        {
            return Post(sender, "processremoteservicemethod", welronixServicePluginDestination,
                        string.Format("<domain name=\"{0}\"><service id=\"{1}\"/><method name=\"{2}\">{3}</method></domain>", Escape(domain), Escape(serviceId), Escape(method), payload));
        }
    }
}
