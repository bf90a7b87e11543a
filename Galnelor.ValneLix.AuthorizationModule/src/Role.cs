/*
 * Reads, creates, renames, deletes and saves named AzMan operation items, which serve as roles,
 * together with their member authorizations in a NetSqlAzMan SQL store. Every store access opens a
 * connection using the store and application named by Parameters. Any transaction still open is
 * rolled back on error, and the connection is always closed. Writes commit and then invalidate the
 * authorization cache. Names are built from a format string with an ID and a type, and subclasses
 * fix that format. Members load lazily from the store and are written back by CreateOrUpdate,
 * which replaces all stored authorizations with the current list.
 */
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;
using Galnelor.ValneLix.AuthorizationModule.Caching;
using Galnelor.ValneLix.AuthorizationModule.Helpers;
using Galnelor.ValneLix.Core.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Galnelor.ValneLix.AuthorizationModule
{
    /// <summary>
    /// Name is the name to save under and OriginalName is the name stored on the server; they
    /// differ only between a rename and the next CreateOrUpdate.
    /// </summary>
    public class Role : ItemAuthorization.IItemAuthorization
    {
        /// <summary>Current Role Name</summary>
        public string Name { get; set; }

        /// <summary>Original Role Name used for legacy operations e.g. Rename</summary>
        private string OriginalName { get; set; }

        /// <summary>True if the current role exists</summary>
        public bool Exists { get; private set; }

        /// <summary>Gets list of authorization members.</summary>
        public List<Member> Members
        {
            get
            {
                // A null field means the members were never loaded; the constructor sets an empty
                // list, so only roles whose field is reset to null read from the store here.
                if (_members == null)
                {
                    Parameters params1 = new Parameters();
                    try
                    {
                        using (IAzManStorage storage = new NetSqlAzMan.SqlAzManStorage(params1.sqlConnectionString))
                        {
                            try
                            {
                                storage.OpenConnection();
                                using (IAzManStore store = storage.Stores[params1.storeName])
                                {
                                    using (IAzManApplication app = store.Applications[params1.applicationName])
                                    {
                                        // When the item is missing nothing is loaded, and the
                                        // getter returns null.
                                        if (app.Items.ContainsKey(this.OriginalName))
                                        {
                                            this.UpdateInternalMemberList(app);
                                        }
                                        else
                                        {
                                            string message = string.Format("AlvotoAuthorizationModule: Could not find role {0}", OriginalName);
                                        }
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // Rolls back only if a transaction is open, then rethrows the
                                // original exception to the caller.
                                if (storage.TransactionInProgress)
                                    storage.RollBackTransaction();
                                throw;
                            }
                            finally
                            { storage.CloseConnection(); }
                        }
                    }
                    catch (Exception exc)
                    {
                        string message = string.Format("AlvotoAuthorizationModule: Exception during AlvotoServiceRole.GetRole for Service {0}: {1}", OriginalName, AuthorizationUtilities.FormatExceptionMessage(exc));
                        throw;
                    }
                }
                return _members;
            }
            set { _members = value; }
        }
        private List<Member> _members;

        public Role()
        {
            // Goes through the setter, so a new Role starts with an empty, already loaded list and
            // never reads the store for members.
            Members = new List<Member>();
            Exists = false;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>Gets a Item at specified ID by RoleFormat and type. NOTE: get's only created if it exists on server</summary>
        public static Role GetRole(int ID, string RoleFormat, string type = "read")
        {
            // Callers always get an object back; for a name that is not stored it has Name set,
            // Exists false and an empty Members list.
            Role role = new Role();

            Parameters params1 = new Parameters();
            try
            {
                using (IAzManStorage storage = new NetSqlAzMan.SqlAzManStorage(params1.sqlConnectionString))
                {
                    try
                    {
                        storage.OpenConnection();
                        using (IAzManStore store = storage.Stores[params1.storeName])
                        {
                            using (IAzManApplication app = store.Applications[params1.applicationName])
                            {
                                // Example: "service_{0}_{1}" with ID 12 and type "read" gives
                                // "service_12_read". "category_{0}_menu" with ID 5 gives
                                // "category_5_menu" and ignores the type.
                                string name = string.Format(RoleFormat, ID, type);
                                if (!RoleFormat.Contains("{1}"))
                                    name = string.Format(RoleFormat, ID);
                                role.Name = name;
                                role.OriginalName = name;
                                if (app.Items.ContainsKey(name))
                                {
                                    role.Exists = true;
                                    // Reads the stored authorizations now, so Members is complete
                                    // when GetRole returns.
                                    role.UpdateInternalMemberList(app);
                                }
                                else
                                {
                                    string message = string.Format("AlvotoAuthorizationModule: Could not find role {0}", name);
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        if (storage.TransactionInProgress)
                            storage.RollBackTransaction();
                        throw;
                    }
                    finally
                    {
                        storage.CloseConnection();
                    }
                }
            }
            catch (Exception exc)
            {
                string message = string.Format("AlvotoAuthorizationModule: Exception during AlvotoServiceRole.GetRole for ID {0}: {1}", ID, AuthorizationUtilities.FormatExceptionMessage(exc));
                throw;
            }
            return role;
        }

        /// <summary>Gets a Item at specified rolename. NOTE: get's only created if it exists on server</summary>
        public static Role GetRole(string rolename)
        {
            Role role = new Role();

            Parameters params1 = new Parameters();
            try
            {
                using (IAzManStorage storage = new NetSqlAzMan.SqlAzManStorage(params1.sqlConnectionString))
                {
                    try
                    {
                        storage.OpenConnection();
                        using (IAzManStore store = storage.Stores[params1.storeName])
                        {
                            using (IAzManApplication app = store.Applications[params1.applicationName])
                            {
                                role.Name = rolename;
                                role.OriginalName = rolename;
                                if (app.Items.ContainsKey(rolename))
                                {
                                    role.Exists = true;
                                    // Clears the list set by the constructor before loading, so
                                    // the loaded members replace it.
                                    role._members = null;
                                    role.UpdateInternalMemberList(app);
                                }
                                else
                                {
                                    string message = string.Format("AlvotoAuthorizationModule: Could not find role {0}", rolename);
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        throw;
                    }
                    finally
                    {
                        storage.CloseConnection();
                    }
                }
            }
            catch (Exception exc)
            {
                string message = string.Format("AlvotoAuthorizationModule: Exception during AlvotoServiceRole.GetRole for Service {0}: {1}", rolename, AuthorizationUtilities.FormatExceptionMessage(exc));
                throw;
            }
            return role;
        }

        /// <summary>Creates a new Item on server for RoleFormat, ID and type if non existent</summary>
        public static Role Create(int ID, string RoleFormat, string type = "read")
        {
            // When the name already exists nothing is written, and the returned Role keeps its
            // constructor state: Name null, Exists false.
            Role role = new Role();

            Parameters params1 = new Parameters();
            try
            {
                using (IAzManStorage storage = new NetSqlAzMan.SqlAzManStorage(params1.sqlConnectionString))
                {
                    try
                    {
                        storage.OpenConnection();
                        storage.BeginTransaction();
                        using (IAzManStore store = storage.Stores[params1.storeName])
                        {
                            using (IAzManApplication app = store.Applications[params1.applicationName])
                            {
                                string name = String.Format(RoleFormat, ID, type);
                                if (!RoleFormat.Contains("{1}"))
                                    name = String.Format(RoleFormat, ID);
                                // Only a name that is not yet stored is created, so calling twice
                                // with the same arguments creates one item.
                                if (!app.Items.ContainsKey(name))
                                {
                                    app.CreateItem(name, String.Empty, ItemType.Operation);
                                    storage.CommitTransaction();
                                    // Cleared after the commit so later role checks read the new
                                    // item from the store.
                                    AuthorizationCacheProvider.Instance.InvalidateCache();
                                    role.Name = name;
                                    role.OriginalName = name;
                                    role.Exists = true;
                                    // Null members make the first Members read load them from the
                                    // store.
                                    role._members = null;
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        if (storage.TransactionInProgress)
                            storage.RollBackTransaction();
                        throw;
                    }
                    finally
                    { 
                        storage.CloseConnection(); 
                    }
                }
            }
            catch (Exception exc)
            {
                string message = string.Format("AlvotoAuthorizationModule: Exception during AlvotoServiceRole.Create for ServiceID {0} type {1}: {2}", ID, type, AuthorizationUtilities.FormatExceptionMessage(exc));
                throw;
            }
            return role;
        }

        /// <summary>Deletes the Item on server if existent</summary>
        public void Delete()
        {
            this.Delete(null);
        }

        /// <summary>Deletes the Item on server if existent</summary>
        public void Delete(IApLogger logger)
        {
            Parameters params1 = new Parameters();
            try
            {
                using (IAzManStorage storage = new NetSqlAzMan.SqlAzManStorage(params1.sqlConnectionString))
                {
                    try
                    {
                        storage.OpenConnection();
                        storage.BeginTransaction();
                        using (IAzManStore store = storage.Stores[params1.storeName])
                        {
                            using (IAzManApplication app = store.Applications[params1.applicationName])
                            {
                                // Works on OriginalName, so a role renamed in memory but not yet
                                // saved deletes the name stored on the server.
                                if (app.Items.ContainsKey(OriginalName))
                                {
                                    app.Items[OriginalName].Delete();
                                    storage.CommitTransaction();
                                    // Runs only after a successful delete; a missing role is only
                                    // logged, and nothing is thrown.
                                    AuthorizationCacheProvider.Instance.InvalidateCache();
                                    if (logger != null)
                                        logger.Info("Successfully deleted role: " + OriginalName);
                                }
                                else
                                {
                                    if (logger != null)
                                        logger.Info("Could not delete role: " + OriginalName + " since it cannot be found");
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        if (storage.TransactionInProgress)
                            storage.RollBackTransaction();
                        throw;
                    }
                    finally
                    {
                        storage.CloseConnection();
                    }
                }
            }
            catch (Exception exc)
            {
                if (logger != null)
                    logger.Error(exc, "Exception during AlvotoServiceRole.Delete for role " + OriginalName);
                throw;
            }
        }

        /// <summary>Gets all existing Items by RoleFormat and type that match to the export-pattern</summary>
        public static List<Role> GetExistingRoles(string RoleFormat, string type = "read")
        {
            List<Role> roles = new List<Role>();

            Parameters params1 = new Parameters();
            try
            {
                using (IAzManStorage storage = new NetSqlAzMan.SqlAzManStorage(params1.sqlConnectionString))
                {
                    try
                    {
                        storage.OpenConnection();
                        storage.BeginTransaction();
                        using (IAzManStore store = storage.Stores[params1.storeName])
                        {
                            using (IAzManApplication app = store.Applications[params1.applicationName])
                            {
                                // Builds an anchored regex from the format by turning "_{0}_" into
                                // a digit run and filling the type. Example: "service_{0}_{1}"
                                // with "read" becomes ^service_[0-9]+_read$, and
                                // "category_{0}_menu" becomes ^category_[0-9]+_menu$. A {0} that
                                // is not between underscores is filled with the type instead.
                                Regex rx = new Regex("^" + String.Format(RoleFormat.Replace("_{0}_", "_[0-9]+_").Replace("_{1}_", "_[0-9]+_"), type, type) + "$");
                                // Only operation items are matched. Each match gets a null member
                                // list, so its members load on first access to Members.
                                roles = (app.GetItems(ItemType.Operation).Where(g => 
                                    rx.IsMatch(g.Name)).Select(g => 
                                    new Role { Name = g.Name, OriginalName = g.Name, Exists = true, _members = null })).ToList();
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        if (storage.TransactionInProgress)
                            storage.RollBackTransaction();
                        throw;
                    }
                    finally
                    {
                        storage.CloseConnection();
                    }
                }
            }
            catch (Exception exc)
            {
                string message = string.Format("AlvotoAuthorizationModule: Exception during AlvotoServiceRole.GetExistingRoleNames: {0}", AuthorizationUtilities.FormatExceptionMessage(exc));
                throw;
            }
            return roles;
        }

        /// <summary>
        /// Do not use this method if you intend to create OWNER TASK-ROLES due to possibility of incorrect permissions assignment!
        /// Creates new role with defined members or replaces the current members by the new members.
        /// </summary>
        public void CreateOrUpdate()
        {
            this.CreateOrUpdate(null);
        }

        /// <summary>
        /// Do not use this method if you intend to create OWNER TASK-ROLES due to possibility of incorrect permissions assignment!
        /// Creates new role with defined members or replaces the current members by the new members.
        /// </summary>
        public void CreateOrUpdate(IApLogger logger)
        {
            LoggingHelper lh = new LoggingHelper();
            // Reads the stored state by Name before any change, so the logged differences compare
            // against the server as it was.
            var currentRole = GetRole(Name);

            // Reading Members here loads the list if it was still null and the role exists. Item1
            // holds members to add, Item2 members to remove and Item3 members whose access
            // changed; they are used only for log messages.
            var roleAuthChanges = lh.ItemAuthorizationChanges(currentRole, Members);
            var roleMembersToAdd = roleAuthChanges.Item1;
            var roleMembersToRemove = roleAuthChanges.Item2;
            var roleMembersToChange = roleAuthChanges.Item3;

            Parameters params1 = new Parameters();
            try
            {
                using (IAzManStorage storage = new SqlAzManStorage(params1.sqlConnectionString))
                {
                    try
                    {
                        string statusMessage = string.Empty;
                        storage.OpenConnection();
                        storage.BeginTransaction();
                        using (IAzManStore store = storage.Stores[params1.storeName])
                        {
                            using (IAzManApplication app = store.Applications[params1.applicationName])
                            {
                                // A role missing under OriginalName is created under Name, and
                                // OriginalName follows it, so the check below finds it.
                                if (!app.Items.ContainsKey((OriginalName)))
                                {
                                    app.CreateItem(Name, String.Empty, ItemType.Operation);
                                    OriginalName = Name;
                                    if(logger != null)
                                        logger.Info("Successfully created role: " + Name);
                                    Exists = true;
                                }
                                if (app.Items.ContainsKey(OriginalName))
                                {
                                    // A pending rename is applied before the members are written,
                                    // so the authorizations below are written under the new name.
                                    if (Name != OriginalName)
                                    {
                                        app.Items[OriginalName].Rename(Name);
                                        OriginalName = Name;
                                    }
                                    // Stored authorizations are replaced only when a member list
                                    // is present. All of them are deleted first, then the list is
                                    // written back, so members that are left out are removed.
                                    if (_members != null)
                                    {
                                        foreach (var auth in app.Items[OriginalName].GetAuthorizations().Select(a => a).ToList())
                                        {
                                            auth.Delete();
                                        }

                                        foreach (Member member in Members)
                                        {
                                            // The Windows account the process runs as is recorded
                                            // as the owner of each authorization.
                                            var currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().User;

                                            // A member whose account name equals an application
                                            // group name is stored as that group; any other name
                                            // is looked up as an LDAP account.
                                            IAzManApplicationGroup group = app.GetApplicationGroups().Where(g => g.Name == member.AccountName).FirstOrDefault();
                                            if (group == null)
                                            {
                                                //Create Authorization
                                                var objsid = AuthorizationUtilities.GetSIDFromName(member.AccountName);
                                                // The account name is turned into a SID and stored
                                                // as an LDAP authorization with the member's access
                                                // mapped to AzMan's access type.
                                                app.Items[Name].CreateAuthorization(new SqlAzManSID(currentUser), WhereDefined.LDAP, 
                                                    new SqlAzManSID(objsid), WhereDefined.LDAP,AuthorizationUtilities.AzManAccessFromAlvotoAccess(member.Access), null, null);
                                            }
                                            else if (group.GroupType == GroupType.Basic || group.GroupType == GroupType.LDapQuery)
                                            {
                                                app.Items[Name].CreateAuthorization(new SqlAzManSID(currentUser), WhereDefined.LDAP, group.SID, 
                                                    WhereDefined.Application, AuthorizationUtilities.AzManAccessFromAlvotoAccess(member.Access), null, null);
                                            }
                                            else
                                            {
                                                // Group types other than Basic and LDapQuery are
                                                // skipped, and so are missing from the role after
                                                // the save.
                                                if (logger != null)
                                                    logger.Info("Could not add member " + member.AccountName + " to role " + Name + " since the member type " + group.GroupType + " is not supported");
                                            }
                                            // Add and change messages are logged before the
                                            // commit, so they also appear when the commit later
                                            // fails.
                                            if (roleMembersToAdd.Any(x => x.AccountName.Equals(member.AccountName)))
                                            {
                                                statusMessage = "Successfully added group " + member.AccountName + " to role " + Name;
                                                if (logger != null)
                                                    logger.Info(statusMessage);
                                            }
                                            if (roleMembersToChange.Any(x => x.AccountName.Equals(member.AccountName)))
                                            {
                                                statusMessage = "Successfully updated access right of " + member.AccountName + " to " + member.Access.ToString();
                                                if (logger != null)
                                                    logger.Info(statusMessage);
                                            }
                                        }
                                    }
                                    storage.CommitTransaction();
                                    AuthorizationCacheProvider.Instance.InvalidateCache();
                                    // Keeps the in-memory list in the same DisplayName order that
                                    // loading from the store gives.
                                    _members = Members.OrderBy(m => m.DisplayName).ToList();
                                    // Removals are logged only after the commit, from the
                                    // differences worked out before the write.
                                    roleMembersToRemove.ToList().ForEach(m => { statusMessage = "Successfully removed group " + m.AccountName + " from role " + Name; if (logger != null) logger.Info(statusMessage); });
                                }
                                else
                                {
                                    if (logger != null)
                                        logger.Info("Could not add member to role " + Name + " since the role could not be found");
                                }
                            }
                        }
                        // Also runs when the role could not be found and nothing was committed.
                        AuthorizationCacheProvider.Instance.InvalidateCache();
                    }
                    catch (Exception exc)
                    {
                        if (storage.TransactionInProgress)
                            storage.RollBackTransaction();
                        throw;
                    }
                    finally
                    {
                        storage.CloseConnection();
                    }
                }
            }
            catch (Exception exc)
            {
                if(logger != null)
                    logger.Error("Exception during addition of member to role " + Name);
                throw;
            }
        }

        /// <summary>
        /// Updates the the list of the role members for specified application which is used to
        /// iterate over all members to check their perrmissions
        /// </summary>
        /// <param name="app">The application containing the role.</param>
        private void UpdateInternalMemberList(IAzManApplication app)
        {
            // Replaces the list through the setter, so authorizations from an earlier load are not
            // kept.
            Members = new List<Member>();
            foreach (var auth in app.Items[this.Name].GetAuthorizations())
            {
                try
                {
                    // An authorization whose SID cannot be mapped is left out of the list; a later
                    // CreateOrUpdate, which rewrites all authorizations from this list, then drops
                    // it from the store.
                    this.Members.Add(new Member(auth, app));
                }
                catch (IdentityNotMappedException exc)
                {
                    //SID no longer valid.
                }
            }
            // Sorts by DisplayName so lists read from the store come back in a fixed order.
            Members = Members.OrderBy(m => m.DisplayName).ToList();
        }

        /// <summary>
        /// Gets a list with all existing roles for a list of IDs.
        /// IDs whose role cannot be read are skipped.
        /// </summary>
        public static List<Role> GetExistingRoles(List<int> IDs, string RoleFormat, string type = "read")
        {
            List<Role> allRoles = new List<Role>();
            foreach (int id in IDs)
            {
                // A failed read for one ID skips that ID and does not stop the loop; each ID opens
                // its own store connection.
                try
                {
                    allRoles.Add(Role.GetRole(id, RoleFormat, type));
                }
                catch
                {

                }
            }
            // Roles that were read but are not stored are filtered out, so the result holds only
            // existing roles.
            return allRoles.Where(r => r.Exists).ToList(); 
        }
    }
}
