using System;
using System.IO;
using System.Security;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Configuration;
using System.Web.Caching;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using NetSqlAzMan;
using NetSqlAzMan.Cache;
using NetSqlAzMan.Interfaces;
using Galnelor.ValneLix.AuthorizationModule.Caching;
using Galnelor.ValneLix.Domain;

namespace Galnelor.ValneLix.AuthorizationModule
{
    //
    // Server.Transfer() within the application will trigger authentication checks.
    //
    // Due to lack of user UI in a web page, the application should not work if the user does not have the
    // proper directory authorization settings. Therefore there is no need for a fallback to 
    // Server.TransferRequest().
    //
    public class AlvotoAuthorizationModule : IHttpModule
    {
        //
        // File extensions that we need to check.
        //
        private static System.Collections.Generic.List<string> ExtensionsToCheck = new System.Collections.Generic.List<string>() { ".aspx" };

        //
        // Resources that are always allowed 
        //
        private static System.Collections.Generic.List<string> AllwaysAllow = new System.Collections.Generic.List<string> { "error.aspx" };

        //
        // Resources that are only allowed when the director has no administrators
        //

        private static System.Collections.Generic.List<string> AllowOnce = new System.Collections.Generic.List<string> { "admin_roletest.aspx" };

        private static string DefaultPage = "default.aspx";

        #region " IHttpModule interface implementation "

        public void Dispose()
        {
        }
        public void Init(HttpApplication context)
        {
            context.AuthorizeRequest += new EventHandler(CheckPermissions);
        }


        #endregion

        public void CheckPermissions(object sender, EventArgs args)
        {
            HttpApplication app = (HttpApplication)sender;
            //
            // If the user is not authenticated, skip this authorization since it's only 
            // for authorized users anyway.
            //
            if (!app.Context.Request.IsAuthenticated || !app.Context.User.Identity.IsAuthenticated)
            {
                return;
            }
            //
            // Treat an empty requested resource as default.aspx.
            //
            string resource = Path.GetFileName(HttpContext.Current.Request.FilePath).ToLower();
            if (string.IsNullOrWhiteSpace(resource))
            {
                resource = DefaultPage;
            }
            //
            // Only check files with the specified extensions. 
            //
            if (!ExtensionsToCheck.Contains(Path.GetExtension(resource)))
            {
                return;
            }
            //
            // Always allow the requested resources that are in the "always" list.
            //

            if (AllwaysAllow.Contains(resource))
            {
                return;
            }
            //
            // Allow access to requested resources that are in the "once list" if the administrator role
            // has no members yet.
            //
            if (AllowOnce.Contains(resource))
            {
                try
                {
                    Group administrators = Group.GetGroup(AuthorizationModule.Constants.AdministratorGroup);
                    if ((administrators != null) && (administrators.Members.Count == 0))
                    {
                        return;
                    }
                }
                catch
                {
                    //
                    // Could not access the domain to get administrators, do not allow access.
                    //
                }

            }
            //
            // Must be a normal resource, check whether the current user has the role required to access it.
            //
            if (!AuthorizationUtilities.IsUserInRole(app.Context.Request.LogonUserIdentity, "page_" + resource))
            {
                throw new SecurityException(string.Format("Access Denied. User {0} does not have permission to access page {1}", app.Context.User.Identity.Name, resource));
            }
        }
    }

    //*****************************************************************************************************
    //

    //
    // Provides sitemap trimming based on Azman security settings.
    //
    internal class AlvotoXmlSiteMapProvider : System.Web.XmlSiteMapProvider
    {
        public AlvotoXmlSiteMapProvider()
        {
        }
        /// <summary>
        /// Checks the accessibility of sitemap nodes that do not have web pages (.aspx).
        /// </summary>
        /// <param name="context"></param>
        /// <param name="node"></param>

        public bool AnyChildrenAccessibleToUser(HttpContext context, SiteMapNode node)
        {
            try
            {
                if (!node.HasChildNodes)
                {
                    return false;
                }
                foreach (SiteMapNode children in node.ChildNodes)
                {
                    if (children.HasChildNodes)
                        continue;
                    if (IsAccessibleToUser(context, children))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                string.Format("AlvotoAuthorizationModule: Exception during evaluation of sitemap node {0} childnode accessability : {1}", node.Key, AuthorizationUtilities.FormatExceptionMessage(ex));
            }
            return false;
        }
        /// <summary>
        /// IsUserInAnyRole.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        private bool IsUserInAnyRole(HttpContext context, SiteMapNode node)
        {
            foreach (string r in node.Roles)
            {
                try
                {
                    if (HttpContext.Current.User.IsInRole(r))
                    {
                        return true;
                    }
                }
                catch (RoleNotFoundException ex)
                {
                    string.Format("AlvotoAuthorizationModule: RoleNotFoundException during evaluation of user{0} membership in node {1}:  {2}", context.Request.LogonUserIdentity.Name, node.Key, AuthorizationUtilities.FormatExceptionMessage(ex));
                }
            }
            return false;
        }
        /// <summary>
        /// Determines whether the current user has access to a given sitemap node.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public override bool IsAccessibleToUser(HttpContext context, SiteMapNode node)
        {
            try
            {
                if (SecurityTrimmingEnabled == true)
                {
                    //
                    // Nodes that do not have a web page have no roles.
                    //
                    if (string.IsNullOrEmpty(node.Url))
                    {
                        return AnyChildrenAccessibleToUser(context, node);
                    }

                    if (node.Roles.Count > 0)
                    {
                        return IsUserInAnyRole(context, node);
                    }
                }
                return base.IsAccessibleToUser(context, node);
            }
            catch (Exception ex)
            {
                string.Format("AlvotoAuthorizationModule: Exception during evaluation of user {0} membership in node {1}:  {2}", context.Request.LogonUserIdentity.Name, node.Key, AuthorizationUtilities.FormatExceptionMessage(ex));
            }
            return false;
        }
    }

    //*****************************************************************************************************
    //
    public class Parameters
    {
        private static string ProviderName = "ValneLixAzmanRoleProvider";
        private static string DefaultValneLixAzmanStore = "AlvotoStore";
        private static string DefaultValneLixAzmanApplication = "AlvotoApplication";
        private static string DefaultConnectionStringName = "ValneLixAzmanConnectionString";
        public string storeName
        {
            get;
            set;
        }
        public string applicationName
        {
            get;
            set;
        }
        public bool UseWCFCacheService
        {
            get;
            set;
        }
        public string sqlConnectionString
        {
            get;
            set;
        }
        public Parameters()
        {
            //
            // Read the web.config role manager provider. We do not check if this name has the "is current" flag.
            //
            RoleManagerSection roleManagerSection = null;
            try
            {
                roleManagerSection = ConfigurationManager.GetSection("system.web/roleManager") as RoleManagerSection;
            }
            catch (Exception ex)
            {
                string message = string.Format("AlvotoAuthorizationModule: Cannot access web.config to determine authorization settings. Exception: {0}", ex.Message);
                if (ex.InnerException != null)
                    message = message + ", InnerException: " + ex.InnerException.Message;
                throw new System.Security.SecurityException(message);
            }
            if (roleManagerSection == null)
            {
                throw new System.Security.SecurityException("AlvotoAuthorizationModule: Cannot read roleManager section to determine authorization settings");
            }
            ProviderSettings roleManager = roleManagerSection.Providers[ProviderName];
            if (roleManager == null)
            {
                throw new System.Security.SecurityException(String.Format("AlvotoAuthorizationModule: Cannot read {0} entry.", ProviderName));
            }
            //
            // Read azman parameters from ValneLixAzmanRoleProvider.
            //
            try
            {
                this.storeName = roleManager.Parameters["storeName"];
                if (string.IsNullOrWhiteSpace(storeName))
                {
                    storeName = DefaultValneLixAzmanStore;
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("AlvotoAuthorizationModule Cannot read storeName parameter, assuming '{0}'. Exception: {1}", DefaultValneLixAzmanStore, ex.Message);
                if (ex.InnerException != null)
                    message = message + ", InnerException: " + ex.InnerException.Message;
                //
                // This is not a fatal error, we use a default storeName, nothing to do.
                //
                storeName = DefaultValneLixAzmanStore;
            }
            try
            {
                this.applicationName = roleManager.Parameters["applicationName"];
                if (string.IsNullOrWhiteSpace(applicationName))
                {
                    applicationName = DefaultValneLixAzmanApplication;
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("AlvotoAuthorizationModule Cannot read applicationName parameter, assuming '{0}'. Exception: {1}", DefaultValneLixAzmanApplication, ex.Message);
                if (ex.InnerException != null)
                    message = message + ", InnerException: " + ex.InnerException.Message;
                //
                // This is not a fatal error, we use a default applicationName, nothing to do.
                //
                applicationName = DefaultValneLixAzmanApplication;
            }
            try
            {
                Boolean tmpBool = false;
                if (!Boolean.TryParse(roleManager.Parameters["UseWCFCacheService"], out tmpBool))
                {
                    UseWCFCacheService = false;
                }
                else
                {
                    UseWCFCacheService = tmpBool;
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("AlvotoAuthorizationModule Cannot read UseWCFCacheService parameter, assuming 'false'. Exception: {0}", ex.Message);
                if (ex.InnerException != null)
                    message = message + ", InnerException: " + ex.InnerException.Message;
                //
                // This is not a fatal error, we use a default UseWCFCacheService, nothing to do.
                //
                UseWCFCacheService = false;
            }
            //
            // Get the database connection string
            //
            string connectionStringName = String.Empty;
            try
            {
                connectionStringName = roleManager.Parameters["connectionStringName"];
                if (string.IsNullOrWhiteSpace(connectionStringName))
                {
                    connectionStringName = DefaultConnectionStringName;
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("AlvotoAuthorizationModule Cannot read connectionStringName parameter, assuming '{0}'. Exception: {1}", DefaultConnectionStringName, ex.Message);
                if (ex.InnerException != null)
                    message = message + ", InnerException: " + ex.InnerException.Message;
                //
                // This is not a fatal error, we use a default connectionStringName, nothing to do.
                //
                connectionStringName = DefaultConnectionStringName;
            }
            //
            // Read the database connection string.
            //
            this.sqlConnectionString = WebConfigurationManager.ConnectionStrings[connectionStringName]?.ConnectionString;
            if (string.IsNullOrWhiteSpace(this.sqlConnectionString))
            {
                throw new System.Security.SecurityException(string.Format("Cannot read {0}", connectionStringName));
            }
        }
    }

    /// <summary>
    /// Control for Misssing Roles
    /// </summary>
    public class RoleNotFoundException : System.Security.SecurityException
    {
        public RoleNotFoundException() { }
        public RoleNotFoundException(string message) : base(message) { }
        public RoleNotFoundException(string message, Exception inner) : base(message, inner) { }

    }
    //
    //
    internal static class AuthorizationUtilities
    {
        private const string USER_ROLE_CACHE_PREFIX = "USER_ROLE_";
        private const string ALL_ROLES_CACHE_KEY = "ALL_ROLES";
        private const string PAGE_AUTHORIZATION_USER_PREFIX = "USER_PAGE_ROLE";

        /// <summary>
        /// AuthorizationUtilities class provides common authorization function. We use SqlAzman both as Asp.Net Role Provider
        /// as well as direct through custom code to implement customized authorization functioanlity. Therefore, some functions
        /// delegate to Asp.Net Authorization structure next to the functions that directly call into SqlAzman.
        /// </summary>
        internal static bool IsUserInRole(WindowsIdentity userIdentity, string page)
        {
            try
            {
                //
                // There are two paths to checking authorization access:
                // 1. Asp.Net built-in authorization, by having a web page that can call Roles.IsUserInRole.
                // 2. Direct call to SqlAzman via AuthorizeUsingDirectCall.  used by the Alvoto base page.
                //
                // Direct call via helper class.
                //
                return (AuthorizeUsingDirectCall(new Parameters(), page, userIdentity));
            }
            catch (RoleNotFoundException)
            {
                //
                // Role does not exist, just return false.
                //
                return false;
            }
            catch (Exception ex)
            {
                string message = string.Format("AlvotoAuthorizationModule: Exception during page validation for user {0}, page {1}: {2}", userIdentity.Name, page, ex.Message);
                if (ex.InnerException != null)
                    message = message + ", InnerException: " + ex.InnerException.Message;
                throw new System.Security.SecurityException(message);
            }
        }
        /// <summary>
        /// List of role names the given user. Since the application always accesses the roles for the current user, this is the
        /// only function that uses a role cache. For adhoc roles list for users, use alvoto management console.
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        /// <remarks>Optimal function: cache the user role list result under a prefixed key.</remarks>
        internal static List<string> UserRoles(WindowsIdentity user)
        {
            try
            {

                Parameters parameters = new Parameters();
                if (parameters.UseWCFCacheService)
                {
                    //
                    // The WCF service version of Azman is not supported.
                    //
                    throw new NotImplementedException();
                }
                else
                {
                    //
                    // Direct call to Azman.
                    //
                    string userRoleCache = USER_ROLE_CACHE_PREFIX + user.Name;
                    if (AuthorizationCacheProvider.Instance.GetItem(userRoleCache) == null)
                    {
                        string userSId = user.GetUserBinarySSid();
                        string[] groups = user.GetGroupsBinarySSid();
                       var userRoles = (from i in AuthorizationCacheProvider.Instance.AzmanStorageCache.GetAuthorizedItems(parameters.storeName, parameters.applicationName, userSId, groups, DateTime.Now, null)
                                                 where i.Authorization == AuthorizationType.Allow || i.Authorization == AuthorizationType.AllowWithDelegation
                                                 select i.Name).ToList();
                       AuthorizationCacheProvider.Instance.AddItem(userRoleCache, (object)userRoles);
                    }
                    return (List<string>)AuthorizationCacheProvider.Instance.GetItem(userRoleCache);
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("AlvotoAuthorizationModule: Exception during authorized items list for user {0} : {1}", user.Name, ex.Message);
                if (ex.InnerException != null)
                    message = message + ", InnerException: " + ex.InnerException.Message;
                throw new System.Security.SecurityException(message);
            }
        }

        /// <summary>
        /// List of all roles in the system
        /// </summary>
        /// <returns></returns>
        internal static List<string> AllRoles()
        {
            try
            {
                Parameters parameters = new Parameters();
                if (parameters.UseWCFCacheService)
                {
                    //
                    // The WCF service version of Azman is not supported.
                    //
                    throw new NotImplementedException();
                }
                else
                {
                    //
                    // Direct call to Azman.
                    //
                    if (AuthorizationCacheProvider.Instance.GetItem(ALL_ROLES_CACHE_KEY) == null)
                    {
                        using (IAzManStorage storage = new SqlAzManStorage(parameters.sqlConnectionString))
                        {
                            List<string> allRoles = (from i in storage.GetStore(parameters.storeName).GetApplication(parameters.applicationName).Items
                                                     select i.Key).ToList();
                            AuthorizationCacheProvider.Instance.AddItem(ALL_ROLES_CACHE_KEY, allRoles, DateTimeOffset.Now.AddMinutes(5));
                        }
                    }
                    return (List<string>)AuthorizationCacheProvider.Instance.GetItem(ALL_ROLES_CACHE_KEY);
                }
            }
            catch (Exception ex)
            {
                string message = string.Format("AlvotoAuthorizationModule: Exception during all items list: {0}", ex.Message);
                if (ex.InnerException != null)
                    message = message + ", InnerException: " + ex.InnerException.Message;
                throw new System.Security.SecurityException(message);
            }

        }

        private static bool AuthorizeUsingDirectCall(Parameters parameters, string page, WindowsIdentity userIdentity)
        {
            using (IAzManStorage storage = new SqlAzManStorage(parameters.sqlConnectionString))
            {
                List<KeyValuePair<string, string>> azmanCheckAccessResult = null;
                string userAuthorizationCache = PAGE_AUTHORIZATION_USER_PREFIX + userIdentity.Name + page;
                try
                {
                    if (AuthorizationCacheProvider.Instance.GetItem(userAuthorizationCache) == null)
                    {
                        AuthorizationType result = 
                            storage.CheckAccess(parameters.storeName, parameters.applicationName, page, userIdentity, DateTime.Now, false, out azmanCheckAccessResult);
                        Boolean val = false;
                        switch (result)
                        {
                            case AuthorizationType.Allow:
                            case AuthorizationType.AllowWithDelegation:
                                val = true;
                                break;
                            case AuthorizationType.NotSpecified:
                            case AuthorizationType.Deny:
                            default:
                                val = false;
                                break;
                        }

                        AuthorizationCacheProvider.Instance.AddItem(userAuthorizationCache, val, DateTime.Now.AddMinutes(5));
                    }
                    return (bool)AuthorizationCacheProvider.Instance.GetItem(userAuthorizationCache);
                }
                catch (Exception ex)
                {
                    if ((ex.InnerException != null) && ex.InnerException.Message.StartsWith("Item not found"))
                    {
                        throw new RoleNotFoundException(String.Format("AlvotoAuthorizationModule: No authorization item found for page {0}. Access Denied", page));
                    }
                    else
                    {
                        //
                        // Rethrow the exception and let the general exception handler output it.
                        //
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Formats an exception message with its inner exception.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string FormatExceptionMessage(Exception ex)
        {
            string message = ex.Message;
            if (ex.InnerException != null)
                message = message + ", InnerException: " + ex.InnerException.Message;
            return message;
        }
        /// <summary>
        /// The following SID and account name functions are here since SQLAzMan strongly gravitates towards SID as an identity
        /// information. The account name method will come handy only when user names have been defined. Otherwise, just use the SID strings.
        /// </summary>
        /// <param name="sidstring"></param>
        /// <returns></returns>
        public static string GetAccountNameFromSID(string sidstring)
        {

            SecurityIdentifier sid = new SecurityIdentifier(sidstring);
            System.Security.Principal.NTAccount acct = (System.Security.Principal.NTAccount)(IdentityReference)sid.Translate(typeof(System.Security.Principal.NTAccount));
            return acct.Value;
        }
        /// <summary>
        /// Gets the SIDforname.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SecurityIdentifier GetSIDFromName(string name)
        {
            String userName;
            String userDomain;
            NTAccount ntAccount;


            if (name.Contains("@"))
            {
                //
                // User Principle Name, UPN - parsing is undefined.
                //
                ntAccount = new System.Security.Principal.NTAccount(name);
            }
            else
            {
                //
                //  [domain\]user
                //
                if (name.Contains(@"\"))
                {
                    string[] arry = name.Split(@"\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    userName = arry[1];
                    userDomain = arry[0];
                }
                else
                {
                    userName = name;
                    userDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name;
                }
                ntAccount =  new System.Security.Principal.NTAccount(userDomain, userName);
            }
            return (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
        }
        /// <summary>
        /// Gets the SID stringfor name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetSIDStringFromName(string name)
        {
            SecurityIdentifier sids = GetSIDFromName(name);

            return sids.Value;
        }

        public static NetSqlAzMan.Interfaces.AuthorizationType AzManAccessFromAlvotoAccess(Member.eAccessType eAccessType)
        {
            switch (eAccessType)
            {
                case Member.eAccessType.AllowWithDelegation:
                    return AuthorizationType.AllowWithDelegation;
                case Member.eAccessType.Allow:
                    return AuthorizationType.Allow;
                case Member.eAccessType.Deny:
                default:
                    return AuthorizationType.Deny;
            }
        }
        /// <summary>
        /// Determines whether username is a domain account or not, then crafts a sid automatically.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public static NetSqlAzMan.SqlAzManSID GetSqlAzManSIDFromAccount(NetSqlAzMan.Interfaces.IAzManApplication app, string Name)
        {
            NetSqlAzMan.SqlAzManSID sid;

            if (Name.Contains(@"\"))
            {
                sid = new SqlAzManSID(GetSIDFromName(Name));
            }
            else
            {
                sid = (SqlAzManSID)app.GetApplicationGroup(Name).SID;
            }
            return sid;
        }

        internal static string GetUPNFromSID(string sidString)
        {

            string returnValue = String.Empty;
            try
            {
                 using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain))
                 {
                    using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, sidString))
                    {
                        if (userPrincipal != null && userPrincipal.UserPrincipalName != null)
                        {
                            returnValue = userPrincipal.UserPrincipalName;
                        }
                   }
                }
            }
            catch
            {
                returnValue = String.Empty;
            }
            return returnValue;
        }
    }


}
namespace Galnelor.ValneLix.AuthorizationModule.ItemAuthorization
{
    /// <summary>
    /// Handling of Azman object exist errors.
    /// </summary>
    public class GroupExistsException : Exception
    {
        public GroupExistsException(string message) : base(message) { }
    }
}
namespace Galnelor.ValneLix.AuthorizationModule.Helpers
{
    public class LoggingHelper
    {
        /// <summary>
        /// Acha los cambios de miembros.
        /// </summary>
        /// <param name="restMembers"></param>
        /// <returns></returns>
        public System.Tuple<IEnumerable<Member>, IEnumerable<Member>, IEnumerable<Member>> ItemAuthorizationChanges(
            Galnelor.ValneLix.AuthorizationModule.ItemAuthorization.IItemAuthorization itemAuthorization, IEnumerable<Member> restMembers)
        {
            Func<Member, Member, bool> isEqual = (m1, m2) =>
                                                      
                m1.AccountName.Equals(m2.AccountName)
                                                     ;
            IEnumerable<Member> added = restMembers.Where(x => !itemAuthorization.Members.Any(y => isEqual(x, y)));
            IEnumerable<Member> removed = itemAuthorization.Members.Where(x => !restMembers.Any(y => isEqual(x, y)));
            IEnumerable<Member> accessChanged = GetAccess(itemAuthorization, restMembers);

            return Tuple.Create(added, removed, accessChanged);
        }
        /// <summary>
        /// Obtiene los permiso que fueron cambiados.
        /// </summary>
        /// <param name="oldVals"></param>
        /// <param name="newVals"></param>
        /// <returns></returns>
        public IEnumerable<Member> GetAccess(
            Galnelor.ValneLix.AuthorizationModule.ItemAuthorization.IItemAuthorization oldVals,
            IEnumerable<Member> newVals)
        {
            var toupdate = new List<Member>();
            foreach (var item in newVals)
            {
                var o = oldVals.Members.FirstOrDefault(x => x.AccountName == item.AccountName);
                if (o != null)
                {
                    if (item.Access != o.Access)
                    {
                        toupdate.Add(o);
                    }
                }
            }

            return toupdate;
        }
        /// <summary>
        /// Obtiene el mensaje del log.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="groupChanges"></param>
        /// <param name="target">Usuario o categoria</param>
        /// <returns></returns>
        public string ChangeGroupLogMessage(
            Group group, System.Tuple<IEnumerable<Member>, IEnumerable<Member>> groupChanges, string target)
        {

            if (!groupChanges.Item1.Any() && !groupChanges.Item2.Any())
            {
                return string.Empty;
            }

            var sb = new StringBuilder();


            Func<IEnumerable<Member>, string> membersArrayStr = members =>
                string.Join(", ", members.Select(x => x.AccountName).ToArray());

            string moduleCreateMessage = (group.Exists ? "Changes in the " + group.Name + " " + target + " have been made." : "The " + target + " " + group.Name + " created.");

            sb.Append(moduleCreateMessage);

            if (groupChanges.Item1.Any())
                sb.AppendFormat("Added {0}", membersArrayStr(groupChanges.Item1));

            if (groupChanges.Item2.Any())
                sb.AppendFormat("{0} {1}", groupChanges.Item1.Any() ? " and removed" : " Removed", membersArrayStr(groupChanges.Item2));


            return sb.ToString();
        }
    }
}
namespace Galnelor.ValneLix.AuthorizationModule.Caching
{
    /// <summary>
    /// Class that encapsulates caching some of the authorization DB results as these results (roles or authorization items) do not
    /// change very frequently. When these results change, the Azman cache's timestamp in the PA DB is modified and
    /// the cache within .NET is removed. Then this class' initializer uses the NetSqlAzMan.Cache.StorageCache class
    /// to cache all the Azman DB information, which makes for much faster subsequent reads.
    /// </summary>
    public class AuthorizationCacheProvider : CacheProviderBase, Galnelor.ValneLix.Core.Interfaces.IAuthenticationCacheProvider
    {
        private const string AZMAN_TIME_STAMP_CACHE_KEY = "AZMANDBUPDATETIMESTAMP";
        private const string CACHE_BUILD_TIME_STAMP = "CACHE_CREATION_TIME_STAMP";
        private static object AZMANTIMESTAMP_LOCK = new object();
        //
        // Protected constructor that builds the Azman storage cache.
        //
        protected AuthorizationCacheProvider() : base("APAuthorizationCache", 2)
        {
            Parameters parameters = new Parameters();
            //
            // Build Azman cache.
            //
            StorageCache azmanStorageCache = new NetSqlAzMan.Cache.StorageCache(parameters.sqlConnectionString);
            azmanStorageCache.BuildStorageCache();
            this.AzmanStorageCache = azmanStorageCache;

        }

        private class Nested
        {
            //
            // Explicit static constructor to tell C# compiler not to mark
            // type as beforefieldinit
            static Nested() { }
            internal static readonly AuthorizationCacheProvider instance = new AuthorizationCacheProvider();

        }
       /// <summary>
       /// Current Instance, is a singleton class.
       /// </summary>
       public static Galnelor.ValneLix.AuthorizationModule.Caching.AuthorizationCacheProvider Instance
        {
            get { return Nested.instance; }
        }
        /// <summary>
        /// Add to cache
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public virtual void AddItem(string key, object value)
        {
            CheckCacheValidity();
            base.AddItem(key, value);
        }
       

        /// <summary>
        /// Gets cache instance of azman storage.
        /// </summary>
        /// <returns></returns>
        public virtual StorageCache AzmanStorageCache
        {
            get;
            private set;
        }
        /// <summary>
        /// Marks the cache as outdated by updating the authorization DB timestamp.
        /// </summary>
        public virtual  void InvalidateCache()
        {
           Utilities.SetAuthorizationDBTimeStamp(DateTimeOffset.Now);
        }
        /// <summary>
        /// Add to cache, overridable.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="expirationDate"></param>
        public virtual void AddItem(string key, object value, DateTimeOffset  expirationDate)
        {
            CheckCacheValidity();

            base.AddItem(key, value,expirationDate);
        }
        /// <summary>
        /// Retries an item from cache and validates it.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual object GetItem(string key)
        {
            CheckCacheValidity();
            return base.GetItem(key, false);
        }
        /// <summary>
        /// Remove from cache.
        /// </summary>
        /// <param name="key"></param>
        public virtual void RemoveItem(string key)
        {
            base.RemoveItem(key);
        }
        /// <summary>
        /// Performs a cache revalidation.
        /// </summary>
        private static void CheckCacheValidity()
        {
            if (!IsCacheValid())
            {
                Instance.ClearCache();
                Instance.AzmanStorageCache.BuildStorageCache();
            }
        }
        private static bool IsCacheValid()
        {
            return (AzmanDBTimeStamp() < CacheBuildTimeStamp());
        }
        /// <summary>
        /// Timestamp in database.
        /// </summary>
        /// <returns></returns>
        private static DateTimeOffset AzmanDBTimeStamp()
        {
            // We need to avoid always hitting the database for this value, so we cache it for a few
            // seconds. Use lock to prevent race condition in ASP.NET two threads.
            //
            DateTimeOffset dateTime;
            lock (AZMANTIMESTAMP_LOCK)
            {
                if (Instance.InternalGetItem(AZMAN_TIME_STAMP_CACHE_KEY) == null)
                {
                    // From management console, does not use the higher level cache at all.
                     dateTime = Utilities.AuthorizationDBTimeStamp();
                     Instance.InternalAddItem(AZMAN_TIME_STAMP_CACHE_KEY, dateTime, DateTimeOffset.Now.AddSeconds(10));
                }
                else
                {
                    // Can we use the cache.
                    dateTime = (DateTimeOffset)Instance.InternalGetItem(AZMAN_TIME_STAMP_CACHE_KEY);
                }
            }
            return dateTime; 
        }
        private static DateTimeOffset CacheBuildTimeStamp()
        {
            if (Instance.InternalGetItem(CACHE_BUILD_TIME_STAMP) == null)
            {
                // First time API builds cache.
                DateTimeOffset t = DateTimeOffset.Now;
                Instance.InternalAddItem(CACHE_BUILD_TIME_STAMP, t, DateTimeOffset.MaxValue);
                return t;

            }
            else
            {
                return (DateTimeOffset)Instance.InternalGetItem(CACHE_BUILD_TIME_STAMP);
            }
        }
        private void InternalAddItem(string key, object value, DateTimeOffset expireDate)
        {
            base.AddItem(key, value, expireDate);
        }
        private object InternalGetItem(string key)
        {
            return base.GetItem(key, false);
        }
    }
}
