/*
 * Holds the one shared cache for PowerShell script text, named AP_POWERSHELL_SCRIPT_CACHE and
 * reached through Instance. The object lives in a static field of the nested class. GetItem always
 * passes false as the base lookup's second argument.
 */
using Galnelor.ValneLix.AuthorizationModule.Caching;

namespace Galnelor.ValneLix.Core.Powershell
{
    public class PowershellCacheProvider : CacheProviderBase
    {
        private class Nested
        {
            // ReSharper disable once MemberHidesStaticFromOuterClass
            internal static readonly PowershellCacheProvider instance = new PowershellCacheProvider();
        }
        protected PowershellCacheProvider() : base("AP_POWERSHELL_SCRIPT_CACHE", 2)
        {

        }

        public static PowershellCacheProvider Instance => Nested.instance;

        public virtual void AddItem(string key, object value)
        {
            base.AddItem(key, value);
        }

        public virtual object GetItem(string key)
        {
            return base.GetItem(key, false);
        }

        public virtual void RemoveItem(string key)
        {
            base.RemoveItem(key);
        }
    }
}
