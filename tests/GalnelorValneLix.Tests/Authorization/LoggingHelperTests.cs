using System;
using System.Linq;
using Galnelor.ValneLix.AuthorizationModule;
using Galnelor.ValneLix.AuthorizationModule.Helpers;
using Galnelor.ValneLix.Core.Logging;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace GalnelorValneLix.Tests.Authorization
{
    [Collection(Sandbox.Collection)]
    public class LoggingHelperTests
    {
        [Fact]
        public void LogsTheChangesOfAGroup()
        {
            using (var sandbox = new Sandbox())
            {
                string[] seen = sandbox.Run(() =>
                {
                    var target = new MemoryTarget { Layout = "${message}" };
                    SimpleConfigurator.ConfigureForTargetLogging(target, LogLevel.Info);
                    foreach (string name in new[] { "Helpdesk", "Contractors", "Auditors" })
                        new Group { Name = name }.CreateOrUpdate(null, false, true);
                    var staff = new Group { Name = "Staff" };
                    staff.Members.AddRange(new[] { new Member("Helpdesk"), new Member("Contractors") });
                    staff.CreateOrUpdate(null, false, true);

                    Group changed = Group.GetGroup("Staff");
                    changed.Members = new[] { new Member("Helpdesk", null, Member.eAccessType.Deny), new Member("Auditors") }.ToList();
                    var helper = new LoggingHelper();
                    var changes = helper.ItemAuthorizationChanges(Group.GetGroup("Staff"), changed.Members);
                    string message = helper.ChangeGroupLogMessage(changed, Tuple.Create(changes.Item1, changes.Item2), "group");
                    changed.CreateOrUpdate(new ApLogger("Authorization"));
                    return new[] { message, string.Join(",", changes.Item3.Select(m => m.AccountName + ":" + m.Access)) }.Concat(target.Logs).ToArray();
                });

                Assert.Equal(new[] { "Changes in the Staff group have been made.Added Auditors and removed Contractors", "Helpdesk:Allow",
                    "Successfully added member Auditors to group Staff", "Successfully removed member Contractors from group Staff" }, seen);
            }
        }
    }
}
