/*
 * Authenticates against the Store for Business with OAuth2 client credentials and sends its REST
 * commands. Authenticate checks the credentials and gets a token through OAuth2. It then requires
 * the token to be a JWT and, unless disabled, verifies its RS256 signature against a certificate
 * fetched through PublicKeys. EstablishSession wraps the result in a WsbSession. The
 * PerformCommand and PerformCommandAsync overloads all lead to a five-argument form: it builds a
 * bearer-authenticated request with CreateHttpWebRequest, requires a 200 response with a JSON body
 * and returns that body as a string. Failures inside them are caught and rethrown as a
 * WsbException built by CreateWsbException.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Welronix.Remote.Authentication.Jwt;
using Welronix.Remote.Microsoft.Azure;
using Welronix.Remote.OAuth;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbManager
    {
        /// <summary>
        /// Used when the credentials carry no resource; Authenticate writes it back into the
        /// caller's credentials object rather than into a local copy.
        /// </summary>
        private const string DefaultResource = "https://onestore.microsoft.com";

        /// <summary>
        /// Root of the Store for Business API; every command path is appended to it.
        /// </summary>
        public string BaseRequestUrl { get; set; } = "https://bspmts.mp.microsoft.com/V1/";

        /// <summary>
        /// Key discovery used to check the token signature.
        /// </summary>
        public AzurePublicKeys PublicKeys { get; set; } = new AzurePublicKeys();

        public WsbManager()
        {
        }

        /// <summary>
        /// Authentication runs first, so any credential or token failure surfaces as a WsbException
        /// before a session exists; the session receives this manager together with the validated
        /// token.
        /// </summary>
        public WsbSession EstablishSession(WsbCredentials credentials)
        {
            return new WsbSession(this, Authenticate(credentials));
        }

        /// <summary>
        /// Checks run in a fixed order: a null object throws, an empty Resource is replaced by the
        /// default, then LoginAuthority, ClientId and ClientSecret must each be non-empty. These
        /// checks throw before the try block, so their messages reach the caller unchanged.
        /// </summary>
        public JsonWebToken Authenticate(WsbCredentials credentials)
        {
            if (credentials == null)
            {
                throw new WsbException("Credentials object must not be null");
            }

            // This changes the caller's credentials. Because it comes before the remaining checks,
            // the default stays set even when one of those checks then throws.
            if (string.IsNullOrEmpty(credentials.Resource))
            {
                credentials.Resource = WsbManager.DefaultResource;
            }

            if (string.IsNullOrEmpty(credentials.LoginAuthority))
            {
                throw new WsbException("A login authority must be provided to authenticate with Windows Store for Business");
            }

            if (string.IsNullOrEmpty(credentials.ClientId))
            {
                throw new WsbException("A client id must be provided to authenticate with Windows Store for Business");
            }

            if (string.IsNullOrEmpty(credentials.ClientSecret))
            {
                throw new WsbException("A client secret must be provided to authenticate with Windows Store for Business");
            }

            try
            {
                string idToken;
                bool passwordChangeRequired;
                // OAuth2 receives the authority, client id, secret and resource. The token comes
                // back through idToken, and that value is what gets parsed as the access token
                // below.
                OAuth2 oAuth2 = new OAuth2(credentials.LoginAuthority, credentials.ClientId, credentials.ClientSecret, null, credentials.Resource);
                if (!oAuth2.Authenticate(out idToken, out passwordChangeRequired))
                {
                    throw new Exception("OAuth2 authentication failed");
                }

                if (string.IsNullOrEmpty(idToken))
                {
                    throw new WsbException("No access token received from OAuth2 authentication");
                }

                JsonWebToken wsbAccessToken = new JsonWebToken(idToken);

                // The token type must be exactly "JWT"; the string comparison is case-sensitive.
                if (wsbAccessToken.TokenType != "JWT")
                {
                    throw new Exception(string.Format("Unrecognized token type '{0}'", wsbAccessToken.TokenType));
                }

                // With validation disabled the token is returned after the type check alone, with
                // no algorithm or signature check.
                if (!credentials.DisableSignatureValidation)
                {
                    if (wsbAccessToken.AuthCodeAlgorithm != "RS256")
                    {
                        throw new Exception(string.Format("Authentication code algorithm '{0}' not supported", wsbAccessToken.AuthCodeAlgorithm));
                    }

                    AzurePublicKeys publicKeys = PublicKeys;
                    // The signing certificate is looked up by the thumbprint the token itself
                    // carries; a null result stops authentication instead of skipping the
                    // signature check.
                    X509Certificate2 publicSigningCertificate = publicKeys.FetchPublicSigningCertificate(wsbAccessToken.x509Thumbprint);
                    if (publicSigningCertificate == null)
                    {
                        throw new Exception("Failed to retrieve public signing certificate. Can not validate signature");
                    }

                    if (!wsbAccessToken.ValidateSignature(publicSigningCertificate))
                    {
                        throw new Exception("JWT signature could not be validated");
                    }
                }

                return wsbAccessToken;
            }
            catch (Exception ex)
            {
                // Every exception raised in the try block becomes a new WsbException built from
                // its message alone, so the original exception type and stack trace are not passed
                // on.
                throw new WsbException(ex.Message);
            }
        }

        /// <summary>
        /// The shorter overloads pass null for the arguments they lack. Which of wsbParameters,
        /// productKey and userPrincipalName a command actually needs is decided in
        /// CreateHttpWebRequest.
        /// </summary>
        protected internal string PerformCommand(WsbCommand wsbCommand, string accessToken, WsbParameters wsbParameters)
        {
            return this.PerformCommand(wsbCommand, accessToken, wsbParameters, null, null);
        }

        protected internal string PerformCommand(WsbCommand wsbCommand, string accessToken, WsbProductKey productKey)
        {
            return this.PerformCommand(wsbCommand, accessToken, null, productKey, null);
        }

        protected internal string PerformCommand(WsbCommand wsbCommand, string accessToken, WsbParameters wsbParameters, WsbProductKey productKey)
        {
            return this.PerformCommand(wsbCommand, accessToken, wsbParameters, productKey, null);
        }

        /// <summary>
        /// Builds and sends the request synchronously and reads the whole body as UTF-8. The body
        /// is returned only when the status is 200, the content type starts with application/json
        /// and the body is non-empty. Exceptions thrown while building the request, such as a
        /// missing token or parameter, are also caught here and rewrapped.
        /// </summary>
        protected internal string PerformCommand(WsbCommand wsbCommand, string accessToken, WsbParameters wsbParameters, WsbProductKey productKey, string userPrincipalName)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)this.CreateHttpWebRequest(wsbCommand, accessToken, wsbParameters, productKey, userPrincipalName).GetResponse())
                {
                    // Error statuses normally arrive as a WebException thrown by GetResponse and
                    // are turned into messages in CreateWsbException; this branch covers other
                    // non-200 statuses that return normally.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        string jsonResult = null;

                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            jsonResult = streamReader.ReadToEnd();
                        }

                        // This is a prefix match, so a content type such as application/json;
                        // charset=utf-8 is accepted.
                        if (response.ContentType.StartsWith("application/json"))
                        {
                            if (string.IsNullOrEmpty(jsonResult))
                            {
                                throw new Exception("Received an empty response from server");
                            }

                            return jsonResult;
                        }
                        else
                        {
                            throw new Exception("Expected content type 'application/json' but got '" + response.ContentType + "'");
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Windows Store for Business command '{0}' request failed - {1}: {2}",
                            wsbCommand.ToString(), response.StatusCode, response.StatusDescription));
                    }
                }
            }
            catch (Exception ex)
            {
                throw CreateWsbException(ex);
            }
        }

        /// <summary>
        /// Same contract as the synchronous overloads, with the network call and the body read
        /// awaited.
        /// </summary>
        protected internal async Task<string> PerformCommandAsync(WsbCommand wsbCommand, string accessToken, WsbParameters wsbParameters)
        {
            return await this.PerformCommandAsync(wsbCommand, accessToken, wsbParameters, null, null);
        }

        protected internal async Task<string> PerformCommandAsync(WsbCommand wsbCommand, string accessToken, WsbProductKey productKey)
        {
            return await this.PerformCommandAsync(wsbCommand, accessToken, null, productKey, null);
        }

        protected internal async Task<string> PerformCommandAsync(WsbCommand wsbCommand, string accessToken, WsbParameters wsbParameters, WsbProductKey productKey)
        {
            return await this.PerformCommandAsync(wsbCommand, accessToken, wsbParameters, productKey, null);
        }

        /// <summary>
        /// Mirrors PerformCommand step for step; only GetResponseAsync and ReadToEndAsync differ,
        /// so any change to the checks or messages belongs in both methods.
        /// </summary>
        protected internal async Task<string> PerformCommandAsync(WsbCommand wsbCommand, string accessToken, WsbParameters wsbParameters, WsbProductKey productKey, string userPrincipalName)
        {
            try
            {
                using (WebResponse response = await this.CreateHttpWebRequest(wsbCommand, accessToken, wsbParameters, productKey, userPrincipalName).GetResponseAsync())
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;

                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        string jsonResult = null;

                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            jsonResult = await streamReader.ReadToEndAsync();
                        }

                        if (response.ContentType.StartsWith("application/json"))
                        {
                            if (string.IsNullOrEmpty(jsonResult))
                            {
                                throw new Exception("Received an empty response from server");
                            }

                            return jsonResult;
                        }
                        else
                        {
                            throw new Exception("Expected content type 'application/json' but got '" + response.ContentType + "'");
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Windows Store for Business command '{0}' request failed - {1}: {2}",
                            wsbCommand.ToString(), httpResponse.StatusCode, httpResponse.StatusDescription));
                    }
                }
            }
            catch (Exception ex)
            {
                throw CreateWsbException(ex);
            }
        }

        /// <summary>
        /// Turns a command into a URL and an HTTP method. The path is appended to BaseRequestUrl
        /// with no separator, so a replacement base URL needs its trailing slash. The method is GET
        /// unless a case sets POST or DELETE. Every command except GetInventory and
        /// GetSeatsAssignedToUser reads productKey. GetSeat, AssignSeat, ReclaimSeat and
        /// GetSeatsAssignedToUser put userPrincipalName into the path, and no path value is
        /// escaped.
        /// </summary>
        private HttpWebRequest CreateHttpWebRequest(WsbCommand wsbCommand, string accessToken, WsbParameters wsbParameters, WsbProductKey productKey, string userPrincipalName)
        {
            string url = BaseRequestUrl;
            string method = "GET";

            // Thrown as an ArgumentException; the calling PerformCommand rewraps it as a
            // WsbException.
            if (string.IsNullOrEmpty(accessToken))
            {
                throw new ArgumentException("Security token must be provided");
            }

            switch (wsbCommand)
            {
                case WsbCommand.GetInventory:
                    url += "Inventory";
                    break;

                case WsbCommand.GetProductDetails:
                    // For ProductId "P" and SkuId "S" this yields BaseRequestUrl followed by
                    // "Products/P/S".
                    url += string.Format("Products/{0}/{1}", productKey.ProductId, productKey.SkuId);
                    break;

                case WsbCommand.GetLocalizedProductDetails:
                    // Language, packageId and contentId are Resource parameters and go into the
                    // path.
                    string language = null;

                    // The language is read only from Resource-type parameters, so a QueryString
                    // collection that holds "language" still fails the check below.
                    if (wsbParameters != null && (wsbParameters.ParametersType == WsbParametersType.Resource))
                    {
                        language = wsbParameters.Get("language");
                    }
                    if (string.IsNullOrEmpty(language))
                    {
                        throw new WsbException("Language parameter is missing");
                    }
                    url += string.Format("Products/{0}/{1}/LocalizedDetails/{2}", productKey.ProductId, productKey.SkuId, language);
                    break;

                case WsbCommand.GetSeat:
                    url += string.Format("Inventory/{0}/{1}/Seats/{2}", productKey.ProductId, productKey.SkuId, userPrincipalName);
                    break;
                
                case WsbCommand.GetSeats:
                    url += string.Format("Inventory/{0}/{1}/Seats", productKey.ProductId, productKey.SkuId);
                    break;
                            
                // AssignSeat and ReclaimSeat share GetSeat's path. The HTTP method alone tells the
                // three apart: POST for AssignSeat, DELETE for ReclaimSeat and the default GET for
                // GetSeat.
                case WsbCommand.AssignSeat:
                case WsbCommand.ReclaimSeat:
                    if (wsbCommand == WsbCommand.AssignSeat)
                    {
                        method = "POST";
                    }
                    else
                    {
                        method = "DELETE";
                    }
                    url += string.Format("Inventory/{0}/{1}/Seats/{2}", productKey.ProductId, productKey.SkuId, userPrincipalName);
                    break;

                case WsbCommand.GetSeatsAssignedToUser:
                    url += string.Format("Users/{0}/Seats", userPrincipalName);
                    break;

                // Same path as GetSeats but sent as POST. No request body is written anywhere in
                // this method, and ContentLength is set to 0 below.
                case WsbCommand.BulkSeatOperation:
                    method = "POST";
                    url += string.Format("Inventory/{0}/{1}/Seats", productKey.ProductId, productKey.SkuId);
                    break;

                case WsbCommand.GetProductPackages:
                    url += string.Format("Products/{0}/{1}/Packages", productKey.ProductId, productKey.SkuId);
                    break;

                case WsbCommand.GetProductPackage:
                    string packageId = null;

                    // Like the language lookup, packageId is taken only from Resource-type
                    // parameters.
                    if (wsbParameters != null && (wsbParameters.ParametersType == WsbParametersType.Resource))
                    {
                        packageId = wsbParameters.Get("packageId");
                    }
                    if (string.IsNullOrEmpty(packageId))
                    {
                        throw new WsbException("Package id parameter is missing");
                    }
                    url += string.Format("Products/{0}/{1}/Packages/{2}", productKey.ProductId, productKey.SkuId, packageId);
                    break;

                // contentId follows the same Resource-only rule, and this command is sent as POST.
                case WsbCommand.GetOfflineLicense:
                    string contentId = null;
                    method = "POST";

                    if (wsbParameters != null && (wsbParameters.ParametersType == WsbParametersType.Resource))
                    {
                        contentId = wsbParameters.Get("contentId");
                    }
                    if (string.IsNullOrEmpty(contentId))
                    {
                        throw new WsbException("Content id parameter is missing");
                    }
                    url += string.Format("Products/{0}/{1}/OfflineLicense/{2}", productKey.ProductId, productKey.SkuId, contentId);
                    break;

                // A command without a case fails here with a WsbException, which the calling
                // PerformCommand then rewraps.
                default:
                    throw new WsbException(string.Format("Windows Store for Business command '{0}' not yet implemented", wsbCommand.ToString()));
            }

            // Only QueryString-type collections add a query, so one WsbParameters object can feed
            // either the path or the query, never both.
            if (wsbParameters != null && wsbParameters.Count > 0 &&
                wsbParameters.ParametersType == WsbParametersType.QueryString)
            {
                StringBuilder stringBuilder = new StringBuilder();
                string key;
                foreach (object item in wsbParameters.Keys)
                {
                    key = item.ToString();
                    // Keys with several values are repeated, and only the values are escaped: key
                    // k with values "a b" and "c" gives ?k=a%20b&k=c. A key whose values are null
                    // or empty adds nothing.
                    string[] values = wsbParameters.GetValues(key);
                    if (values != null && values.Length > 0)
                    {
                        foreach (string value in values)
                        {
                            if (stringBuilder.Length > 0)
                            {
                                stringBuilder.Append('&');
                            }
                            stringBuilder.Append(key).Append('=').Append(Uri.EscapeDataString(value));
                        }
                    }
                }

                // When no key produced any value, no bare '?' is appended.
                if (stringBuilder.Length > 0)
                {
                    url = url + '?' + stringBuilder.ToString();
                }
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.KeepAlive = true;
            // Every request, including POST and DELETE, is sent with an empty body and the token
            // in a bearer Authorization header.
            request.ContentLength = 0;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Headers.Add("Authorization", string.Format("Bearer {0}", accessToken));

            return request;
        }

        /// <summary>
        /// Builds the WsbException for a failure. A WebException that carries a response yields the
        /// status description, the status code and, for JSON bodies, the server's message; anything
        /// else keeps only the exception's message. Example: description Bad Request with body
        /// {"message":"Bulk operation is blocked. No changes made."} gives "Windows Store for
        /// Business request failed: Bad Request (Bulk operation is blocked. No changes made.)".
        /// </summary>
        private WsbException CreateWsbException(Exception ex)
        {
            if (ex is WebException && ((WebException)ex).Response != null)
            {
                // The using block disposes the error response once its body has been read.
                using (HttpWebResponse httpResponse = (HttpWebResponse)((WebException)ex).Response)
                {
                    string message = "Windows Store for Business request failed: " + httpResponse.StatusDescription;

                    if (httpResponse.ContentType.StartsWith("application/json"))
                    {
                        string jsonResult = null;

                        using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
                        {
                            jsonResult = streamReader.ReadToEnd();
                        }

                        if (!string.IsNullOrEmpty(jsonResult))
                        {
                            // A body that is not valid JSON, or whose message cannot convert to a
                            // string, is ignored, and the message keeps only the status
                            // description.
                            try
                            {
                                #region SCHEMA
                                /*
                                {
                                    "message": "Bulk operation is blocked. No changes made."
                                }
                                */
                                #endregion

                                JObject jsonObject = JObject.Parse(jsonResult);

                                #region SCHEMA
                                /*
                                    "message" (or "Message", which ever comes first)
                                */
                                #endregion
                                JToken node = jsonObject["Message"];
                                // JObject property lookup by name is case-sensitive, so both
                                // spellings are tried, with "Message" taking precedence.
                                if (node == null)
                                {
                                    node = jsonObject["message"];
                                }
                                if (node != null)
                                {
                                    message = message + " (" + (string)node + ")";
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    return new WsbException(message, httpResponse.StatusCode);
                }
            }
            else
            {
                return new WsbException(ex.Message);
            }
        }
    }
}
