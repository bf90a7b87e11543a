/*
 * Sends one HTTPS call to the Android EMM REST endpoint held by a session and returns the response
 * body as a string. Callers set Method, EnterpriseId, ResourceParameters, QueryParameters and
 * Body, then call GetResponse or GetResponseAsync. Both render the address with
 * RenderRequestUriString, attach a bearer token read from the session at send time, and write the
 * UTF-8 body only for non-GET methods. Failures become AndroidEMMException: a parsed
 * AndroidEMMError when the server returns JSON error text, otherwise the HTTP status description
 * or the wrapped exception.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace Welronix.Remote.Google.AndroidEMM
{
    internal class AndroidEMMRequest
    {
        /// <summary>
        /// Its ToString() is sent verbatim as the HTTP verb. Read calls such as AndroidEMMUsers.Get
        /// and List never set it, so they send the enum's default member.
        /// </summary>
        public AndroidEMMRequestMethod Method { get; set; }
        public string EnterpriseId { get; set; } = "";
        public string Body { get; set; } = "";
        /// <summary>
        /// Appended as a path segment after the enterprise id, for example "users/u1" or
        /// "users/u1/token".
        /// </summary>
        public string ResourceParameters { get; set; } = "";
        public string Uri { get; set; } = "";
        /// <summary>
        /// This collection is get-only, but collection-initializer syntax still adds to it
        /// (AndroidEMMUsers.List does this). A key may hold several values.
        /// </summary>
        public NameValueCollection QueryParameters { get; } = new NameValueCollection();

        private AndroidEMMSession Session { get; set; }

        /// <summary>
        /// The base address is copied from the session here, so later changes to the session's Uri
        /// don't affect this request. A null session gives ArgumentException rather than
        /// ArgumentNullException.
        /// </summary>
        internal AndroidEMMRequest(AndroidEMMSession session)
        {
            if (session == null)
            {
                throw new ArgumentException("Android EMM session must not be null");
            }
            if (string.IsNullOrEmpty(session.Uri))
            {
                throw new ArgumentException("Android EMM Uri must be provided");
            }
            if (!session.Uri.StartsWith("https://"))
            {
                throw new ArgumentException("Android EMM Uri must have a https:// prefix");
            }

            this.Uri = session.Uri;
            Session = session;
        }

        public bool HasBody => !string.IsNullOrEmpty(Body);

        public byte[] RenderBody()
        {
            // Returns an empty array when there is no body, never null.
            return HasBody ? Encoding.UTF8.GetBytes(Body) : new byte[] { };
        }

        public string RenderRequestUriString()
        {
            var sb = new StringBuilder(Uri);

            if (!string.IsNullOrEmpty(EnterpriseId))
            {
                sb.Append('/').Append(EnterpriseId);
            }

            if (!string.IsNullOrEmpty(ResourceParameters))
            {
                sb.Append('/').Append(ResourceParameters);
            }

            if (QueryParameters.Count > 0)
            {
                sb.Append('?');

                // Counts the pairs already written, so '&' goes only between pairs and never
                // straight after '?'.
                var first = 0;
                foreach (var key in QueryParameters.Keys)
                {
                    var keyString = key.ToString();
                    var items = QueryParameters.GetValues(keyString);
                    if (items?.Length > 0)
                    {
                        // A key with several values is repeated, for example "a=1&a=2".
                        foreach (var valueString in items)
                        {
                            if (first++ > 0)
                            {
                                sb.Append('&');
                            }
                            sb.Append(keyString).Append('=').Append(WebUtility.UrlEncode(valueString));
                        }
                    }
                }
            }

            return sb.ToString();
        }

        public string GetResponse()
        {
            // The URI, token and headers are prepared outside the try block. A token failure from
            // Session.AccessToken, or a WebException while opening the request stream, therefore
            // reaches the caller without the wrapping done below.
            var request = (HttpWebRequest) WebRequest.Create(RenderRequestUriString());
            request.Method = Method.ToString();
            // A zero length is the default, so bodyless requests and GET requests send an empty
            // entity.
            request.ContentLength = 0;
            request.Headers.Add("Authorization", "Bearer " + Session.AccessToken);
            request.ContentType = "application/x-www-form-urlencoded";

            // A GET ignores any Body. Otherwise the content type switches to JSON and the length
            // is the UTF-8 byte count, not the character count.
            if(Method != AndroidEMMRequestMethod.GET && HasBody)
            {
                request.ContentType = "application/json";
                var bodyStream = RenderBody();
                request.ContentLength = bodyStream.Length;

                using(var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bodyStream, 0, bodyStream.Length);
                }
            }

            string responseBody = "";

            try
            {
                using(var response = (HttpWebResponse) request.GetResponse())
                {
                    // Any other success status, such as 204, returns the empty string.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            responseBody = streamReader.ReadToEnd();
                        }
                    }
                }
                return responseBody;
                
            }
            catch (WebException ex)
            {
                // No response, for example a failed connection or a timeout, so only the transport
                // exception can be wrapped.
                if (ex.Response == null)
                {
                    throw new AndroidEMMException(ex);
                }

                using (var errorResponse = (HttpWebResponse)ex.Response)
                {
                    string errorMessage = errorResponse.StatusDescription;
                    
                    using (var streamReader = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseBody = streamReader.ReadToEnd();
                    }

                    // Builds a structured error only when the body is non-empty and declared as
                    // JSON. For example, a 403 with an HTML body yields an exception carrying just
                    // the status description.
                    if (!string.IsNullOrEmpty(responseBody)
                        && errorResponse.ContentType.Contains("application/json"))
                    {
                        throw new AndroidEMMException(new AndroidEMMError(responseBody));
                    }
                    else
                    {
                        throw new AndroidEMMException(errorMessage);
                    }
                }

            }
            catch (Exception other)
            {
                // This handler doesn't see the AndroidEMMException thrown by the WebException
                // handler above, because sibling catch clauses don't catch each other's throws.
                // Those exceptions reach the caller unchanged.
                throw new AndroidEMMException(other);
            }
        }

        /// <summary>
        /// Mirrors GetResponse step for step. The token fetch and GetRequestStream still run
        /// synchronously; only the body write, the response and the reads are awaited.
        /// </summary>
        public async Task<string> GetResponseAsync()
        {
            var request = (HttpWebRequest)WebRequest.Create(RenderRequestUriString());
            request.Method = Method.ToString();
            request.ContentLength = 0;
            request.Headers.Add("Authorization", "Bearer " + Session.AccessToken);
            request.ContentType = "application/x-www-form-urlencoded";

            if (Method != AndroidEMMRequestMethod.GET && HasBody)
            {
                request.ContentType = "application/json";
                var bodyStream = RenderBody();
                request.ContentLength = bodyStream.Length;

                using(var requestStream = request.GetRequestStream())
                {
                    await requestStream.WriteAsync(bodyStream, 0, bodyStream.Length);
                }
            }

        
            string responseBody = "";

            try
            {
                // The response is cast to HttpWebResponse to read the status code and stream,
                // matching the synchronous path.
                using (var response = (await request.GetResponseAsync()))
                {
                    if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                    {
                        using (var streamReader = new StreamReader(((HttpWebResponse)response).GetResponseStream(), Encoding.UTF8))
                        {
                            responseBody = await streamReader.ReadToEndAsync();
                        }
                    }
                }
                return responseBody;

            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    throw new AndroidEMMException(ex);
                }

                using (var errorResponse = (HttpWebResponse)ex.Response)
                {
                    string errorMessage = errorResponse.StatusDescription;

                    using (var streamReader = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseBody = await streamReader.ReadToEndAsync();
                    }

                    if (!string.IsNullOrEmpty(responseBody)
                        && errorResponse.ContentType.Contains("application/json"))
                    {
                        throw new AndroidEMMException(new AndroidEMMError(responseBody));
                    }
                    else
                    {
                        throw new AndroidEMMException(errorMessage);
                    }
                }
            }
            catch (Exception other)
            {
                throw new AndroidEMMException(other);
            }
        }
    }
}
