using System;
using System.Linq;
using Galnelor.ValneLix.Domain;
using Galnelor.ValneLix.Domain.Data;
using Galnelor.ValneLix.Domain.Helpers;
using Xunit;

namespace GalnelorValneLix.Tests.Domain
{
    [Collection(DomainDatabase.Collection)]
    public class RepositoryTests
    {
        private static void InContext(Action<Repository<Workflow>, UnitOfWork> action)
        {
            using (var context = new DomainContainer())
            {
                action(new Repository<Workflow>(context, new PredicateBuilder()), new UnitOfWork(context));
            }
        }

        [Fact]
        public void InsertsFindsByIdOrGuidUpdatesAndDeletesAWorkflow()
        {
            DomainDatabase.CreateFresh();
            var guid = Guid.NewGuid();
            int id = 0;
            InContext((repository, unitOfWork) =>
            {
                var workflow = new Workflow { Name = "New user", Type = WorkflowType.Order, AlvotoId = guid };
                repository.Insert(workflow);
                Assert.Equal(1, unitOfWork.SaveChanges());
                id = workflow.Id;
            });
            Workflow found = null;
            InContext((repository, unitOfWork) =>
            {
                Assert.Equal(id, repository.GetOne(w => w.AlvotoId == guid).Id);
                found = repository.GetOne(new { Id = id });
                Assert.Equal("New user", found.Name);
            });
            InContext((repository, unitOfWork) =>
            {
                found.Name = "New employee";
                repository.Update(found);
                unitOfWork.SaveChanges();
            });
            InContext((repository, unitOfWork) =>
            {
                Assert.Equal("New employee", repository.Get(w => w.Type == WorkflowType.Order).Single().Name);
                repository.Delete(id);
                unitOfWork.SaveChangesAsync().Wait();
                Assert.Empty(repository.GetAll());
            });
        }
    }
}
