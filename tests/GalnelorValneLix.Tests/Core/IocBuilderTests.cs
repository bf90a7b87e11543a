using System.IO;
using Autofac;
using Galnelor.ValneLix.Core.Interfaces;
using Galnelor.ValneLix.Core.Ioc;
using Galnelor.ValneLix.Domain;
using Galnelor.ValneLix.Domain.Data;
using Galnelor.ValneLix.Domain.Helpers;
using GalnelorValneLix.Tests.Domain;
using Xunit;

namespace GalnelorValneLix.Tests.Core
{
    [Collection(DomainDatabase.Collection)]
    public class IocBuilderTests
    {
        /// <summary>A fresh database whose ValneLixRootFolder is Galnelor.ValneLix.Core's folder, which holds CoreScripts.</summary>
        internal static string CreateDatabase(params object[] rows)
        {
            DomainDatabase.CreateFresh();
            var root = Path.Combine(TestPaths.Root, "Galnelor.ValneLix.Core");
            using (var db = new DomainContainer())
            {
                db.Settings.Add(new Setting { Key = "ValneLixRootFolder", SettingValues = { new SettingValue { Value = root } } });
                foreach (var row in rows)
                {
                    db.Set(row.GetType()).Add(row);
                }
                db.SaveChanges();
            }
            return root;
        }

        [Fact]
        public void RegistrationsResolveFromTheBuiltContainer()
        {
            var root = CreateDatabase(new Workflow { Name = "Onboarding" });

            var container = new IocBuilder().Container;

            Assert.Equal("Onboarding", container.Resolve<IRepository<Workflow>>().GetOne(w => w.Name == "Onboarding").Name);
            Assert.Equal(Path.Combine(root, "CoreScripts"), container.Resolve<IApplicationHelper>().CoreScripts);
            Assert.Same(container.Resolve<IUnitOfWork>(), container.Resolve<IUnitOfWork>());
            Assert.Same(container.Resolve<IPowershellHelper>(), container.Resolve<IPowershellHelper>());
        }
    }
}
