using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Galnelor.ValneLix.Domain;
using Galnelor.ValneLix.Domain.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalnelorValneLix.Tests.Domain
{
    [Collection(DomainDatabase.Collection)]
    public class ApHttpClientTests
    {
        /// <summary>
        /// The portal API on a loopback port: hands out the XSRF token pair and, only to callers that
        /// send it back, "encrypts" by base64 and "decrypts" by decoding.
        /// </summary>
        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                string path = context.Request.Url.AbsolutePath, answer = null;
                bool tokens = context.Request.Headers["X-XSRF-TOKEN"] == "header-part" && context.Request.Cookies["XSRF-COOKIE"]?.Value == "cookie-part";
                if (path == "/API/Session/Tokens")
                    answer = "cookie-part:header-part";
                else if (tokens)
                {
                    string value = (string)JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())["value"];
                    if (path == "/API/Encrypt")
                        answer = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                    else if (path == "/API/Decrypt")
                        answer = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                }
                context.Response.StatusCode = answer == null ? 403 : 200;
                context.Response.ContentType = "application/json";
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        [Fact]
        public void EncryptsAndDecryptsThroughThePortalApiWithTheXsrfTokens()
        {
            DomainDatabase.CreateFresh();
            int port = TestPaths.FreePort();
            using (var context = new DomainContainer())
            {
                var setting = new Setting { Key = "PortalBaseAddress" };
                setting.SettingValues.Add(new SettingValue { Value = "http://127.0.0.1:" + port + "/" });
                context.Settings.Add(setting);
                context.SaveChanges();
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() => Serve(listener));
            try
            {
                using (var client = new ApHttpClient())
                {
                    string encrypted = client.EncryptValue("pa\"ss\\word");
                    Assert.Equal("pa\"ss\\word", Encoding.UTF8.GetString(Convert.FromBase64String(encrypted)));
                    Assert.Equal("pa\"ss\\word", client.DecryptValue(encrypted));
                }
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
