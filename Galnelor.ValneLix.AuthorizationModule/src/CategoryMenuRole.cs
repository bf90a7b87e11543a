using Galnelor.ValneLix.AuthorizationModule.Caching;
using System.Collections.Generic;

namespace Galnelor.ValneLix.AuthorizationModule
{
    /// <summary>
    /// Menu role for a category. Its name pattern "category_{0}_menu" has a slot for the ID only.
    /// </summary>
    public class CategoryMenuRole : Role
    {
        public CategoryMenuRole() : base() { }

        /// <summary>Creates Default Category-Role for specified ID and type (view/...)</summary>
        /// <param name="ID">Category ID</param>
        /// <param name="type">Ether view, execute or edit</param>
        public static new void Create(int ID, string type = "read")
        {
            // Declared with "new", so this hides Role.Create. A call made through the Role type
            // gets the base member instead.
            Role.Create(ID, "category_{0}_menu", type);
        }

        /// <summary>Gets Default Category-Role for specified ID described by specified type (view/...)  or null if non existent</summary>
        /// <param name="ID">Category ID</param>
        /// <param name="type">Ether view, execute or edit</param>
        public static new Role GetRole(int ID, string type = "read")
        {
            // The result is null when no such role exists.
            return Role.GetRole(ID, "category_{0}_menu", type);
        }

        /// <summary>Gets List of all existing Default Category-Roles described by specified type (view/...)</summary>
        /// <param name="type">Ether view, execute or edit</param>
        public static List<Role> GetExistingRoles(string type = "read")
        {
            // Only roles already present are listed, and none are created here.
            return Role.GetExistingRoles("category_{0}_menu", type);
        }
    }
}
