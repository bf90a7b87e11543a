// Stand-in for NetSqlAzMan.Providers.NetSqlAzManRoleProvider of the NetSqlAzMan library (not served): an
// ASP.NET role provider over one store application. A user's roles are the items (roles, tasks and
// operations) the user is allowed on by the effective-authorization rule (ApplicationModel.cs); the user
// is named as the account table (MapAccount) names it. Roles are managed through the store itself.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Security;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan.Providers
{
    public class NetSqlAzManRoleProvider : RoleProvider
    {
        private string _connectionString;
        private string _storeName;

        public NetSqlAzManRoleProvider()
        {
        }

        public override string ApplicationName { get; set; }

        /// <summary>Reads connectionStringName, storeName and applicationName; UseWCFCacheService is accepted and not used.</summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings[config["connectionStringName"] ?? ""];
            if (connectionString == null)
                throw new ProviderException("Connection string '" + config["connectionStringName"] + "' not found.");
            _connectionString = connectionString.ConnectionString;
            _storeName = config["storeName"];
            ApplicationName = config["applicationName"];
            base.Initialize(name, config);
        }

        private T WithApplication<T>(Func<SqlAzManStorage, SqlAzManApplication, T> read)
        {
            using (var storage = new SqlAzManStorage(_connectionString))
                return read(storage, (SqlAzManApplication)storage.GetStore(_storeName).GetApplication(ApplicationName));
        }

        public override string[] GetRolesForUser(string username)
        {
            return WithApplication((storage, app) =>
            {
                ApplicationModel model = ApplicationModel.Load(storage, app.Id);
                return model.AuthorizedItems(model.PrincipalSids(ApplicationModel.LoadAccounts(storage), username, null), DateTime.Now)
                    .Where(i => i.Authorization == AuthorizationType.Allow || i.Authorization == AuthorizationType.AllowWithDelegation)
                    .Select(i => i.Name).ToArray();
            });
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            return GetRolesForUser(username).Contains(roleName);
        }

        public override string[] GetAllRoles()
        {
            return WithApplication((storage, app) => app.Items.Keys.ToArray());
        }

        public override bool RoleExists(string roleName)
        {
            return WithApplication((storage, app) => app.Items.ContainsKey(roleName));
        }

        public override void CreateRole(string roleName)
        {
            throw new NotSupportedException("Roles are managed through the store.");
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            throw new NotSupportedException("Roles are managed through the store.");
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            throw new NotSupportedException("Roles are managed through the store.");
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            throw new NotSupportedException("Roles are managed through the store.");
        }

        public override string[] GetUsersInRole(string roleName)
        {
            throw new NotSupportedException("Roles are managed through the store.");
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotSupportedException("Roles are managed through the store.");
        }
    }
}
