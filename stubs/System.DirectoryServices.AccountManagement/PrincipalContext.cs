// Stand-in for System.DirectoryServices.AccountManagement.PrincipalContext (absent from Mono).
// A domain context searches the directory that System.DirectoryServices binds to without a server
// name (under Mono: the mainsoft.directoryservices/settings servername and port); the domain name
// given is not resolved. Local machine accounts cannot be reached from here.
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain
    }

    /// <summary>Only the identity type the project passes.</summary>
    public enum IdentityType
    {
        Sid = 4
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name)
        {
            if (contextType != ContextType.Domain)
                throw new NotSupportedException("Only domain contexts are available: local machine accounts cannot be read here.");
        }

        /// <summary>Binds to the directory as the user (DOMAIN\name, UPN, DN or SID) with the password.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            SearchResult user = Find(UserPrincipal.Category, IdentityFilter(userName), userName);
            // An empty password would make the LDAP library bind anonymously, which always succeeds.
            if (user == null || string.IsNullOrEmpty(password))
                return false;
            // The directory refuses a disabled (0x2) or locked-out (0x10) account whatever the password.
            ResultPropertyValueCollection flags = user.Properties["userAccountControl"];
            if (flags.Count > 0 && (Convert.ToInt32(flags[0]) & 0x12) != 0)
                return false;
            string dn = (string)user.Properties["distinguishedName"][0];
            using (var entry = new DirectoryEntry(user.Path, dn, password))
            using (var searcher = new DirectorySearcher(entry, "(objectClass=*)", new[] { "cn" }, SearchScope.Base))
            {
                try
                {
                    return searcher.FindOne() != null;
                }
                catch (Exception)
                {
                    // The user was found above, so a failing bind means the password was refused.
                    return false;
                }
            }
        }

        /// <summary>Matches the sAMAccountName (without a DOMAIN\ prefix), UPN, DN or SID.</summary>
        internal static string IdentityFilter(string identity)
        {
            string samAccountName = identity.Substring(identity.IndexOf('\\') + 1);
            return "(|(sAMAccountName=" + Escape(samAccountName) + ")(userPrincipalName=" + Escape(identity)
                + ")(distinguishedName=" + Escape(identity) + ")(objectSid=" + Escape(identity) + "))";
        }

        /// <summary>The one object of the category that matches; null when none does, an exception when several do.</summary>
        internal SearchResult Find(string category, string identityFilter, string identity)
        {
            using (var root = new DirectoryEntry())
            using (var searcher = new DirectorySearcher(root, "(&" + category + identityFilter + ")", new[] { "distinguishedName", "userPrincipalName", "objectSid", "userAccountControl" }, SearchScope.Subtree))
            {
                List<SearchResult> results = searcher.FindAll().Cast<SearchResult>().ToList();
                if (results.Count > 1)
                    throw new InvalidOperationException("Several principals match '" + identity + "'.");
                return results.FirstOrDefault();
            }
        }

        internal static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        public void Dispose()
        {
        }
    }
}
