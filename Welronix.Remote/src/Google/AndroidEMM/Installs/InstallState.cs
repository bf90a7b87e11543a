using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Installs
{
    public enum InstallState
    {
        /** The app is not yet installed but will be installed. */
        InstallPending,

        /** The app is installed. */
        Installed,
    }
}
