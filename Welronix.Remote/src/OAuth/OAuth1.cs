using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.OAuth {
	/// <summary>
	/// OAuth 1.0a (HMAC-SHA1) signed GET to AuthUri that returns the session token of the reply.
	/// </summary>
	public class OAuth1 {
		public string ConsumerKey { get; set; }
		public string ConsumerSecret { get; set; }
		public string Token { get; set; }
		public string TokenSecret { get; set; }
		public string AuthUri { get; set; }
		public string UserAgent { get; set; }
		/// <summary>
		/// Percent-encodes oauth_signature in the Authorization header.
		/// </summary>
		public bool EncodeSignature { get; set; }
		/// <summary>
		/// Extra headers sent with the request.
		/// </summary>
		public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

		/// <summary>
		/// Returns auth_session_token from the JSON reply; every failure becomes OAuthException.
		/// </summary>
		public string Authenticate() {
			if (string.IsNullOrEmpty(AuthUri))
				throw new OAuthException("Authentication uri must be supplied");
			if (string.IsNullOrEmpty(ConsumerKey) || string.IsNullOrEmpty(ConsumerSecret))
				throw new OAuthException("Consumer key and secret must be supplied");

			HttpWebResponse webResponse = null;
			try {
				HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(AuthUri);
				webRequest.Method = "GET";
				webRequest.Headers.Add(Headers);
				if (!string.IsNullOrEmpty(UserAgent))
					webRequest.UserAgent = UserAgent;
				webRequest.Headers.Add(HttpRequestHeader.Authorization, AuthorizationHeader("GET", webRequest.RequestUri));
				webResponse = (HttpWebResponse)webRequest.GetResponse();
				if (webResponse.StatusCode != HttpStatusCode.OK)
					throw new Exception("Session request failed - " + webResponse.StatusCode + ": " + webResponse.StatusDescription);
				if (!webResponse.ContentType.StartsWith("application/json"))
					throw new Exception("Expected content type 'application/json' but got '" + webResponse.ContentType + "'");
				string json;
				using (StreamReader r = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8)) {
					json = r.ReadToEnd();
				}
				string token = (string)JObject.Parse(json)["auth_session_token"];
				if (string.IsNullOrEmpty(token)) throw new Exception("No session token returned");
				return token;
			} catch (WebException wex) {
				HttpWebResponse webResp = (HttpWebResponse)wex.Response;
				if (webResp == null) throw new OAuthException(wex);
				using (webResp) {
					string body = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8).ReadToEnd();
					throw new OAuthException("Session request failed: " + webResp.StatusDescription + (string.IsNullOrEmpty(body) ? "" : " (" + body + ")"));
				}
			} catch (OAuthException) {
				throw;
			} catch (Exception ex) {
				throw new OAuthException(ex);
			} finally {
				if (webResponse != null) webResponse.Close();
			}
		}

		private string AuthorizationHeader(string method, Uri uri) {
			SortedDictionary<string, string> oauth = new SortedDictionary<string, string>(StringComparer.Ordinal) {
				{ "oauth_consumer_key", ConsumerKey },
				{ "oauth_nonce", Guid.NewGuid().ToString("N") },
				{ "oauth_signature_method", "HMAC-SHA1" },
				{ "oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
				{ "oauth_version", "1.0" }
			};
			if (!string.IsNullOrEmpty(Token))
				oauth.Add("oauth_token", Token);

			// Signature base string: method, URL without query, and all oauth and query parameters
			// encoded and sorted (RFC 5849 3.4.1). Uri.EscapeDataString is the RFC 3986 encoding
			// this needs: all but unreserved characters, as UTF-8 bytes.
			List<KeyValuePair<string, string>> parameters = oauth.ToList();
			foreach (string pair in uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
				string[] kv = pair.Split(new[] { '=' }, 2);
				parameters.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(kv[0]), kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : ""));
			}
			string normalized = string.Join("&", parameters
				.Select(p => new KeyValuePair<string, string>(Uri.EscapeDataString(p.Key), Uri.EscapeDataString(p.Value)))
				.OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
				.Select(p => p.Key + "=" + p.Value));
			string baseUrl = uri.GetLeftPart(UriPartial.Path);
			string baseString = method.ToUpperInvariant() + "&" + Uri.EscapeDataString(baseUrl) + "&" + Uri.EscapeDataString(normalized);
			string signature;
			using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString(ConsumerSecret) + "&" + Uri.EscapeDataString(TokenSecret ?? "")))) {
				signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
			}
			oauth.Add("oauth_signature", EncodeSignature ? Uri.EscapeDataString(signature) : signature);
			return "OAuth " + string.Join(", ", oauth.Select(p => p.Key + "=\"" + (p.Key == "oauth_signature" ? p.Value : Uri.EscapeDataString(p.Value)) + "\""));
		}
	}
}
