/*
 * Builds an Autofac container once, in the constructor, mapping the data context, generic
 * repository, unit of work and helper interfaces to their implementations; callers resolve
 * services from Container afterwards.
 */
using Autofac;
using Galnelor.ValneLix.Core.Helpers;
using Galnelor.ValneLix.Core.Powershell;
using Galnelor.ValneLix.Domain;
using Galnelor.ValneLix.Domain.Data;
using Galnelor.ValneLix.Domain.Helpers;

namespace Galnelor.ValneLix.Core.Ioc
{
    public class IocBuilder
    {
        public IContainer Container { get; }

        /// <summary>
        /// Builds the container from these registrations; Container holds it.
        /// </summary>
        public IocBuilder()
        {
            ContainerBuilder builder = new ContainerBuilder();

            //db context
            builder.Register(c => new DomainContainer()).As<System.Data.Entity.DbContext>().SingleInstance();

            //repository
            builder.RegisterGeneric(typeof(Repository<>))
                .As(typeof(IRepository<>));

            // UnitOfWork, ApplicationHelper and PowershellHelper are single instances, so every
            // resolution shares one object and its state; repositories have no lifetime set and
            // get Autofac's default of a new instance per resolution.
            builder.RegisterType<UnitOfWork>().As<IUnitOfWork>()
                .SingleInstance();

            builder.RegisterType<ApplicationHelper>().As<IApplicationHelper>()
               .SingleInstance();

            builder.RegisterType<PredicateBuilder>().As<IPredicateBuilder>()
               .InstancePerLifetimeScope();

            builder.RegisterType<PowershellHelper>().As<Core.Interfaces.IPowershellHelper>()
               .SingleInstance();

            Container = builder.Build();
        }
    }
}
