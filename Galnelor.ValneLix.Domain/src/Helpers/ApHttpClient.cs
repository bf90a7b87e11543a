using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Galnelor.ValneLix.Domain.Helpers
{
    /// <summary>
    /// An http client that gets the necessary credentials from the API to call the API.
    /// </summary>
    public class ApHttpClient : IDisposable {
        /// <summary>
        /// Held per instance, so disposing one instance leaves the clients of other instances
        /// usable.
        /// </summary>
        private HttpClient HttpClient { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="ApHttpClient"/> class.
        /// </summary>
        public ApHttpClient() {
            using (var context = new DomainContainer()) {
                // Throws unless exactly one PortalBaseAddress setting exists with at least one
                // value.
                var portalAddress = context.Settings.Single(s => s.Key == "PortalBaseAddress").SettingValues.First().Value;
                var cookieContainer = new CookieContainer();
                HttpClient = new HttpClient(new HttpClientHandler {
                    UseDefaultCredentials = true,
                    CookieContainer = cookieContainer
                }) {
                    BaseAddress = new Uri(portalAddress)
                };
                HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Blocks on the result; calling this from a context that captures the
                // synchronization context may deadlock.
                var response = HttpClient.GetAsync("/API/Session/Tokens").Result;
                if (response.IsSuccessStatusCode) {
                    var xsrf = response.Content.ReadAsAsync<string>().Result;
                    // The token string is split at the first colon: the part before it becomes the
                    // X-XSRF-TOKEN header and the part after it becomes the XSRF-COOKIE cookie;
                    // with no colon, indexing [1] throws.
                    var cookie = xsrf.Split(':')[1];
                    var hederVal = xsrf.Split(':')[0];
                    var newCookie = new Cookie("XSRF-COOKIE", cookie);
                    // Scoped to the portal host so the cookie is sent with later calls to the API.
                    newCookie.Domain = HttpClient.BaseAddress.DnsSafeHost;
                    cookieContainer.Add(newCookie);
                    HttpClient.DefaultRequestHeaders.Add("X-XSRF-TOKEN", hederVal);
                } else {
                    throw new Exception(string.Format("Failed to get http client with XSRF tokens from API. Error: {0}",
                        response.RequestMessage));
                }
            }
        }

        /// <summary>
        /// Decrypts a string parameter.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>A decrypted value.</returns>
        public string DecryptValue(string value) {
            // The value is built into JSON by hand, so only backslashes and quotes are escaped;
            // null becomes an empty string.
            var strContent = "{\"value\":\"" + EscapeJson(value) + "\"}";
            var response = HttpClient.PostAsync("/API/Decrypt", new StringContent(strContent, Encoding.UTF8,"application/json")).Result; //wait until done
            if (response.IsSuccessStatusCode) {
                var decryptedValue = response.Content.ReadAsAsync<string>().Result;
                return decryptedValue;
            }

            throw new Exception(string.Format("Failed to decrypt value with API. Error: {0}", response.RequestMessage));
        }

        /// <summary>
        /// Encrypts a string parameter.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>An encrypted value.</returns>
        public string EncryptValue(string value) {
            var strContent = "{\"value\":\"" + EscapeJson(value) + "\"}";
            var response = HttpClient.PostAsync("/API/Encrypt", new StringContent(strContent, Encoding.UTF8, "application/json")).Result; //wait until done
            if (response.IsSuccessStatusCode) {
                return response.Content.ReadAsAsync<string>().Result;
            }
            throw new Exception(string.Format("Failed to encrypt value with API. Error: {0}", response.RequestMessage));
        }

        private static string EscapeJson(string value) {
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Disposes the client.
        /// </summary>
        public void Dispose() {
            HttpClient.Dispose();
        }
    }
}
