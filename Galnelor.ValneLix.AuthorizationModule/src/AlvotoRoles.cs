using Galnelor.ValneLix.AuthorizationModule;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Web;
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

namespace Galnelor.ValneLix.AuthorizationModule
{
	public class AlvotoRoles
    {
        /// <summary>
        /// Shared by both locked calls in UserRoles(), so only one thread at a time runs
        /// AuthorizationUtilities.UserRoles through that method; the string overload does not take
        /// it.
        /// </summary>
        private static object ListLock = new object();

        /// <summary>
        /// Protected, so the class is used through its static members or through subclasses.
        /// </summary>
        protected AlvotoRoles()
        {
        }

        public static List<string> UserRoles()
        {
            string username = HttpContext.Current.User.Identity.Name;
            string domain;
            string user;

            if (username.Contains("\\"))
            {
                domain = username.Split(new char[] { '\\' })[0];
                user = username.Split(new char[] { '\\' })[1];
            }
            else
            {
                domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name;
                user = username;
            }

            using (var context = new PrincipalContext(ContextType.Domain, domain))
            {
                using (UserPrincipal usr = UserPrincipal.FindByIdentity(context, user))
                {
                    // A principal without a UPN is treated like an unknown account and falls
                    // through to the bare-name lookup below.
                    if (usr != null && usr.UserPrincipalName != null)
                    {
                        lock (ListLock)
                        {
                            // Select(r => r).ToList() puts the result in a new list, so callers
                            // never hold the collection AuthorizationUtilities returned.
                            return AuthorizationUtilities.UserRoles(new WindowsIdentity(usr.UserPrincipalName)).Select(r => r).ToList();
                        }
                    }
                }
            }

            // Reached when the account was not found or has no UPN; the identity is then built
            // from the bare account name.
            lock (ListLock)
            {
                return AuthorizationUtilities.UserRoles(new WindowsIdentity(user)).Select(r => r).ToList();
            }
        }

        /// <summary>
        /// Provides the list of all user roles for the specified user in UPN or netbios format.
        /// Returns empty list of user does not exist.
        /// </summary>
        public static List<string> UserRoles(string user)
        {
            if (user.Contains("@")) //No Domain Detection required when dealing with UPN.
                return AuthorizationUtilities.UserRoles(new WindowsIdentity(user));
            else
            {
                // The full input, backslash included, is passed to FindByIdentity below; only the
                // domain part is split off here.
                string domain = user.Contains("\\") ? user.Split(new char[] { '\\' })[0] : System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name;
                using (var context = new PrincipalContext(ContextType.Domain, domain))
                {
                    using (UserPrincipal usr = UserPrincipal.FindByIdentity(context, user))
                    {
                        if (usr != null && usr.UserPrincipalName != null)
                            return AuthorizationUtilities.UserRoles(new WindowsIdentity(usr.UserPrincipalName));
                    }
                }
                // An account that is not found, or has no UPN, gives an empty list rather than an
                // exception.
                return new List<string>();
            }
        }

        public static List<string> AllRoles()
        {
            return AuthorizationUtilities.AllRoles().Select(r => r).ToList();
        }
        
        public static List<Role> AllRolesWithOwners()
        {
            // Only names such as "task_x_manage" qualify, and each one then costs a separate store
            // read in Role.GetRole.
            List<string> tasks = AllRoles().Where(r => r.StartsWith("task_") && r.EndsWith("_manage")).ToList();
            List<Role> roles = new List<Role>();
            foreach (string rolename in tasks)
            {
                roles.Add(Role.GetRole(rolename));
            }
            return roles;
        }

        public static bool? IsUserInRole(string role)
        {
            // Asks the principal of the current HTTP request, so it needs a live HttpContext; this
            // overload gives true or false, never null.
            return HttpContext.Current.User.IsInRole(role);
        }

        public static bool? IsUserInRole(WindowsIdentity user, string role)
        {
            try
            {
                return AuthorizationUtilities.IsUserInRole(user, role);
            }
            catch (RoleNotFoundException)
            {
                // Null means the role is unknown, which callers can tell apart from false, meaning
                // the user is not in it.
                return null;
            }
        }
    }
}
