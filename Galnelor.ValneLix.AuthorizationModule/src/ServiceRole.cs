using System.Collections.Generic;
using Galnelor.ValneLix.AuthorizationModule.Caching;

namespace Galnelor.ValneLix.AuthorizationModule
{
    /// <summary>
    /// Per-service role named by the pattern "service_{0}_{1}" with the service ID and type.
    /// </summary>
    public class ServiceRole : Role
    {
        public ServiceRole() : base() { }
        
        /// <summary>Creates Default Role for specified ID and type (view/...)</summary>
        /// <param name="ID">Service ID</param>
        /// <param name="type">Ether view, execute or edit</param>
        public static new Role Create(int ID, string type = "read")
        {
            // Unlike the category role classes, Create here returns the role.
            return Role.Create(ID, "service_{0}_{1}", type);
        }
        
        /// <summary>Gets Default Role for specified ID described by specified type (view/...)  or null if non existent</summary>
        /// <param name="ID">Service ID</param>
        /// <param name="type">Ether view, execute or edit</param>
        public static new Role GetRole(int ID, string type = "read")
        {
            // The result is null when no such role exists.
            return Role.GetRole(ID, "service_{0}_{1}", type);
        }

        /// <summary>Gets List of all existing Default Roles described by specified type (view/...)</summary>
        /// <param name="type">Ether view, execute or edit</param>
        public static List<Role> GetExistingRoles(string type = "read")
        {
            // Only roles already present are listed, and none are created here.
            return Role.GetExistingRoles("service_{0}_{1}", type);
        }
    }
}
