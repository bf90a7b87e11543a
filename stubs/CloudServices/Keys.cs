// Part of the cloud services stand-in: RSA keys, the self-signed certificate of the stand-in and JWT
// signing and checking (RS256), made with BouncyCastle.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace CloudServices
{
    public class Keys
    {
        private readonly AsymmetricCipherKeyPair pair;

        public X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// A new key pair and a self-signed certificate for the given host name.
        /// </summary>
        public Keys(string host)
        {
            pair = NewPair();
            Org.BouncyCastle.X509.X509V3CertificateGenerator generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=" + host);
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(pair.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
            // Mono cannot attach a private key to a certificate, but loads both from PKCS#12.
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream pfx = new MemoryStream())
            {
                store.Save(pfx, "key".ToCharArray(), new SecureRandom());
                Certificate = new X509Certificate2(pfx.ToArray(), "key", X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>
        /// The certificate thumbprint as a JWT x5t header (base64url of the SHA-1 hash).
        /// </summary>
        public string X5t { get { return Base64Url(Certificate.GetCertHash()); } }

        public string SignJwt(JObject header, JObject claims)
        {
            return SignJwt(header, claims, ToRsa((RsaPrivateCrtKeyParameters)pair.Private));
        }

        public static AsymmetricCipherKeyPair NewPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// The private key as PEM (PKCS#8, "BEGIN PRIVATE KEY"), the form of a Google service account file.
        /// </summary>
        public static string PrivateKeyPem(AsymmetricCipherKeyPair keyPair)
        {
            using (StringWriter writer = new StringWriter())
            {
                new PemWriter(writer).WriteObject(new Pkcs8Generator(keyPair.Private));
                return writer.ToString();
            }
        }

        public static RSACryptoServiceProvider ToRsa(RsaKeyParameters key)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(key is RsaPrivateCrtKeyParameters ? DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)key) : DotNetUtilities.ToRSAParameters(key));
            return rsa;
        }

        public static string SignJwt(JObject header, JObject claims, RSACryptoServiceProvider key)
        {
            string unsigned = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            return unsigned + "." + Base64Url(key.SignData(Encoding.UTF8.GetBytes(unsigned), "SHA256"));
        }

        /// <summary>
        /// The claims of an RS256 JWT whose signature the key verifies; null otherwise.
        /// </summary>
        public static JObject VerifyJwt(string jwt, RSACryptoServiceProvider key)
        {
            string[] parts = (jwt ?? "").Split('.');
            if (parts.Length != 3)
                return null;
            JObject header = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[0])));
            if ((string)header["alg"] != "RS256")
                return null;
            if (!key.VerifyData(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), "SHA256", Base64UrlDecode(parts[2])))
                return null;
            return JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
        }

        public static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static byte[] Base64UrlDecode(string data)
        {
            data = data.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(data.PadRight(data.Length + (4 - data.Length % 4) % 4, '='));
        }

        public static long UnixTime(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
