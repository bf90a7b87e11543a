using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.ServiceAccountKeys
{
    public enum ServiceAccountKeyType
    {
        /** A Google-provided public/private key pair. */
        GoogleCredentials,

        /** A user generated public/private key pair. */
        Pkcs12
    }
}
