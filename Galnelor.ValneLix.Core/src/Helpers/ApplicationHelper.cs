/*
 * Builds two folder paths under the first configured root folder: an Activities folder that is
 * created on demand whenever its path is read, and a CoreScripts folder that is returned without
 * checking that it exists.
 */
using System.IO;
using Galnelor.ValneLix.Domain.Helpers;
using Galnelor.ValneLix.DomainSettings;

namespace Galnelor.ValneLix.Core.Helpers
{
    public class ApplicationHelper : IApplicationHelper
    {
        public string ExecutablePath => GetExecutablePath();

        public string CoreScripts => System.IO.Path.Combine(Settings.Instance.ValneLixRootFolder[0], "CoreScripts");

        private static string GetExecutablePath()
        {
            var executablePath = System.IO.Path.Combine(Settings.Instance.ValneLixRootFolder[0], "Activities\\");
            if (!Directory.Exists(executablePath))
            {
                Directory.CreateDirectory(executablePath);
            }
            return executablePath;
        }
    }
}
