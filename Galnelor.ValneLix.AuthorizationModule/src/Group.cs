/*
 * Reads and writes application groups in a NetSqlAzMan store over SQL, using the connection
 * string, store name and application name from Parameters. Each public method opens its own
 * storage connection, resolves the configured store and application, and closes the connection in
 * a finally block. Delete and CreateOrUpdate run inside a transaction that is rolled back when it
 * fails before the commit, and they invalidate the authorization cache after a successful commit.
 * GetGroup builds an instance from storage and records the name it found, which CreateOrUpdate
 * later uses to locate, rename or create the group before rewriting its whole member list. Changes
 * to a group named Administrators, under either its current or stored name, first pass a role
 * check on the current HTTP user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using NetSqlAzMan;
using NetSqlAzMan.Interfaces;
using Galnelor.ValneLix.AuthorizationModule.Caching;
using Galnelor.ValneLix.AuthorizationModule.Helpers;
using Galnelor.ValneLix.AuthorizationModule.ItemAuthorization;
using Galnelor.ValneLix.Core.Logging;

namespace Galnelor.ValneLix.AuthorizationModule
{
    /// <summary>
    /// A Group is made up of users and groups and is the unit of entitlement
    /// </summary>
    public class Group : IItemAuthorization
    {

      

        #region Properties

        /// <summary>
        /// The name of the group
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Original name of group.
        /// (the one at the time of search)
        /// Used for search/replace
        /// </summary>
        private string OriginalName { get; set; }
        
        /// <summary>
        /// The type of the group
        /// </summary>
        public string Type { get; set; }
        
        /// <summary>
        /// A list of members of a group
        /// </summary>
        public List<Member> Members { get; set; }

        /// <summary>
        /// Determines whether the group exists
        /// </summary>
        public bool Exists { get; private set; }


        #endregion // Properties

        #region Constructors

        /// <summary>
        /// A default constructor for a Group
        /// </summary>
        public Group()
        {
            // Starts empty so callers can add members before saving; Exists stays false until
            // GetGroup finds the group or CreateOrUpdate saves it.
            Members = new List<Member>();
            Exists = false;
        }

        public override string ToString()
        {
            // Returns null when Name was never set.
            return Name;
        }

        #endregion // Constructors

        #region Static Methods

        /// <summary>
        /// Quickly get a group by name
        /// </summary>
        public static Group GetGroup(string _name)
        {
            // Returned whether or not a match is found; only a match sets OriginalName, so a
            // missing group comes back with OriginalName null and CreateOrUpdate takes its create
            // path for it.
            var newGroup = new Group();
            var param = new Parameters();
            try
            {
                using (IAzManStorage store = new SqlAzManStorage(param.sqlConnectionString))
                {
                    try
                    {
                        // Opened here and closed in the finally block below, even when the store
                        // or application lookup throws.
                        store.OpenConnection();
                        using (IAzManStore st = store.Stores[param.storeName])
                        {
                            using (IAzManApplication app = st.Applications[param.applicationName])
                            {
                                // Matching ignores case, so asking for "editors" returns a group
                                // stored as "Editors", carrying the stored spelling.
                                IAzManApplicationGroup found = app.GetApplicationGroups()
                                    .Where(g => string.Compare(g.Name, _name, StringComparison.InvariantCultureIgnoreCase) == 0)
                                    .FirstOrDefault();
                                //This is just a normal group, there's no special treatment for Administrators here
                                if (found != null)
                                {
                                    newGroup.Name = found.Name;
                                    // Records the stored name so that CreateOrUpdate can still
                                    // find the group by its old name after Name is changed.
                                    newGroup.OriginalName = found.Name;
                                    newGroup.Type = found.GroupType.ToString();
                                    // Must run after Name is set, because the member loader
                                    // matches the group by this.Name exactly.
                                    newGroup.UpdateInternalMemberList(app);
                                    // Exists is set only on this path; CreateOrUpdate relies on
                                    // it, with isAdding, to tell stored groups from new ones.
                                    newGroup.Exists = true;
                                    return newGroup;
                                }
                                //We didn't find the group in AZMAN...
                                else
                                {
                                    // A missing group keeps the requested spelling and a Basic
                                    // type, with an empty member list and Exists false.
                                    newGroup.Name = _name;
                                    newGroup.Type = GroupType.Basic.ToString();
                                    return newGroup;
                                }
                                
                            }
                        }//using st
                    }
                    finally
                    {
                        store.CloseConnection();
                    }
                }//using store
            }//try
            catch (Exception e)
            {
                var tmpStr = String.Format("AlvotoAuthorizationModule: Exception during retrieval of group {0}: {1}",
                    _name,
                    AuthorizationUtilities.FormatExceptionMessage(e));
                // The bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Quickly get all valid group names
        /// </summary>
        public static List<string> GetExistingGroupNames() 
        {
            // An application without groups yields an empty list; any failure is rethrown instead
            // of returning a partial list.
            List<string> names = new List<string>();
            var parameters = new Parameters();
            try
            {
                using (IAzManStorage store = new SqlAzManStorage(parameters.sqlConnectionString))
                {
                    try
                    {
                        store.OpenConnection();
                        using (IAzManStore st = store.Stores[parameters.storeName])
                        {
                            using (IAzManApplication app = st.Applications[parameters.applicationName])
                            {
                                // Names are returned as stored, with no filtering by group type.
                                names = app.GetApplicationGroups()
                                    .Select(g => g.Name)
                                    .ToList();
                            }
                        }//using st
                    }
                    finally
                    {
                        store.CloseConnection();
                    }
                }//using store
            }//try
            catch (Exception e)
            {
                var tmpStr = String.Format("AlvotoAuthorizationModule: Exception during retrieval of groups: {0}",
                    AuthorizationUtilities.FormatExceptionMessage(e));
                throw;
            }

            return names;
        }
            #endregion // Static Methods

        #region Instance Methods

        /// <summary>
        /// Delete a group from the database
        /// </summary>
        public void Delete()
        {
            // Runs with no logger; the Administrators check still applies, with no bypass.
            Delete(null);
        }

        /// <summary>
        /// Delete a group from the database
        /// </summary>
        public void Delete(IApLogger logger)
        {
            // Runs before any connection opens, so a denied caller gets a SecurityException
            // without touching the store; the bypass flag is left false here, so deleting
            // Administrators always needs the role check to pass.
            VerifyAdministratorsMembership(logger);
            string tmpStr = string.Empty;
            var param = new Parameters();
            try
            {

                using (IAzManStorage store = new SqlAzManStorage(param.sqlConnectionString))
                {
                    try
                    {
                        store.OpenConnection();
                        // The commit below is reached only when the group is found.
                        store.BeginTransaction();
                        using (IAzManStore st = store.Stores[param.storeName])
                        {
                            using (IAzManApplication app = st.Applications[param.applicationName])
                            {
                                // Unlike GetGroup, this match is case-sensitive and uses the
                                // current Name rather than OriginalName, so a group renamed in
                                // memory but not saved is looked up under its new name.
                                IAzManApplicationGroup found = app.GetApplicationGroups().Where(g => g.Name == this.Name).FirstOrDefault();
                                if (found != null)
                                {
                                    found.Delete();
                                    // The cache is invalidated only after the commit succeeds; if
                                    // the commit throws, the catch below rolls back and no
                                    // invalidation happens.
                                    store.CommitTransaction();
                                    AuthorizationCacheProvider.Instance.InvalidateCache();
                                    // Only Exists changes; Name, Members and OriginalName keep
                                    // their values, so a later CreateOrUpdate finds nothing under
                                    // OriginalName and recreates the group with the same members.
                                    this.Exists = false;
                                    tmpStr = String.Format("Successfully deleted the group {0}", Name);
                                    logger?.Info(tmpStr);
                                }
                                else
                                {
                                    // A missing group is not treated as an error; it is only
                                    // logged, and Exists is left unchanged.
                                    tmpStr = String.Format("Could not delete group {0} since it wasn't found", Name);
                                    logger?.Info(tmpStr);
                                }
                            }
                        }//using st
                    }
                    catch
                    {
                        // Rollback runs only while a transaction is still open, so a failure after
                        // the commit, such as in cache invalidation or logging, is rethrown
                        // without it.
                        if (store.TransactionInProgress)
                        {
                            store.RollBackTransaction();
                        }
                        throw;
                    }
                    finally
                    {
                        // Runs on every path, including the not-found case and after a rollback.
                        store.CloseConnection();
                    }
                }//using store
            }//try
            catch (Exception e)
            {
                tmpStr = String.Format("AlvotoAuthorizationModule: Exception during GroupItem Delete for group {0}: {1}",
                    Name,
                    AuthorizationUtilities.FormatExceptionMessage(e));
                throw;
            }
        }


        /// <summary>
        /// Create or update a group in the database
        /// </summary>
        public void CreateOrUpdate(bool allowAnonymousUpdateOfAdministrators = false)
        {
            // Passes no logger and leaves isAdding false, so this overload never raises
            // GroupExistsException.
            CreateOrUpdate(null, allowAnonymousUpdateOfAdministrators);
        }

        /// <summary>
        /// Create or update a group in the database
        /// </summary>
        public void CreateOrUpdate(IApLogger logger, bool allowAnonymousUpdateOfAdministrators = false, bool isAdding = false)
        {
            // Ensure that the group we are adding doesn't already exist
            if(isAdding && (this.Exists || Group.GetGroup(this.Name).Exists))
                throw new GroupExistsException("Group with the name '" + this.Name + "' already exists.");

            // Get the group
            var existingGroup = Group.GetGroup(this.Name);

            // Get info about the changes
            LoggingHelper loggingHelper = new LoggingHelper();
            // existingGroup is a fresh copy loaded from storage under the current Name; the added
            // and removed sets are derived from its stored members and this instance's Members and
            // are used only for log messages.
            var memmberChanges = loggingHelper.ItemAuthorizationChanges(existingGroup, this.Members);
            var membersAdded = memmberChanges.Item1;
            var membersRemoved = memmberChanges.Item2;

            // If the name of the group was not defined
            if (String.IsNullOrEmpty(this.Name) || String.IsNullOrWhiteSpace(this.Name))
            {
                // IsNullOrWhiteSpace also covers the empty case, so names such as " " are rejected
                // as well.
                throw new ArgumentException("Group name cannot be empty or null");
            }

            // If the admins group is selected, verify that the user is an administrator
            VerifyAdministratorsMembership(logger, allowAnonymousUpdateOfAdministrators);

            var param = new Parameters();
            try
            {
                string tmpStr = string.Empty;
                using (IAzManStorage store = new SqlAzManStorage(param.sqlConnectionString))
                {
                    try
                    {
                        store.OpenConnection();
                        // The member deletions and re-additions share this one transaction, so a
                        // failure part way through is rolled back and leaves the stored member
                        // list as it was.
                        store.BeginTransaction();
                        using (IAzManStore st = store.Stores[param.storeName])
                        {
                            using (IAzManApplication app = st.Applications[param.applicationName])
                            {
                                // The case-sensitive lookup uses OriginalName, so a group loaded
                                // by GetGroup is found under its stored name even after Name
                                // changed; an instance built with the constructor has OriginalName
                                // null and falls through to creation.
                                IAzManApplicationGroup found = app.GetApplicationGroups().Where(a => a.Name == OriginalName).FirstOrDefault();
                                
                                //Add the group if it's not in AzMan already
                                //The group type is not representable by this object model, will always be set to application group
                                if (found == null)
                                {
                                    // A new group always gets a freshly generated SID, two empty
                                    // strings and the Basic type, whatever Type holds.
                                    found = app.CreateApplicationGroup(NetSqlAzMan.SqlAzManSID.NewSqlAzManSid(), Name, string.Empty, string.Empty, GroupType.Basic);
                                    logger?.Info("Successfully created group " + Name);
                                }
                                
                                if (found != null)
                                {
                                    // The group will always exist if no exceptions are thrown
                                    this.Exists = true;

                                    //Rename it if necessary
                                    if (Name != OriginalName)
                                    {
                                        // A newly created group also reaches this rename, because
                                        // its OriginalName is null: for a new group "Editors" the
                                        // store renames it to "Editors" again and OriginalName
                                        // becomes "Editors", so a second save finds it by name.
                                        found.Rename(Name);
                                        OriginalName = Name;
                                    }//if (Name != OriginalName)

                                    //Delete all members for the member list
                                    foreach (var member in found.GetApplicationGroupAllMembers().Select(a => a).ToList())
                                    {
                                        // Every stored member entry is removed first, so the saved
                                        // list ends up exactly matching Members; the ToList copy
                                        // lets deletion run without altering the sequence being
                                        // iterated.
                                        member.Delete();
                                    }

                                    //Re-initialize the member list
                                    foreach (Member member in Members)
                                    {
                                        // Each member name is first matched, case-sensitively,
                                        // against the application's groups, which decides whether
                                        // it is nested as a group or resolved as a directory
                                        // account.
                                        IAzManApplicationGroup foundMember = app.GetApplicationGroups().Where(g => g.Name == member.AccountName).FirstOrDefault();

                                        if (foundMember == null)
                                        {
                                            // Names that are not application groups are resolved
                                            // to a Windows SID and stored as LDAP-defined members;
                                            // the last argument is true only for Allow access, so
                                            // a Deny entry is stored with that flag false.
                                            SecurityIdentifier sid = AuthorizationUtilities.GetSIDFromName(member.AccountName);
                                            found.CreateApplicationGroupMember(new SqlAzManSID(sid), WhereDefined.LDAP, member.Access == Member.eAccessType.Allow);
                                        }

                                        else
                                        {
                                            // Only Basic and LDapQuery groups are nested, by their
                                            // SID and as application-defined; any other group type
                                            // is skipped with a log message and the save
                                            // continues.
                                            if (foundMember.GroupType == GroupType.Basic || foundMember.GroupType == GroupType.LDapQuery)
                                            {
                                                found.CreateApplicationGroupMember(foundMember.SID, WhereDefined.Application, member.Access == Member.eAccessType.Allow);
                                            }
                                            else
                                            {
                                                tmpStr = "Could not add member " + String.Format("{0} to group {1} since the member type {2} is ", member.AccountName, Name, foundMember.GroupType) + "not supported";
                                                logger?.Info(tmpStr);
                                            }
                                        }

                                        // If the user was added
                                        if (membersAdded.Any(x => x.AccountName.Equals(member.AccountName)))
                                        {
                                            // Logged only for names in the added set computed
                                            // before the write, matched by exact AccountName.
                                            tmpStr = "Successfully added member " + member.AccountName + " to group " + Name;
                                            logger?.Info(tmpStr);
                                        }

                                    }
                                    // Reached after every member is processed; members skipped for
                                    // an unsupported type do not block the commit.
                                    store.CommitTransaction();
                                    // The cache is cleared here after the commit and again once
                                    // the application and store scopes close below.
                                    AuthorizationCacheProvider.Instance.InvalidateCache();

                                    // Sort the members
                                    Members = Members.OrderBy(m => m.DisplayName).ToList();

                                    // Log removed members
                                    membersRemoved.ToList().ForEach(m =>
                                    {
                                        // Removed members are only logged here, after the commit;
                                        // the wholesale delete above has already dropped them from
                                        // storage.
                                        tmpStr = "Successfully removed member " + m.AccountName + " from group " + Name;
                                        logger?.Info(tmpStr);
                                    });
                                }
                                else
                                {
                                    tmpStr = "Could not add member to group " + Name + " since the group could not be found";
                                    logger?.Info(tmpStr);
                                }

                            }
                        }//using st
                        // Runs only on the success path, after the application and store objects
                        // are disposed; any exception goes to the catch below instead.
                        AuthorizationCacheProvider.Instance.InvalidateCache();
                    }
                    catch
                    {
                        // A transaction is still open only if the failure came before the commit,
                        // for example from the rename or a member insert, and it is then rolled
                        // back before rethrowing.
                        if (store.TransactionInProgress)
                        {
                            store.RollBackTransaction();
                        }
                        throw;
                    }
                    finally
                    {
                        // Closes on success and failure alike; the enclosing using then disposes
                        // the storage object.
                        store.CloseConnection();
                    }
                }//using store
            }//try
            catch (Exception e)
            {
                string tmpStr = "AlvotoAuthorizationModule: Exception during addition of member to group " + Name + ": " 
                    + AuthorizationUtilities.FormatExceptionMessage(e);
                throw;
            }
        }


        /// <summary>
        /// Check if we are working with the Administrators group, and thus need administrative credentials
        /// </summary>
        private void VerifyAdministratorsMembership(IApLogger logger = null, bool AllowAnonymousUpdateOfAdministrators = false)
        {


            // Both names are compared ignoring case, so renaming a group to or from Administrators
            // is guarded just as editing it is.
            if (string.Equals(OriginalName, "Administrators", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Name, "Administrators", StringComparison.OrdinalIgnoreCase))
            {

                // If anonymous update, regardless of role, dont check roles
                if (AllowAnonymousUpdateOfAdministrators)
                {
                    // The bypass is reachable only through CreateOrUpdate's flag; Delete always
                    // passes false.
                    return;
                }

                // This may be windows authentication, hence different than ClaimsPrincipal
                if (!HttpContext.Current.User.IsInRole("view_authorization"))
                {
                    // Reached when the current HTTP user lacks the view_authorization role; this
                    // check needs HttpContext.Current and its User to be set, so it can only pass
                    // inside a web request.
                    string tmpStr = "Access denied. Only members can manage the Administrators group";
                    logger?.Info(tmpStr);
                    // Throwing here stops CreateOrUpdate and Delete before any connection or
                    // transaction is opened.
                    throw new System.Security.SecurityException(tmpStr);
                }
            }

        }


        /// <summary>
        /// Populate this group object with all its members in AzMan
        /// </summary>
        private void UpdateInternalMemberList(IAzManApplication app)
        {

            // Replaces the list rather than appending to it, so reloading never duplicates
            // members.
            Members = new List<Member>();
            // Case-sensitive match on Name; GetGroup sets Name to the stored spelling beforehand,
            // so the lookup succeeds there.
            IAzManApplicationGroup group = app.GetApplicationGroups()
                    .Where(a => a.Name == this.Name).FirstOrDefault();

            // We only support basic groups (i.e. custom groups)
            if (group != null && (group.GroupType == GroupType.Basic))
            {
                // Members are read only for Basic groups; an LDapQuery or other group type keeps
                // an empty list even though it exists.
                foreach (IAzManApplicationGroupMember member in group.GetApplicationGroupAllMembers())
                {
                    try
                    {
                        Members.Add(new Member(member, app));
                    }
                    // If there is a user that's no longer in AD, this can be thrown.  Skip if it happens
                    catch (IdentityNotMappedException)
                    {
                        // A member whose SID no longer maps to an account is left out of the
                        // in-memory list only; its stored entry remains until CreateOrUpdate
                        // rewrites the list without it.
                        continue;
                    }
                }

            }

            // Sort members
            Members = Members.OrderBy(m => m.DisplayName).ToList();
        }

        /// <summary>
        /// Get the parent groups and the roles for a group name.
        /// RETURNS [GroupNames,RoleNames]
        /// </summary>
        public static Tuple<List<string>,List<string>> GetRolesForGroup(string GroupName) 
        {
            // Both lists start empty, so an unknown group returns two empty lists rather than
            // null.
            Tuple<List<string>, List<string>> returnValue = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            var param = new Parameters();
            try
            {
                using (IAzManStorage store = new SqlAzManStorage(param.sqlConnectionString))
                {
                    try
                    {
                        store.OpenConnection();
                        using (IAzManStore st = store.Stores[param.storeName])
                        {
                            using (IAzManApplication app = st.Applications[param.applicationName])
                            {
                                List<IAzManApplicationGroup> ascendingGroups = new List<IAzManApplicationGroup>();
                                // ToLower on both sides makes the match ignore case, using the
                                // current culture rather than the invariant comparison in
                                // GetGroup.
                                IAzManApplicationGroup group = app.GetApplicationGroups()
                                    .Where(a => a.Name.ToLower() == GroupName.ToLower()).FirstOrDefault();
                                if (group != null)
                                {
                                    bool nogroupfound = false;
                                    // The walk starts from the group itself, whose SID seeds the
                                    // set used to find parent groups.
                                    ascendingGroups.Add(group);
                                    // Each pass finds groups that list any collected SID as a
                                    // member with IsMember true and are not yet collected; for G
                                    // in P1 and P1 in P2, pass one adds P1, pass two adds P2 and
                                    // pass three finds none. Only uncollected groups are added, so
                                    // the loop ends even when nesting forms a cycle.
                                    do {
                                        // Need to find the SID which optimally identifies the group, specially if it is
                                        // a windows group which may be nested.
                                        List<string> sids = ascendingGroups.Select(g => g.SID.StringValue).ToList();

                                        // Get all of the groups this group belongs to
                                        List<IAzManApplicationGroup> newgroups = app.GetApplicationGroups()
                                            .Where(g => g.Members.Where(m => sids.Contains(m.Key.StringValue) && m.Value.IsMember).Any() &&
                                            !sids.Contains(g.SID.StringValue))
                                            .ToList();
                                        // nogroupfound is true when this pass found new groups,
                                        // and that is what keeps the loop running.
                                        nogroupfound = (newgroups.Count > 0);
                                        if (nogroupfound)
                                        {
                                            ascendingGroups = ascendingGroups.Union(newgroups).ToList();
                                        }
                                    }
                                    while (nogroupfound);

                                    // List of all groups
                                    List<string> groupsids = ascendingGroups.Select(g => g.SID.StringValue).ToList();

                                    // Gets all of the roles the group's members belong to
                                    List<IAzManItem> items = app.GetItems()
                                        .Where(r => r.GetAuthorizations().Where(m => groupsids.Contains(m.SID.StringValue)
                                        && (m.AuthorizationType == AuthorizationType.Allow || m.AuthorizationType == AuthorizationType.Deny)).Any())
                                        .ToList();

                                    //Continue to find all of the roles the roles belong to
                                    nogroupfound = false;
                                    // items holds every item on which any collected group has an
                                    // Allow or Deny authorization; other authorization types do
                                    // not count. This loop then adds the entries in each collected
                                    // item's Members whose key is not yet among the collected
                                    // names, repeating until a pass adds none.
                                    do
                                    {
                                        List<string> rolenames = items.Select(r => r.Name).ToList();
                                        var newgroups = items.SelectMany(r => r.Members, (r, m) => new
                                        {
                                            role = r,
                                            m
                                        }).Where(a => !rolenames.Contains(a.m.Key)).Select(a => a.m.Value).ToList();
                                        // As above, the flag is true when new entries were found;
                                        // the loop stops on the first pass that finds no member
                                        // under an uncollected name.
                                        nogroupfound = (newgroups.Count > 0);
                                        if (nogroupfound)
                                        {
                                            items = items.Union(newgroups).ToList();
                                        }
                                    }
                                    while (nogroupfound);
                                    // The starting group is removed by name from the first list,
                                    // so it holds only ancestor groups; the second list holds the
                                    // names of all collected items, including those added by the
                                    // expansion.
                                    returnValue = new Tuple<List<string>, List<string>>(
                                        ascendingGroups.Where(g => g.Name.ToLower() != GroupName.ToLower()).Select(g => g.Name).ToList(),
                                        items.Select(r => r.Name).ToList());

                                }
                                else
                                {
                                    string tmpStr = String.Format("AlvotoAuthorizationModule: Could not evaluate memberships for group {0} since the group could not be found", GroupName);
                                }
                            }
                        }//using st
                    }
                    finally
                    {
                        store.CloseConnection();
                    }
                }//using store
            }//try
            catch (Exception e)
            {
                string tmpStr = String.Format("AlvotoAuthorizationModule: Exception during group membership evaluation for group {0}: {1}",
                    GroupName,
                    AuthorizationUtilities.FormatExceptionMessage(e));
                throw;
            }
            // Exceptions are rethrown, so reaching here means either the filled tuple or the two
            // empty lists from the not-found path.
            return returnValue;
        }


        #endregion // Instance Methods

    }//class
}//namespace
