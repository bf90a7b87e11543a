// Stand-in for IIS (Debian's xsp4 does not start under Mono 6.8). It serves a site folder on
// 127.0.0.1:PORT: an HttpListener in the default app domain hands each request to ASP.NET, which runs
// in its own domain made by System.Web.Hosting (Global.asax, Web.config, static files).
// Usage: mono WebHost.exe <site folder> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        private static string _site;
        private static Host _host;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WebHost.exe <site folder> <port>");
                return 2;
            }
            _site = Path.GetFullPath(args[0]);
            // CreateApplicationHost loads the host type from the site's bin folder.
            string own = typeof(Program).Assembly.Location;
            Directory.CreateDirectory(Path.Combine(_site, "bin"));
            File.Copy(own, Path.Combine(_site, "bin", Path.GetFileName(own)), true);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[1]) + "/");
            listener.Start();
            Console.WriteLine("Serving " + _site + " on http://127.0.0.1:" + args[1] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private static Host GetHost(bool renew)
        {
            lock (typeof(Program))
            {
                if (_host == null || renew)
                    _host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", _site);
                return _host;
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            var headers = new Dictionary<string, string>();
            foreach (string key in request.Headers.AllKeys)
                headers[key] = request.Headers[key];
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string query = request.Url.Query.TrimStart('?');
            Response response;
            try
            {
                response = GetHost(false).Process(request.HttpMethod, path, query, headers, body);
            }
            catch (AppDomainUnloadedException)
            {
                // Editing Web.config or bin/ restarts the ASP.NET domain: make a new one.
                response = GetHost(true).Process(request.HttpMethod, path, query, headers, body);
            }
            context.Response.StatusCode = response.Status;
            foreach (KeyValuePair<string, string> header in response.Headers)
            {
                if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    context.Response.ContentType = header.Value;
                else
                    context.Response.Headers[header.Key] = header.Value;
            }
            context.Response.ContentLength64 = response.Body.Length;
            context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
            context.Response.Close();
        }
    }

    [Serializable]
    public class Response
    {
        public int Status = 200;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body = new byte[0];
    }

    /// <summary>Lives in the ASP.NET app domain and runs one request at a time through HttpRuntime.</summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public Response Process(string method, string path, string query, Dictionary<string, string> headers, byte[] body)
        {
            var response = new Response();
            var output = new MemoryStream();
            var request = new WorkerRequest(method, path, query, headers, body, response, output);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            response.Body = output.ToArray();
            return response;
        }
    }

    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly string _method, _path, _query;
        private readonly Dictionary<string, string> _headers;
        private readonly byte[] _body;
        private readonly Response _response;
        private readonly MemoryStream _output;
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public WorkerRequest(string method, string path, string query, Dictionary<string, string> headers,
            byte[] body, Response response, MemoryStream output)
            : base(path.TrimStart('/'), query, TextWriter.Null)
        {
            _method = method; _path = path; _query = query; _headers = headers;
            _body = body; _response = response; _output = output;
        }

        public override string GetHttpVerbName() { return _method; }
        public override string GetUriPath() { return _path; }
        public override string GetFilePath() { return _path; }
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated()
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, _path.TrimStart('/'));
        }
        public override string GetRawUrl() { return _query.Length > 0 ? _path + "?" + _query : _path; }
        public override string GetQueryString() { return _query; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override byte[] GetPreloadedEntityBody() { return _body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            return _headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return _headers.TryGetValue(name, out value) ? value : null;
        }

        public override void SendStatus(int statusCode, string statusDescription) { _response.Status = statusCode; }

        public override void SendKnownResponseHeader(int index, string value)
        {
            _response.Headers.Add(new KeyValuePair<string, string>(GetKnownResponseHeaderName(index), value));
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            _response.Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public override void SendResponseFromMemory(byte[] data, int length) { _output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                file.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[length < 0 ? file.Length - offset : length];
                int read = file.Read(buffer, 0, buffer.Length);
                _output.Write(buffer, 0, read);
            }
        }

        public override void EndOfRequest() { Done.Set(); }
    }
}
