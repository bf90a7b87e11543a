using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace GalnelorValneLix.Tests.WebApp
{
    /// <summary>Serves a copy of the site through stubs/WebHost and checks the URL rewriting of Global.</summary>
    public class WebAppTests : IDisposable
    {
        private readonly string _site;
        private readonly Process _host;
        private readonly int _port = TestPaths.FreePort();

        public WebAppTests()
        {
            _site = Path.Combine(Path.GetTempPath(), "valnelix-site-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(TestPaths.Root, "Galnelor.ValneLix");
            // The bin files include the authorization module, its role provider and what they load.
            foreach (string file in new[] { "Global.asax", "Web.config", "Web.sitemap", "index.html", "index-debug.html",
                "responsive/index.html", "responsive/index-debug.html" }
                .Concat(Directory.GetFiles(Path.Combine(source, "bin"), "*.dll").Select(f => "bin/" + Path.GetFileName(f))))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_site, file)));
                File.Copy(Path.Combine(source, file), Path.Combine(_site, file));
            }
            Directory.CreateDirectory(Path.Combine(_site, "dist"));
            File.WriteAllText(Path.Combine(_site, "dist", "app.js"), "var app = 1;");
            _host = TestPaths.StartMono(TestPaths.Output("WebHost.exe"), "\"" + _site + "\" " + _port);
            _host.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _host.Kill();
            Directory.Delete(_site, true);
        }

        private string Get(string path, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _port + path);
            request.Proxy = null;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    status = response.StatusCode;
                    return reader.ReadToEnd();
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                status = ((HttpWebResponse)e.Response).StatusCode;
                return "";
            }
        }

        private string Page(string path)
        {
            HttpStatusCode status;
            string body = Get(path, out status);
            Assert.Equal(HttpStatusCode.OK, status);
            return body;
        }

        [Fact]
        public void RewritesPagesAndPassesExcludedPathsThrough()
        {
            Assert.Contains("data-page=\"index\"", Page("/"));
            Assert.Contains("data-page=\"index\"", Page("/foo/bar"));
            Assert.Contains("data-page=\"responsive/index\"", Page("/responsive/x"));
            Assert.Equal("var app = 1;", Page("/dist/app.js"));
            HttpStatusCode status;
            Get("/api/values", out status);
            Assert.Equal(HttpStatusCode.NotFound, status);
            Get("/scripts/none.js", out status);
            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        [Fact]
        public void ServesTheDebugPagesWhenTheSettingIsTrue()
        {
            string config = Path.Combine(_site, "Web.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"false\"", "\"True\""));
            Thread.Sleep(1000);
            Assert.Contains("data-page=\"index-debug\"", Page("/foo"));
            Assert.Contains("data-page=\"responsive/index-debug\"", Page("/responsive/"));
        }
    }
}
