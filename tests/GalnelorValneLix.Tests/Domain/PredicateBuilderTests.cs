using System;
using System.Linq;
using Galnelor.ValneLix.Domain;
using Galnelor.ValneLix.Domain.Helpers;
using Xunit;

namespace GalnelorValneLix.Tests.Domain
{
    public class PredicateBuilderTests
    {
        [Fact]
        public void JoinsTheNonNullPropertiesOfTheReferenceObjectWithAnd()
        {
            var workflows = new[]
            {
                new Workflow { Id = 1, Name = "a", TimeSavings = 5 },
                new Workflow { Id = 2, Name = "a", TimeSavings = 7 },
                new Workflow { Id = 3, Name = "b", TimeSavings = 7 }
            };
            var filter = new PredicateBuilder().Build<Workflow, Workflow>(new Workflow { Name = "a", TimeSavings = 7 }).Compile();
            // Id 0 and the other unset value types count as criteria too.
            Assert.DoesNotContain(workflows, w => filter(w));

            filter = new PredicateBuilder().Build<Workflow, object>(new { Name = "a", TimeSavings = 7, Other = "x" }).Compile();
            Assert.Equal(2, workflows.Single(filter).Id);

            Assert.Throws<ArgumentException>(() => new PredicateBuilder().Build<Workflow, object>(new { Name = (string)null }));
        }
    }
}
