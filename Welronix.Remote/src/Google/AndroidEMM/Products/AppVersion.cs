/*
 * Immutable pair of a version string and a version code, both kept as strings, built internally
 * while Product parses its appVersion list.
 */
namespace Welronix.Remote.Google.AndroidEMM.Products
{
    public class AppVersion
    {
        public string VersionString { get; private set; } = "";
        public string VersionCode { get; private set; } = "";

        internal AppVersion(string versionString, string versionCode)
        {
            this.VersionString = versionString;
            this.VersionCode = versionCode;
        }
    }
}
