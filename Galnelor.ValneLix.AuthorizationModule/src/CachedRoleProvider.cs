/*
 * Wraps the NetSqlAzMan role provider so that a user's roles come from the base provider only when
 * the shared authorization cache has no entry under that user's key.
 */
using NetSqlAzMan.Interfaces;
using Galnelor.ValneLix.AuthorizationModule.Caching;
using System;

namespace Galnelor.ValneLix.AuthorizationModule
{
    public class CachedRoleProvider : NetSqlAzMan.Providers.NetSqlAzManRoleProvider
    {
        private const  string CACHEDROLEPREFX = "USER_ROLE_PROVIDER_CACHE_";

        public CachedRoleProvider()
            : base()
        {
            
        }


        public override string[] GetRolesForUser(string username)
        {
            
             if(AuthorizationCacheProvider.Instance.GetItem(CACHEDROLEPREFX + username) == null)
            {
                // Stores the base result with an absolute expiry five minutes from now, so role
                // changes may take that long to show.
                AuthorizationCacheProvider.Instance.AddItem(CACHEDROLEPREFX + username, base.GetRolesForUser(username), DateTimeOffset.Now.AddMinutes(5));
            }

            return AuthorizationCacheProvider.Instance.GetItem(CACHEDROLEPREFX + username) as string[];
        }
    }
}
