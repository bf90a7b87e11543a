using System.Security.Cryptography.X509Certificates;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
namespace Welronix.Remote.Microsoft.Azure {

  /// <summary>
  /// Azure (or Azure AD) public keys fetcher
  /// </summary>
  /// <remarks>Azure (or Azure AD) responds to requests for public keys.
  /// This class binds to the public keys discovery endpoint provided by Microsoft in order to validate 
  /// the signing certificate on any JWTs, or indeed any signed XML that is passed their way.
  ///
  /// This test/validation process is important to ensure the authenticity of those requests.
  ///
  /// This wrapper/binding also caches the X509 certificates held in memory to reduce any http activity.</remarks>
  public class AzurePublicKeys {

    // Cache the certificates fetched in memory
    private static Dictionary<string, X509Certificate2> signingCertificates = new Dictionary<string, X509Certificate2>();

    /// <summary>
    /// Gets or sets the public key discovery URL.
    /// </summary>
    /// <value>
    /// The public key discovery URL.
    /// </value>
    public string PrimaryPublicKeysUrl { get; set; }

    /// <summary>
    /// Gets or sets the secondary public keys URL.
    /// </summary>
    /// <value>
    /// The secondary public keys URL.
    /// </value>
    public string SecondaryPublicKeysUrl { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AzurePublicKeys"/> class.
    /// </summary>
    public AzurePublicKeys() {
      PrimaryPublicKeysUrl = "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration";
      SecondaryPublicKeysUrl = "https://login.microsoftonline.com/common/discovery/v2.0/keys";
    }

    /// <summary>
    /// Fetches the public signing certificate from the key discovery service for the certificate thumbprint specified.
    /// </summary>
    /// <param name="certificateThumbprint">The certificate thumb print.</param>
    /// <returns></returns>
    /// <exception cref="System.ArgumentException">Certificate thumbprint must be provided</exception>
    public X509Certificate2 FetchPublicSigningCertificate(string certificateThumbprint) {
      // Validate that we have a certificate thumbprint, otherwise blow chucks!
      if (string.IsNullOrEmpty(certificateThumbprint)) {
        throw new ArgumentException("Certificate thumbprint must be provided");
      }

      // Return any cached version of the certificate
      lock (signingCertificates) {
        if (signingCertificates.ContainsKey(certificateThumbprint)) {
          return (signingCertificates[certificateThumbprint]);
        }
      }

      X509Certificate2 x509Certificate = null;
      // Call the public signing certificates URL to get the list of public keys
      // and use the passed certificate thumbprint to match the corresponding public key (base 64 encoded)
      // in the certificate collection from Microsoft.
      string jwksUri = string.Empty;
      string jsonPublicKeys;
      try {
        jsonPublicKeys = DownloadPublicSigningKeys(PrimaryPublicKeysUrl);
        JObject jObjectPublicKeys = JObject.Parse(jsonPublicKeys);
        // The primary URL is a discovery document. If it holds no matching key, its jwks_uri is
        // followed, and that URL is recorded for the secondary check below.
        x509Certificate = FindSigningCertificate(certificateThumbprint, jObjectPublicKeys);
        // If we don't find the X509 certificate, then look for and go to the jwks_uri
        if (x509Certificate == null) {
          JToken jToken;
          if ((jToken = jObjectPublicKeys["jwks_uri"]) != null) {
            jwksUri = (string)jToken;
            jsonPublicKeys = DownloadPublicSigningKeys(jwksUri);
            x509Certificate = FindSigningCertificate(certificateThumbprint, JObject.Parse(jsonPublicKeys));
          }
        }
      } catch (Exception) {
      }

      // If we don't find the X509 certificate, then try the secondary URL 
      if (x509Certificate == null && SecondaryPublicKeysUrl != jwksUri) {
        try {
          jsonPublicKeys = DownloadPublicSigningKeys(SecondaryPublicKeysUrl);
          x509Certificate = FindSigningCertificate(certificateThumbprint, JObject.Parse(jsonPublicKeys));
        } catch (Exception) {
        }
      }

      // If we now have the certificate, cache it
      if (x509Certificate != null) {
        // Only a certificate that was found is cached, so a null result is retried on the next
        // call.
        lock (signingCertificates) {
          signingCertificates[certificateThumbprint] = x509Certificate;
        }
      }
      // Null means no source produced a match; callers must treat that as an unverified signature.
      return (x509Certificate);
    }

    /// <summary>
    /// Finds the signing certificate.
    /// </summary>
    /// <param name="certificateThumbprint">The certificate thumbprint.</param>
    /// <param name="jObject">The j object.</param>
    /// <returns></returns>
    private X509Certificate2 FindSigningCertificate(string certificateThumbprint, JObject jObject) {
      X509Certificate2 x509Certificate = null;

      // Essentially from the returned JSON array of key objects, find the key object with a thumbprint (x5t) that matches the
      // thumbprint the caller told us about in their signed request.
      // If we fail to find a match, it means the request is potentially fraudulent and should not be answered in any way!
      JToken jToken = jObject["keys"];
      if (jToken != null && jToken is JArray) {
        // The match on x5t is exact and case-sensitive. The first entry of the x5c chain is taken
        // as the base64 certificate.
        jToken = ((JArray)jToken).FirstOrDefault(j => (string)j["x5t"] == certificateThumbprint).SelectToken("x5c").First();
        if (jToken != null) {
          x509Certificate = new X509Certificate2(Convert.FromBase64String((string)jToken));
        }
      }
      return (x509Certificate);
    }

    /// <summary>
    /// Downloads the public signing keys.
    /// </summary>
    /// <returns></returns>
    private string DownloadPublicSigningKeys(string url) {
      HttpWebResponse httpResponse = null;
      try {
        // Setup the static HTTP request and configure
        HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(url);
        httpRequest.Method = "GET";
        // KeepAlive is off, so each download uses a new connection and closes it afterwards.
        httpRequest.KeepAlive = false;

        httpResponse = (HttpWebResponse)httpRequest.GetResponse();
        if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK) {
          // StartsWith also accepts a charset suffix, such as "application/json; charset=utf-8".
          if (httpResponse.ContentType.StartsWith("application/json")) {
            // And read the response back string...
            using (var sr = new System.IO.StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8)) {
              return (sr.ReadToEnd());
            }
          }
          throw (new Exception("Expected content type 'application/json' but got '" + httpResponse.ContentType + "'"));
        }
        throw new Exception("Failed to download public signing certificate - " + httpResponse.StatusCode + ": " + httpResponse.StatusDescription);
      } catch (WebException webEx) {
        using (HttpWebResponse webResponse = webEx.Response as HttpWebResponse) {
          // HTTP errors are rethrown as plain exceptions carrying the server status text when a
          // response exists, or the transport message when it does not.
          throw (new Exception("Public signing certificate request failed: " + (webResponse != null ? webResponse.StatusDescription : webEx.Message)));
        }
      } finally {
        // The response is closed on every path, including the early return of the body.
        if (httpResponse != null) {
          httpResponse.Close();
        }
      }
    }

  }
}
