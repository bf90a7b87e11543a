using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Welronix.Remote.Google.AndroidEMM
{
    /// <summary>
    /// Reads the PEM private key of a service account (PKCS#8 or PKCS#1) into an RSACryptoServiceProvider,
    /// the key type JsonWebToken signs with.
    /// </summary>
    public class AndroidEMMPemContext : AndroidEMMContext
    {
        public RSA ConvertPrivateKeyToRSAFromPEM(string pem)
        {
            if (string.IsNullOrEmpty(pem))
                throw new AndroidEMMException("A PEM private key must be provided");

            object key;
            using (StringReader reader = new StringReader(pem))
                key = new PemReader(reader).ReadObject();
            if (key is AsymmetricCipherKeyPair)
                key = ((AsymmetricCipherKeyPair)key).Private;
            RsaPrivateCrtKeyParameters rsaKey = key as RsaPrivateCrtKeyParameters;
            if (rsaKey == null)
                throw new AndroidEMMException("The PEM text holds no RSA private key");

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(rsaKey));
            return rsa;
        }
    }
}
