/*
 * Obtains and caches OAuth 2 access tokens by posting either client credentials or a signed JWT
 * assertion to a token endpoint. The constructors fix the grant type and its inputs. Authenticate
 * returns the cached token while it is unexpired; otherwise it calls requestAccessToken under a
 * write lock and stores the new token and its expiry. A reader-writer lock guards that shared
 * pair, and ResetAccessToken clears it so the next Authenticate goes to the endpoint. Request
 * failures surface as OAuthException.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Threading;
using Welronix.Remote.Authentication.Jwt;

namespace Welronix.Remote.OAuth {
	public class OAuth2 {
		public enum GrantAuthType { ClientCredentials, JSONWebToken };

		public string ClientId { get; private set; }
		public string ClientSecret { get; private set; }
		public string Scope { get; private set; }
		public string Resource { get; private set; }
		public string AuthUri { get; private set; }
		public string Assertion { get; private set; }
		public GrantAuthType GrantType { get; set; }
		public DateTime Expires { get; private set; }
		/// <summary>
		/// This cached token is shared between callers and is read or written only under authLock.
		/// </summary>
		string accessToken;

		ReaderWriterLockSlim authLock = new ReaderWriterLockSlim();

		/// <summary>
		/// Expires starts at DateTime.MinValue, so the first Authenticate always requests a token.
		/// </summary>
		private OAuth2(string authUri, string scope, GrantAuthType grantType) {
			if (string.IsNullOrEmpty(authUri))
				throw new InvalidOperationException("Authentication uri must be supplied");
			AuthUri = authUri;
			Scope = scope;
			GrantType = grantType;
			Expires = DateTime.MinValue;
		}

		public OAuth2(string authUri, string clientId, string clientSecret, string scope, string resource)
			: this(authUri, scope, GrantAuthType.ClientCredentials) {
			ClientId = clientId;
			ClientSecret = clientSecret;
			Resource = resource;
			if (string.IsNullOrEmpty(ClientId))
				throw new InvalidOperationException("Client id must be supplied");
			if (string.IsNullOrEmpty(ClientSecret))
				throw new InvalidOperationException("Client secret must be supplied");
		}

		public OAuth2(string authUri, string clientId, string clientSecret, string scope)
			: this(authUri, clientId, clientSecret, scope, null) {
		}

		/// <summary>
		/// For a JWT grant, the token's audience is used as the endpoint address and the token
		/// itself becomes the assertion.
		/// </summary>
		public OAuth2(JsonWebToken jwt)
			: this(jwt.Audience, jwt.Scope, GrantAuthType.JSONWebToken) {
			if (string.IsNullOrEmpty(jwt.Token))
				throw new InvalidOperationException("JWT token must be supplied");
			Assertion = jwt.Token;
		}

		public string AccessToken {
			get {
				try {
					authLock.EnterReadLock();
					return accessToken;
				} finally {
					authLock.ExitReadLock();
				}
			}
		}

		/// <summary>
		/// Returns a valid access token (refreshing if needed), returns true if successful and false if not.
		/// Sets the 'cached' property to indicate if the returned token was cached / pre-existing or not.
		/// </summary>
		public bool Authenticate(out string token, out bool cached) {
			token = null;
			// cached stays true unless a new token is fetched below.
			cached = true;
			string t;
			DateTime e;
			// Token and expiry are copied together under the read lock so the check below sees a
			// consistent pair.
			try {
				authLock.EnterReadLock();
				t = accessToken;
				e = Expires;
			} finally {
				authLock.ExitReadLock();
			}
			// A missing token, or one whose expiry has passed, triggers a request. For example,
			// with an expiry of 10:00 UTC and the clock at 10:00 UTC, a new token is fetched.
			if (t == null || e <= DateTime.UtcNow) {
				try {
					authLock.EnterWriteLock();
					// If the request throws, the assignments below are skipped and the cached pair
					// stays as it was. The exception then leaves this method after the lock is
					// released.
					requestAccessToken(out t, out e);
					accessToken = t;
					Expires = e;
					cached = false;
				} finally {
					authLock.ExitWriteLock();
				}
			}
			if (t != null) {
				token = t;
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Removes the cached access token, forcing next Authenticate call to get a new one.
		/// </summary>
		public void ResetAccessToken() {
			try {
				authLock.EnterWriteLock();
				// Expiry is also reset to MinValue so the null token and the time check agree.
				accessToken = null;
				Expires = DateTime.MinValue;
			} finally {
				authLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Calls the authentication uri to get OAuth access token.
		/// </summary>
		/// <param name="tokenExpires">The time when the returned access token expires.</param>
		private void requestAccessToken(out string requestToken, out DateTime tokenExpires) {
			HttpWebRequest webRequest = null;
			HttpWebResponse webResponse = null;
			requestToken = null;
			tokenExpires = DateTime.MinValue;

			try {
				webRequest = (HttpWebRequest)WebRequest.Create(AuthUri);
				webRequest.Method = "POST";
				webRequest.ContentType = "application/x-www-form-urlencoded";
				webRequest.KeepAlive = true;
				string body;
				if (GrantType == GrantAuthType.ClientCredentials) {
					// Client id and secret are percent-escaped, while scope and resource are
					// appended as given.
					body = string.Format("grant_type={0}&client_id={1}&client_secret={2}&scope={3}",
						                       "client_credentials", Uri.EscapeDataString(ClientId), Uri.EscapeDataString(ClientSecret), Scope ?? "");
					if (!string.IsNullOrEmpty(Resource)) {
						body = body + "&resource=" + Resource;
					}
				} else { // JWT
					// The grant type URN is already percent-encoded, and the assertion is sent as
					// the compact token string.
					body = string.Format("grant_type=urn%3Aietf%3Aparams%3Aoauth%3Agrant-type%3Ajwt-bearer&assertion={0}",
						Assertion);
				}
				byte[] bytes = Encoding.UTF8.GetBytes(body);
				// Content length is the UTF-8 byte count, which differs from the string length
				// once non-ASCII characters appear.
				webRequest.ContentLength = (long)bytes.Length;
				Stream requestStream = webRequest.GetRequestStream();
				requestStream.Write(bytes, 0, bytes.Length);
				requestStream.Close();
				webResponse = (HttpWebResponse)webRequest.GetResponse();

				if (webResponse.StatusCode == HttpStatusCode.OK) {
					string json;
					using (StreamReader r = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8)) {
						json = r.ReadToEnd();
					}
					// Only a 200 response with a JSON content type is read for a token. Anything
					// else throws, and the general catch below wraps it.
					if (webResponse.ContentType.StartsWith("application/json")) {
						JObject jsonResponse = JObject.Parse(json);
						JToken jsonToken;
						string tokenType = null;
						string accessToken = null;
						string expiry = null;
						if ((jsonToken = jsonResponse["token_type"]) != null) tokenType = (string)jsonToken;
						if (string.IsNullOrEmpty(tokenType)) throw new Exception("No token type returned");
						// token_type must be "bearer" in any letter case.
						if (!tokenType.Equals("bearer", StringComparison.InvariantCultureIgnoreCase))
							throw new Exception("Expected token type 'bearer' but got '" + tokenType + "'");
						if ((jsonToken = jsonResponse["access_token"]) != null) accessToken = (string)jsonToken;
						if (string.IsNullOrEmpty(accessToken)) throw new Exception("No access token returned");
						int expiresSecs = 0;
						// A missing or non-numeric expires_in leaves expiresSecs at 0, so the
						// token counts as expired on the next Authenticate. A value of "3600"
						// gives an expiry one hour from now.
						if ((jsonToken = jsonResponse["expires_in"]) != null) {
							expiry = (string)jsonToken;
							if (!string.IsNullOrEmpty(expiry)) {
								int.TryParse(expiry, out expiresSecs);
							}
						}
						requestToken = accessToken;
						tokenExpires = DateTime.UtcNow.AddSeconds(expiresSecs);
					} else {
						throw new Exception("Expected content type 'application/json' but got '" + webResponse.ContentType + "'");
					}
				} else {
					throw new Exception("Access token request failed - " + webResponse.StatusCode + ": " + webResponse.StatusDescription);
				}
			} catch (WebException wex) {
				// Error statuses arrive here. When there is no response, as with a connection
				// failure, the WebException is wrapped directly.
				HttpWebResponse webResp = (HttpWebResponse)wex.Response;
				if (webResp == null) throw new OAuthException(wex);
				using (webResp) {
					string errMsg = "Access token request failed: " + webResp.StatusDescription;
					// A JSON error body adds its error and error_description in parentheses after
					// the status description; any other body leaves only the status description.
					if (webResp.ContentType.Equals("application/json")) {
						string json;
						using (StreamReader r = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8)) json = r.ReadToEnd();
						if (!string.IsNullOrEmpty(json)) {
							JObject jsonResponse = JObject.Parse(json);
							JToken jsonToken = null;
							string errType = "";
							string errDesc = "";
							if ((jsonToken = jsonResponse["error"]) != null) errType = (string)jsonToken;
							if ((jsonToken = jsonResponse["error_description"]) != null) errDesc = (string)jsonToken;
							errMsg = errMsg + " (" + errType + ": " + errDesc + ")";
						}
					}
					// Because this is thrown from a catch clause, the general catch below does not
					// wrap it again.
					throw new OAuthException(errMsg);
				}
			} catch (Exception ex) {
				// Other failures, including the checks above, become an OAuthException with the
				// same message.
				throw new OAuthException(ex);
			} finally {
				// The response is closed on every path, whether the request succeeded or failed.
				if (webResponse != null) webResponse.Close();
			}
		}
	}

	public class OAuthException: Exception {
		public OAuthException(string message)
			: base(message) {
		}
		/// <summary>
		/// Copies the wrapped exception's message and its inner exception.
		/// </summary>
		public OAuthException(Exception ex)
			: base(ex.Message, ex.InnerException) {
		}
	}
}
