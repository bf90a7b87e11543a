using System;
using System.Configuration;
using System.Web.Configuration;
using System.Web.Security;
using Galnelor.ValneLix.AuthorizationModule;
using NetSqlAzMan.Interfaces;
using Xunit;

namespace GalnelorValneLix.Tests.Authorization
{
    [Collection(Sandbox.Collection)]
    public class CachedRoleProviderTests
    {
        [Fact]
        public void ReadsAUsersRolesAndThenFromItsCache()
        {
            using (var sandbox = new Sandbox())
            {
                string[] seen = sandbox.Run(() =>
                {
                    Role.Create(0, Constants.AuthorizationAdministratorRole);
                    Role.Create(1, Constants.ServiceRoleFormat);
                    using (IAzManStorage storage = Sandbox.Storage())
                        Sandbox.Application(storage).Items["view_authorization"].CreateAuthorization(
                            null, WhereDefined.LDAP, Sandbox.StaffSid, WhereDefined.LDAP, AuthorizationType.Allow, null, null);
                    // The provider as Web.config registers it (Roles itself is off outside a hosted site under Mono).
                    var section = (RoleManagerSection)ConfigurationManager.GetSection("system.web/roleManager");
                    var provider = (RoleProvider)ProvidersHelper.InstantiateProvider(section.Providers[section.DefaultProvider], typeof(RoleProvider));
                    string first = string.Join(",", provider.GetRolesForUser(Environment.UserName));
                    // Withdrawn in the store without invalidating the cache: the provider still answers from it.
                    using (IAzManStorage storage = Sandbox.Storage())
                        Sandbox.Application(storage).Items["view_authorization"].GetAuthorizations()[0].Delete();
                    return new[] { provider.GetType().Name, first, string.Join(",", provider.GetRolesForUser(Environment.UserName)),
                        string.Join(",", provider.GetRolesForUser("nobody")), string.Join(",", AlvotoRoles.AllRoles()) };
                });

                Assert.Equal(new[] { "CachedRoleProvider", "view_authorization", "view_authorization", "", "service_1_read,view_authorization" }, seen);
            }
        }
    }
}
