using System.Collections.Generic;
using System.Linq;
using Galnelor.ValneLix.Domain;

namespace Galnelor.ValneLix.DomainSettings
{
    /// <summary>
    /// Settings read from the domain database.
    /// </summary>
    public class Settings
    {
        public static Settings Instance { get; } = new Settings();

        /// <summary>
        /// The values of the setting ValneLixRootFolder, read on each call.
        /// </summary>
        public IList<string> ValneLixRootFolder
        {
            get { return GetValues("ValneLixRootFolder"); }
        }

        private static IList<string> GetValues(string key)
        {
            using (var context = new DomainContainer())
            {
                return context.SettingValues.Where(v => v.Setting.Key == key).OrderBy(v => v.Id).Select(v => v.Value).ToList();
            }
        }
    }
}
