/*
 * Contract for turning a PEM private key string into an RSA object.
 */
using System.Security.Cryptography;

namespace Welronix.Remote.Google.AndroidEMM
{
    public interface AndroidEMMContext
    {
        RSA ConvertPrivateKeyToRSAFromPEM(string pem);
    }
}
