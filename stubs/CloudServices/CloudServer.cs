// Stand-in for the cloud services the Welronix.Remote clients call: Apple DEP (/dep), Apple VPP (/vpp),
// Microsoft Store for Business with its token endpoint and key discovery (/wsb) and Google Android EMM
// with its token endpoint (/emm). One HttpListener answers on http://127.0.0.1:PORT/ and, for the EMM
// client that accepts https only, on https://127.0.0.1:TLSPORT/ with a self-signed certificate made at
// start (Certificate). Each service keeps its state in memory, seeded from a JSON data file (cloud.json).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServices
{
    public class CloudServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public int Port { get; private set; }
        public int SecurePort { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        public string SecureUrl { get { return "https://127.0.0.1:" + SecurePort + "/"; } }

        /// <summary>
        /// Served on the https port; also the key the Store for Business tokens are signed with.
        /// </summary>
        public Keys Keys { get; private set; }
        public X509Certificate2 Certificate { get { return Keys.Certificate; } }

        public DepService Dep { get; private set; }
        public VppService Vpp { get; private set; }
        public WsbService Wsb { get; private set; }
        public EmmService Emm { get; private set; }

        public CloudServer(int port, int securePort) : this(port, securePort, Path.Combine(Path.GetDirectoryName(typeof(CloudServer).Assembly.Location), "cloud.json")) { }

        public CloudServer(int port, int securePort, string dataFile)
        {
            Port = port;
            SecurePort = securePort;
            Keys = new Keys("127.0.0.1");
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            Dep = new DepService((JObject)data["dep"]);
            Vpp = new VppService((JObject)data["vpp"], Url + "vpp/");
            Wsb = new WsbService((JObject)data["wsb"], Url + "wsb/", Keys);
            Emm = new EmmService((JObject)data["emm"], Url + "emm/token");
        }

        public void Start()
        {
            // Mono's HttpListener takes the certificate of its https endpoints from this field;
            // without it Mono looks for files in the user's profile.
            FieldInfo certificate = typeof(HttpListener).GetField("certificate", BindingFlags.NonPublic | BindingFlags.Instance);
            if (certificate != null)
                certificate.SetValue(listener, Keys.Certificate);
            listener.Prefixes.Add(Url);
            listener.Prefixes.Add(SecureUrl);
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }

        private void OnContext(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            Exchange exchange = new Exchange(context);
            try
            {
                string[] parts = exchange.Path.Split(new[] { '/' }, 2);
                exchange.Path = parts.Length > 1 ? parts[1] : "";
                switch (parts[0])
                {
                    case "dep": lock (Dep) Dep.Handle(exchange); break;
                    case "vpp": lock (Vpp) Vpp.Handle(exchange); break;
                    case "wsb": lock (Wsb) Wsb.Handle(exchange); break;
                    case "emm": lock (Emm) Emm.Handle(exchange); break;
                    default: exchange.Reply(404, "text/plain", "No such service"); break;
                }
            }
            catch (Exception ex)
            {
                exchange.Reply(500, "text/plain", ex.ToString());
            }
        }

        public static int Main(string[] args)
        {
            int port, securePort;
            if (args.Length < 2 || !int.TryParse(args[0], out port) || !int.TryParse(args[1], out securePort))
            {
                Console.Error.WriteLine("Usage: mono CloudServices.exe <port> <tls port> [data file]");
                return 2;
            }
            using (CloudServer server = args.Length > 2 ? new CloudServer(port, securePort, args[2]) : new CloudServer(port, securePort))
            {
                server.Start();
                Console.WriteLine("DEP server URL         " + server.Url + "dep");
                Console.WriteLine("VPP configuration URL  " + server.Vpp.ConfigurationUrl);
                Console.WriteLine("WSB login authority    " + server.Url + "wsb/token");
                Console.WriteLine("WSB BaseRequestUrl     " + server.Url + "wsb/V1/");
                Console.WriteLine("WSB key discovery      " + server.Url + "wsb/openid-configuration");
                Console.WriteLine("EMM TokenUri           " + server.Url + "emm/token");
                Console.WriteLine("EMM AndroidEMMUri      " + server.SecureUrl + "emm/enterprises");
                Console.WriteLine("EMM PermissionsUri     " + server.SecureUrl + "emm/permissions");
                Console.WriteLine("TLS certificate SHA-1  " + server.Certificate.Thumbprint);
                foreach (string enterpriseId in server.Emm.EnterpriseIds)
                    Console.WriteLine("EMM service account of " + enterpriseId + ": " + server.Emm.CreateServiceAccount(enterpriseId).ToString(Formatting.None));
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
            return 0;
        }
    }

    /// <summary>
    /// One request and its reply.
    /// </summary>
    public class Exchange
    {
        private readonly HttpListenerContext context;

        public string Method { get { return context.Request.HttpMethod; } }
        /// <summary>
        /// The path without the leading slash and query; each service sees it without its own prefix.
        /// </summary>
        public string Path { get; set; }
        public Uri Url { get { return context.Request.Url; } }
        public NameValueCollection Query { get; private set; }
        public string Body { get; private set; }

        public Exchange(HttpListenerContext context)
        {
            this.context = context;
            Path = context.Request.Url.AbsolutePath.TrimStart('/');
            Query = Parse(context.Request.Url.Query.TrimStart('?'));
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                Body = reader.ReadToEnd();
        }

        public string Header(string name)
        {
            return context.Request.Headers[name];
        }

        public JObject JsonBody()
        {
            return string.IsNullOrEmpty(Body) ? new JObject() : JObject.Parse(Body);
        }

        public NameValueCollection FormBody()
        {
            return Parse(Body);
        }

        /// <summary>
        /// Reads a query or form body. System.Web's parser is not used: under Mono it installs the
        /// web configuration system for the whole process.
        /// </summary>
        private static NameValueCollection Parse(string text)
        {
            NameValueCollection values = new NameValueCollection();
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                values.Add(Decode(kv[0]), kv.Length > 1 ? Decode(kv[1]) : "");
            }
            return values;
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        public void Json(JToken json)
        {
            Json(200, json);
        }

        public void Json(int status, JToken json)
        {
            Reply(status, "application/json; charset=utf-8", json.ToString(Formatting.None));
        }

        public void Reply(int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            if (contentType != null)
                response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
