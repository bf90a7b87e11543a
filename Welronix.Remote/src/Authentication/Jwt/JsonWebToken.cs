/*
 * Parses, creates and checks compact JSON web tokens, which are three base64url segments joined by
 * dots. The constructor decodes the header and claims segments into typed properties and keeps the
 * raw segments for later signature checks. Create builds and RSA-signs a new token, then runs it
 * back through that constructor. ValidateSignature checks the stored signature against a SHA-256
 * hash of the first two segments, and the static base64url helpers serve all three paths.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Util;

namespace Welronix.Remote.Authentication.Jwt {
	public class JsonWebToken {
		/// <summary>
		/// These hold the raw, still-encoded segments; ValidateSignature hashes the first two
		/// exactly as received.
		/// </summary>
		private string headers;
		private string claims;
		private string signature;
		public string Token { get; private set; }

		// Headers
		public string TokenType { get; private set; }
		public string ContentType { get; private set; }
		public string AuthCodeAlgorithm { get; private set; }
		public string KeyId { get; private set; }
		public string x509Url { get; private set; }
		public string x509Thumbprint { get; private set; }

		// Claims
		public string Audience { get; private set; }
		public string Issuer { get; private set; }
		public DateTime IssuedAt { get; private set; }
		public DateTime NotBefore { get; private set; }
		public DateTime ExpirationTime { get; private set; }
		public string ApplicationId { get; private set; }
		public string AppContextRef { get; private set; }
		public string AuthContextRef { get; private set; }
		public string IdentityProvider { get; private set; }
		public string ObjectIdentifier { get; private set; }
		public string Subject { get; private set; }
		public string TenantId { get; private set; }
		public string Version { get; private set; }
		public string Scope { get; private set; }
		public string UserPrincipalName { get; private set; }
		public string DeviceId { get; private set; }

		public JsonWebToken(string jsonWebTokenString) {
			// Splitting on dots must give exactly three parts, so a token without a signature
			// segment, such as "a.b", is rejected.
			string[] segments = jsonWebTokenString.Split('.');
			if (segments.Length != 3) {
				throw new ArgumentException("Invalid JSON web token. Wrong number of segments");
			}

			headers = segments[0];
			claims = segments[1];
			signature = segments[2];

			JObject headerObj = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(headers)));
			JToken jsonToken;

			// typ and alg must be present or the constructor throws. The other header fields are
			// optional.
			if ((jsonToken = headerObj["typ"]) != null) {
				TokenType = (string)jsonToken;
			} else {
				throw new ArgumentException("Mandatory header field Token type (typ) is missing");
			}

			if ((jsonToken = headerObj["alg"]) != null) {
				AuthCodeAlgorithm = (string)jsonToken;
			} else {
				throw new ArgumentException("Mandatory header field Authentication code algorithm (alg) is missing");
			}

			if ((jsonToken = headerObj["cty"]) != null) ContentType = (string)jsonToken;
			if ((jsonToken = headerObj["kid"]) != null) KeyId = (string)jsonToken;
			if ((jsonToken = headerObj["x5u"]) != null) x509Url = (string)jsonToken;
			if ((jsonToken = headerObj["x5t"]) != null) x509Thumbprint = (string)jsonToken;

			// Claims are decoded from the stored segment through the Claims property.
			JObject claimsObj = JObject.Parse(Claims);

			if ((jsonToken = claimsObj["aud"]) != null) Audience = (string)jsonToken;
			if ((jsonToken = claimsObj["iss"]) != null) Issuer = (string)jsonToken;
			// Time claims are read as unsigned integers and converted by
			// Codec.DateTimeFromUnixTime. An absent claim leaves the DateTime default.
			if ((jsonToken = claimsObj["iat"]) != null) IssuedAt = Codec.DateTimeFromUnixTime((uint)jsonToken);
			if ((jsonToken = claimsObj["nbf"]) != null) NotBefore = Codec.DateTimeFromUnixTime((uint)jsonToken);
			if ((jsonToken = claimsObj["exp"]) != null) ExpirationTime = Codec.DateTimeFromUnixTime((uint)jsonToken);
			if ((jsonToken = claimsObj["appid"]) != null) ApplicationId = (string)jsonToken;
			if ((jsonToken = claimsObj["appidacr"]) != null) AppContextRef = (string)jsonToken;
			if ((jsonToken = claimsObj["acr"]) != null) AuthContextRef = (string)jsonToken;
			if ((jsonToken = claimsObj["idp"]) != null) IdentityProvider = (string)jsonToken;
			if ((jsonToken = claimsObj["oid"]) != null) ObjectIdentifier = (string)jsonToken;
			if ((jsonToken = claimsObj["sub"]) != null) Subject = (string)jsonToken;
			if ((jsonToken = claimsObj["tid"]) != null) TenantId = (string)jsonToken;
			if ((jsonToken = claimsObj["ver"]) != null) Version = (string)jsonToken;
			if ((jsonToken = claimsObj["scp"]) != null) Scope = (string)jsonToken;
			if ((jsonToken = claimsObj["upn"]) != null) UserPrincipalName = (string)jsonToken;
			if ((jsonToken = claimsObj["deviceid"]) != null) DeviceId = (string)jsonToken;

			// Token is set last, so it holds the input only once every segment has parsed.
			Token = jsonWebTokenString;
		}

		/// <summary>
		/// Decodes the segment again on every read instead of caching the text.
		/// </summary>
		public string Claims {
			get {
				return Encoding.UTF8.GetString(Base64UrlDecode(claims));
			}
		}

		public static JsonWebToken Create(string issuer, string scope, string audience, RSA privateKey) {
			//Header start
			JObject headerObj = new JObject();
			// Header and claims are serialised without whitespace before encoding, so the signed
			// bytes are the compact JSON.
			headerObj.Add("alg", "RS256");
			headerObj.Add("typ", "JWT");
			string encodedHeaders = Base64UrlEncode(Encoding.UTF8.GetBytes(headerObj.ToString(Formatting.None)));
			//Header end

			//Claims start
			JObject claimsObj = new JObject();
			claimsObj.Add("iss", issuer); //max length = 128
			claimsObj.Add("scope", scope); //space separated list of scopes. ex: "https://manage.dev.live.com/.default"
			claimsObj.Add("aud", audience);
			// Expiry is set 59 minutes after the issue time taken on the next line.
			claimsObj.Add("exp", Codec.DateTimeToUnixTime(DateTime.UtcNow.AddMinutes(59)));
			claimsObj.Add("iat", Codec.DateTimeToUnixTime(DateTime.UtcNow));
			string encodedClaims = Base64UrlEncode(Encoding.UTF8.GetBytes(claimsObj.ToString(Formatting.None)));
			//Claims end
			string jwtUnsigned = encodedHeaders + "." + encodedClaims;

			//Signature start
			byte[] encData_byte = new byte[jwtUnsigned.Length];
			encData_byte = System.Text.Encoding.UTF8.GetBytes(jwtUnsigned);
			// Signs the UTF-8 bytes of "header.claims" with SHA-256. The key must be an
			// RSACryptoServiceProvider or the cast throws.
			string encodedSignature = Base64UrlEncode(((RSACryptoServiceProvider)privateKey).SignData(encData_byte, "SHA256"));
			//Signature end

			string jwtString = jwtUnsigned + "." + encodedSignature;
			// Re-parsing the finished string fills the header and claim properties the same way as
			// for a received token.
			return new JsonWebToken(jwtString);
		}

		/// <summary>
		/// Verify the 'signature' segment with the supplied public signing certificate ('x5t' and 'x5u' claims identifies these certificates).
		/// </summary>
		public bool ValidateSignature(X509Certificate2 publicSigningCertificate) {
			if (string.IsNullOrEmpty(headers)) throw new Exception("No header segment found");
			if (string.IsNullOrEmpty(claims)) throw new Exception("No claims segment found");
			if (string.IsNullOrEmpty(signature)) throw new Exception("No signature segment found");
			// The certificate's public key has the same cast requirement: it must be an
			// RSACryptoServiceProvider.
			RSACryptoServiceProvider pubKey = (RSACryptoServiceProvider)publicSigningCertificate.PublicKey.Key;
			SHA256Managed managedHash = new SHA256Managed();
			// The signed input is the two encoded segments joined by a dot. It is hashed once here
			// and passed to VerifyHash with the SHA-256 OID, and a mismatch returns false.
			byte[] headerClaimBytes = managedHash.ComputeHash(Encoding.ASCII.GetBytes(headers + "." + claims)); //hash of the header and claim
			// Throws FormatException if signature is not a valid Base-64 string.
			return pubKey.VerifyHash(headerClaimBytes, CryptoConfig.MapNameToOID("SHA256"), Base64UrlDecode(signature));
		}

		public static byte[] Base64UrlDecode(string data) {
			data = data.Replace('-', '+').Replace('_', '/');
			// Restores the padding that base64url drops, using (4 - len % 4) % 4 equals signs. A
			// length of 3 gets one '=', a length of 2 gets two, and an exact multiple of 4 gets
			// none.
			data = data.PadRight(data.Length + (4 - data.Length % 4) % 4, '=');
			return Convert.FromBase64String(data);
		}

		public static string Base64UrlEncode(byte[] data) {
			// For example, bytes FB FF give "+/8=" in standard base64, which becomes "-_8".
			return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
		}

		// Cast JsonWebToken object to the Token string containing the JSON web token.
		// Usage (string)jwt
		public static implicit operator string(JsonWebToken jwt) {
			// A token with no Token value converts to an empty string rather than null.
			return jwt.Token ?? "";
		}
	}
}
