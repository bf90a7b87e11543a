/*
 * Turns a service account into an authenticated Android EMM session. EstablishSession builds a
 * JSON Web Token from the account's client email, the configured Scope and TokenUri, and the
 * account's PEM private key converted to RSA by the context. It exchanges that token through
 * OAuth2 and hands the manager, the account and the authenticated OAuth2 object to a new
 * AndroidEMMSession.
 */
using Welronix.Remote.Authentication.Jwt;
using Welronix.Remote.OAuth;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM
{
    public class AndroidEMMManager
    {
        public const string DefaultTokenUri = "https://www.googleapis.com/oauth2/v4/token";
        public const string DefaultScope = "https://www.googleapis.com/auth/androidenterprise";
        public const string DefaultAndroidEMMUri = "https://www.googleapis.com/androidenterprise/v1/enterprises";
        public const string DefaultPermissionsUri = "https://www.googleapis.com/androidenterprise/v1/permissions";

        protected internal AndroidEMMContext Context { get; private set; }

        /// <summary>
        /// Scope and TokenUri are read only when a session is established, so a change takes effect
        /// only if it is made before calling EstablishSession.
        /// </summary>
        public string TokenUri { get; set; } = DefaultTokenUri;
        public string Scope { get; set; } = DefaultScope;
        public string AndroidEMMUri { get; set; } = DefaultAndroidEMMUri;
        public string PermissionsUri { get; set; } = DefaultPermissionsUri;

        public AndroidEMMManager(AndroidEMMContext context)
        {
            if (context == null)
                throw new AndroidEMMException("Android EMM context must not be null");

            Context = context;
        }

        public AndroidEMMSession EstablishSession(AndroidEMMServiceAccount serviceAccount)
        {
            return new AndroidEMMSession(this, serviceAccount, Authenticate(serviceAccount));
        }

        private OAuth2 Authenticate(AndroidEMMServiceAccount serviceAccount)
        {
            var oauth2 = new OAuth2(JsonWebToken.Create(serviceAccount.ClientEmail, Scope, TokenUri, Context.ConvertPrivateKeyToRSAFromPEM(serviceAccount.PrivateKey)));
            string error;
            bool retry;

            // A failed exchange throws AndroidEMMException, so a session is never created without
            // a successful authentication.
            if (!oauth2.Authenticate(out error, out retry))
                throw new AndroidEMMException("Failed to authenticate using OAuth2");

            return oauth2;
        }
    }
}
