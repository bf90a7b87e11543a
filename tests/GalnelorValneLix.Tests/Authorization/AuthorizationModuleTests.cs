using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Web;
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;
using Xunit;

namespace GalnelorValneLix.Tests.Authorization
{
    /// <summary>
    /// Serves a copy of the web app, whose Web.config registers the module, through stubs/WebHost. TestLogin
    /// (registered before it) signs in as this process's user when a request asks to (?login=1).
    /// </summary>
    public class AuthorizationModuleTests : IDisposable
    {
        private readonly string _site = Path.Combine(Path.GetTempPath(), "valnelix-module-" + Guid.NewGuid().ToString("N"));
        private readonly Process _host;
        private readonly int _port = TestPaths.FreePort();

        public AuthorizationModuleTests()
        {
            string source = Path.Combine(TestPaths.Root, "Galnelor.ValneLix");
            Directory.CreateDirectory(Path.Combine(_site, "bin"));
            Directory.CreateDirectory(Path.Combine(_site, "App_Data"));
            foreach (string file in new[] { "Global.asax", "index.html" }.Concat(Directory.GetFiles(Path.Combine(source, "bin"), "*.dll").Select(f => "bin/" + Path.GetFileName(f))))
                File.Copy(Path.Combine(source, file), Path.Combine(_site, file));
            File.Copy(typeof(TestLogin).Assembly.Location, Path.Combine(_site, "bin", Path.GetFileName(typeof(TestLogin).Assembly.Location)));
            File.WriteAllText(Path.Combine(_site, "Web.config"), File.ReadAllText(Path.Combine(source, "Web.config"))
                .Replace("<httpModules>", "<httpModules><add name=\"TestLogin\" type=\"" + typeof(TestLogin).AssemblyQualifiedName + "\" />"));
            using (IAzManStorage storage = Storage())
                storage.CreateStore("AlvotoStore", "").CreateApplication("AlvotoApplication", "");
            _host = TestPaths.StartMono(TestPaths.Output("WebHost.exe"), "\"" + _site + "\" " + _port);
            _host.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _host.Kill();
            Directory.Delete(_site, true);
        }

        private IAzManStorage Storage()
        {
            return new SqlAzManStorage("Data Source=" + Path.Combine(_site, "App_Data", "ValneLixAzman.db"));
        }

        /// <summary>The status and, for a server error, the exception type ASP.NET reports.</summary>
        private string Get(string path, bool login)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _port + path + (login ? "?login=1" : ""));
            request.Proxy = null;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return ((int)response.StatusCode).ToString();
            }
            catch (WebException e) when (e.Response != null)
            {
                string body = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                return (int)((HttpWebResponse)e.Response).StatusCode + (body.Contains("System.NotImplementedException") ? " NotImplementedException" : "");
            }
        }

        /// <summary>
        /// Paths under /api reach the module unrewritten; with no page behind them a passed request ends in 404.
        /// A page check needs Request.LogonUserIdentity, which Mono does not implement: it stops there (500).
        /// </summary>
        [Fact]
        public void PassesWhatItNeedNotCheckAndChecksPagesAsFarAsMonoLets()
        {
            Assert.Equal("404", Get("/api/tickets.aspx", false));
            Assert.Equal("404", Get("/api/tickets.html", true));
            Assert.Equal("404", Get("/api/error.aspx", true));
            Assert.Equal("404", Get("/api/admin_roletest.aspx", true));
            Assert.Equal("500 NotImplementedException", Get("/api/tickets.aspx", true));

            using (IAzManStorage storage = Storage())
            {
                IAzManApplication app = storage.GetStore("AlvotoStore").GetApplication("AlvotoApplication");
                app.CreateApplicationGroup(SqlAzManSID.NewSqlAzManSid(), "Administrators", "", "", GroupType.Basic)
                    .CreateApplicationGroupMember(SqlAzManSID.NewSqlAzManSid(), WhereDefined.Application, true);
            }
            Assert.Equal("500 NotImplementedException", Get("/api/admin_roletest.aspx", true));
        }
    }

    public class TestLogin : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
            {
                HttpContext context = ((HttpApplication)sender).Context;
                if (context.Request.QueryString["login"] != null)
                    context.User = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            };
        }

        public void Dispose()
        {
        }
    }
}
