/*
 * Pairs a VppUser with the store apps its licenses cover: FromUser copies the user through the
 * base constructor and makes one lookup per distinct adam id among the user's licenses, skipping
 * ids the store cannot find.
 */
namespace Welronix.Remote.Apple.Vpp
{
    public class VppLicensedUser : VppUser
    {
        public VppLicensedApp[] LicensedApps { get; private set; }

        private VppLicensedUser()
        {
        }

        private VppLicensedUser(VppUser vppUser, VppLicensedApp[] licensedApps) : base(vppUser)
        {
            LicensedApps = licensedApps;
        }

        public static VppLicensedUser FromUser(VppUser vppUser)
        {
            // Without a session, each lookup sends no token cookie and uses "us" as the country.
            return FromUser(vppUser, null);
        }

        public static VppLicensedUser FromUser(VppUser vppUser, VppSession vppSession)
        {
            return new VppLicensedUser(vppUser, VppLicensedApp.FromLicense(vppUser.Licenses, vppSession));
        }
    }
}
