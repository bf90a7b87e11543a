using System.Security.Principal;

namespace Galnelor.ValneLix.AuthorizationModule
{
    public static class Extensions
    {
        /// <summary>
        /// Returns a nullable bool passed through from AlvotoRoles.IsUserInRole.
        /// </summary>
        public static bool? IsInAlvotoRole(this WindowsIdentity user, string role) {
            return AlvotoRoles.IsUserInRole(user, role);
               }

    }
}
