/*
 * Acts as an ASP.NET RoleProvider that reports the same fixed list of one role,
 * "view_serviceAdmin", both as all roles and as every user's roles, whatever user name is asked
 * for. Membership checks are worked out from that list. Every member that would change or search
 * roles, and ApplicationName, throws NotImplementedException.
 */
using System;
using System.Web;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Web.Security;
using System.DirectoryServices.AccountManagement;

namespace Galnelor.ValneLix.AuthorizationModule
{
    public class OpenIdConnectRoleProvider:RoleProvider
    {
        public override string ApplicationName
        {
            get
            {
                // Any framework code that reads or sets ApplicationName on this provider gets this
                // exception.
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            throw new NotImplementedException();
        }

        public override void CreateRole(string roleName)
        {
            throw new NotImplementedException();
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            throw new NotImplementedException();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The same single-entry list is returned by GetRolesForUser.
        /// </summary>
        public override string[] GetAllRoles()
        {
            return new string[] {
                "view_serviceAdmin"
            };
        }

        /// <summary>
        /// The user name is not used, so every caller gets the same answer.
        /// </summary>
        public override string[] GetRolesForUser(string username)
        {
            return new string[] {
                "view_serviceAdmin"
            };
        }

        public override string[] GetUsersInRole(string roleName)
        {
            throw new NotImplementedException();
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            // The comparison ignores case, so "VIEW_SERVICEADMIN" matches; any other role name
            // gives false.
            return Array.Exists(GetRolesForUser(username), r => string.Equals(r, roleName, StringComparison.OrdinalIgnoreCase));
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            throw new NotImplementedException();
        }

        public override bool RoleExists(string roleName)
        {
            throw new NotImplementedException();
        }
    }
}
