using System.Diagnostics;
using System.Linq;
using Galnelor.ValneLix.Activities;
using Galnelor.ValneLix.Domain;
using GalnelorValneLix.Tests.Domain;
using Xunit;

namespace GalnelorValneLix.Tests.Activities
{
    [Collection(DomainDatabase.Collection)]
    public class LoggingTests
    {
        /// <summary>Logging is internal to Galnelor.ValneLix.Activities: called the way its assembly would call it.</summary>
        private static void Log(EventLogEntryType severity, string message, int activityId, int activityLogTicker)
        {
            typeof(AlvotoActivityAttributes).Assembly.GetType("Galnelor.ValneLix.Logging").GetMethod("Log")
                .Invoke(null, new object[] { severity, message, typeof(LoggingTests), activityId, activityLogTicker });
        }

        [Fact]
        public void WritesAnActivityLogRowWithOrWithoutItsActivity()
        {
            DomainDatabase.CreateFresh();
            int id;
            using (var context = new DomainContainer())
            {
                var activity = context.RequestActivities.Add(new RequestActivity { Prio = 1 });
                context.SaveChanges();
                id = activity.Id;
            }

            Log(EventLogEntryType.Warning, "step ran", id, 3);
            Log(EventLogEntryType.Error, "engine started", 999, -1);

            using (var context = new DomainContainer())
            {
                var logs = context.ActivityLogs.Include("RequestActivity").OrderBy(l => l.Id).ToList();
                Assert.Equal(2, logs.Count);
                Assert.Equal(new object[] { "step ran", (int)EventLogEntryType.Warning, 3, id },
                    new object[] { logs[0].Message, logs[0].Severity, logs[0].RunTicker, logs[0].RequestActivity.Id });
                Assert.Equal(new object[] { "engine started", (int)EventLogEntryType.Error, null, null },
                    new object[] { logs[1].Message, logs[1].Severity, logs[1].RunTicker, logs[1].RequestActivity });
            }
        }
    }
}
