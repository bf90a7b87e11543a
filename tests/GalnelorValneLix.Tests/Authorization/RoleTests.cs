using System.Linq;
using Galnelor.ValneLix.AuthorizationModule;
using Xunit;

namespace GalnelorValneLix.Tests.Authorization
{
    [Collection(Sandbox.Collection)]
    public class RoleTests
    {
        [Fact]
        public void CreatesRenamesAndDeletesARole()
        {
            using (var sandbox = new Sandbox())
            {
                string[] seen = sandbox.Run(() =>
                {
                    Role created = ServiceRole.Create(7, Constants.RoleTypeRead);
                    ServiceRole.Create(7, "readonly");
                    Role role = ServiceRole.GetRole(7, Constants.RoleTypeRead);
                    role.Name = "service_8_read";
                    role.CreateOrUpdate();
                    string afterRename = string.Join(",", ServiceRole.GetExistingRoles().Select(r => r.Name));
                    bool oldNameExists = Role.GetRole("service_7_read").Exists;
                    Role.GetRole("service_8_read").Delete();
                    return new[] { created.Name, created.Exists.ToString(), afterRename, oldNameExists.ToString(),
                        Role.GetRole("service_8_read").Exists.ToString() };
                });

                Assert.Equal(new[] { "service_7_read", "True", "service_8_read", "False", "False" }, seen);
            }
        }
    }
}
