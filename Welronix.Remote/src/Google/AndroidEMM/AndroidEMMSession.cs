/*
 * Represents one authenticated connection to the Android EMM API. It holds the service account, an
 * OAuth2 helper, and the manager that supplies the endpoint addresses. It creates one resource
 * object per API area, each given this session, so all of them share the same token source and
 * base address. Requests read AccessToken and Uri from the session, and because the constructor is
 * internal, only code in this assembly can create a session.
 */
using System;
using Welronix.Remote.Google.AndroidEMM.Enterprises;
using Welronix.Remote.Google.AndroidEMM.Users;
using Welronix.Remote.Google.AndroidEMM.Permissions;
using Welronix.Remote.Google.AndroidEMM.Products;
using Welronix.Remote.Google.AndroidEMM.Entitlements;
using Welronix.Remote.Google.AndroidEMM.Devices;
using Welronix.Remote.Google.AndroidEMM.Installs;
using Welronix.Remote.Google.AndroidEMM.GroupLicenses;
using Welronix.Remote.Google.AndroidEMM.GroupLicenseUsers;
using Welronix.Remote.Google.AndroidEMM.ManagedConfigurations.ForUser;
using Welronix.Remote.Google.AndroidEMM.ManagedConfigurations.ForDevice;
using Welronix.Remote.Google.AndroidEMM.ServiceAccountKeys;
using Welronix.Remote.Google.AndroidEMM.Extras;
using Welronix.Remote.OAuth;

namespace Welronix.Remote.Google.AndroidEMM
{
    /// <summary>
    /// Authenticated session that should be used for all relevant EMM API methods
    /// </summary>
    public class AndroidEMMSession
    {
        /// <summary>
        /// Only Expires guards against null here; AccessToken calls into it directly.
        /// </summary>
        private OAuth2 oauth2 = null;

        public AndroidEMMServiceAccount Account { get; private set; }
        public AndroidEMMEnterprises Enterprises { get; private set; }
        public AndroidEMMUsers Users { get; private set; }
        public AndroidEMMPermissions Permissions { get; private set; }
        public AndroidEMMProducts Products { get; private set; }
        public AndroidEMMEntitlements Entitlements { get; private set; }
        public AndroidEMMDevices Devices { get; private set; }
        public AndroidEMMInstalls Installs { get; private set; }
        public AndroidEMMGroupLicenses GroupLicenses { get; private set; }
        public AndroidEMMGroupLicenseUsers GroupLicenseUsers { get; private set; }
        public AndroidEMMServiceAccountKeys ServiceAccountKeys { get; private set; }
        public AndroidEMMManagedConfigurationsForUser ManagedConfigurationsForUser { get; private set; }
        public AndroidEMMManagedConfigurationsForDevice ManagedConfigurationsForDevice { get; private set; }
        public AndroidEMMExtras Extras { get; private set; }

        /// <summary>
        /// Gives DateTime.MinValue when there is no OAuth2 helper.
        /// </summary>
        public DateTime Expires => oauth2?.Expires ?? new DateTime();

        private AndroidEMMManager Manager { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        internal AndroidEMMSession(AndroidEMMManager emmManager, AndroidEMMServiceAccount emmAccount, OAuth2 oauth2)
        {
            Manager = emmManager;
            Account = emmAccount;
            this.oauth2 = oauth2;

            // The resources are built after Manager, Account and oauth2 are set, so the first
            // request they make can read the token and Uri.
            Enterprises = new AndroidEMMEnterprises(this);
            Users = new AndroidEMMUsers(this);
            Permissions = new AndroidEMMPermissions(this);
            Products = new AndroidEMMProducts(this);
            Entitlements = new AndroidEMMEntitlements(this);
            Devices = new AndroidEMMDevices(this);
            Installs = new AndroidEMMInstalls(this);
            GroupLicenses = new AndroidEMMGroupLicenses(this);
            GroupLicenseUsers = new AndroidEMMGroupLicenseUsers(this);
            ServiceAccountKeys = new AndroidEMMServiceAccountKeys(this);
            ManagedConfigurationsForUser = new AndroidEMMManagedConfigurationsForUser(this);
            ManagedConfigurationsForDevice = new AndroidEMMManagedConfigurationsForDevice(this);
            Extras = new AndroidEMMExtras(this);
        }

        /// <summary>
        /// Calls Authenticate on every read, and each request send reads it once, so reuse of
        /// tokens depends on the OAuth2 helper. The cached flag is ignored, and a failed
        /// authentication throws before any HTTP call is made.
        /// </summary>
        internal string AccessToken
        {
            get
            {
                string accessToken;
                bool cached;

                if (!oauth2.Authenticate(out accessToken, out cached))
                {
                    throw new AndroidEMMException("Failed to get Access token from OAuth2");
                }

                return accessToken;
            }
        }

        internal string Uri => Manager.AndroidEMMUri;

        internal string PermissionsUri => Manager.PermissionsUri;
    }
}
