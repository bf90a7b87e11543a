// Stand-in for the principals of System.DirectoryServices.AccountManagement (absent from Mono):
// users and groups found by identity in the directory, with the attributes the project reads.
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal : IDisposable
    {
        private readonly string _path;

        internal Principal(SearchResult result)
        {
            _path = result.Path;
            DistinguishedName = Value(result, "distinguishedName");
            UserPrincipalName = Value(result, "userPrincipalName");
            string sid = Value(result, "objectSid");
            Sid = sid == null ? null : new SecurityIdentifier(sid);
        }

        public string DistinguishedName { get; private set; }

        public string UserPrincipalName { get; private set; }

        public SecurityIdentifier Sid { get; private set; }

        /// <summary>The principal's own directory entry.</summary>
        public object GetUnderlyingObject()
        {
            return new DirectoryEntry(_path);
        }

        private static string Value(SearchResult result, string name)
        {
            return result.Properties.Contains(name) ? (string)result.Properties[name][0] : null;
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        internal const string Category = "(objectCategory=person)(objectClass=user)";

        private UserPrincipal(SearchResult result) : base(result)
        {
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return FindByIdentity(context, PrincipalContext.IdentityFilter(identityValue), identityValue);
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return FindByIdentity(context, "(objectSid=" + PrincipalContext.Escape(identityValue) + ")", identityValue);
        }

        private static UserPrincipal FindByIdentity(PrincipalContext context, string identityFilter, string identityValue)
        {
            SearchResult result = context.Find(Category, identityFilter, identityValue);
            return result == null ? null : new UserPrincipal(result);
        }
    }

    public class GroupPrincipal : Principal
    {
        private const string Category = "(objectCategory=group)";

        private GroupPrincipal(SearchResult result) : base(result)
        {
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            SearchResult result = context.Find(Category, PrincipalContext.IdentityFilter(identityValue), identityValue);
            return result == null ? null : new GroupPrincipal(result);
        }
    }
}
