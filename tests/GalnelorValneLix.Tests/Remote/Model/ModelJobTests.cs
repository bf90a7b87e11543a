using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using Welronix.Collection;
using Welronix.Remote;
using Welronix.Remote.Acl;
using Welronix.Remote.Data;
using Welronix.Remote.Device;
using Welronix.Remote.Notifications;
using Welronix.Remote.Search;
using Welronix.Remote.Session;
using Welronix.Remote.Statistics;
using Welronix.Remote.Support;
using Welronix.Xml;
using Xunit;
using AppCount = Welronix.Collection.Tuple<string, int, long>;

namespace GalnelorValneLix.Tests.Remote.Model
{
    /// <summary>Statistics, search, ACL checks, support cases and notification filters through their own code.</summary>
    public class ModelJobTests
    {
        [Fact]
        public void StatisticsOfEachCategoryAreReadBackFromXml()
        {
            var apps = new AppStatistics { Domain = "acme", Profiles = new[] { "P1" }, NumApps = 3 };
            apps.SetApplications("p1", new[] { new AppCount("Mail 2.1", 3, 5) });
            var inventory = new InventoryStatistics { Domain = "acme" };
            inventory.Add(DeviceConnectivity.Ok);
            inventory.Add(DeviceConnectivity.None);
            var view = new DataView("acme", DataViewType.Application, "root", ViewPeriod.Day, ViewResolution.Hour);
            view.Data.Add(apps);
            view.Data.Add(inventory);

            var read = new DataView(NodeXmlTests.Write(view));
            var readApps = Assert.IsType<AppStatistics>(read.Data[0]);
            Assert.Equal(new[] { "P1" }, readApps.Profiles);
            Assert.Equal(3, readApps.NumApps);
            Assert.Equal("Mail 2.1", readApps.GetApplications("P1")[0].First);
            var readInventory = Assert.IsType<InventoryStatistics>(read.Data[1]);
            Assert.Equal(2, readInventory.Devices);
            Assert.Equal(1, readInventory.DevicesOk);
            Assert.Equal(1, readInventory.DevicesUnReg);

            var server = new ServerStatistics(NodeXmlTests.Write(new ServerStatistics { System = new SystemStatistics { InstanceId = 4 }, Inventory = { inventory } }));
            Assert.Equal(4, server.System.InstanceId);
            Assert.Equal(2, server.GetDomainInventory("ACME").Devices);

            var security = new DeviceSecurityViewStatistics();
            var devices = new IDirectoryNode[] { new Device("D1"), new Device("D2") };
            security.Populate(devices);
            security.Populate(devices);
            Assert.Equal(2, security.DeviceCount);
        }

        class NameIndex : IWelronixDictionary<string, IDirectoryNode>
        {
            public List<IDirectoryNode> Nodes = new List<IDirectoryNode>();
            public string Domain { get { return "acme"; } }
            public string Name { get { return "name"; } }
            public IEnumerable<KeyValuePair<string, IDirectoryNode>> Search(string query, bool b)
            {
                return Nodes.Where(n => n.NodeName.Contains(query)).Select(n => new KeyValuePair<string, IDirectoryNode>(n.NodeName, n));
            }
        }

        [Fact]
        public void SearchExpressionIsTokenizedAndNodesAreFoundByTypeAndName()
        {
            SearchExpression.ExpressionGroup root = new SearchExpression().Tokenize("$device.name=phone and $device.imei!=\"35 1\"");
            SearchExpression.ExpressionGroup and = root.ChildExpressions.Single();
            Assert.Equal(SearchExpression.Operator.And, and.Operator);
            Assert.Equal(new[] { "name", "imei" }, and.ChildExpressions.Select(e => e.Field));
            Assert.Equal(new[] { "phone", "35 1" }, and.ChildExpressions.Select(e => e.Query));
            Assert.Equal(SearchExpression.Operator.NotEquals, and.ChildExpressions[1].Operator);
            Assert.True(and.ChildExpressions.All(e => e.EntityType == EntityType.Device));
            Assert.Equal(2, new SearchExpression().Tokenize("phone tablet").ChildExpressions.Single().ChildExpressions.Count);
            // A chain of "and" stays one And group.
            Assert.Equal(new[] { "a", "b", "c" }, new SearchExpression().Tokenize("a and b and c").ChildExpressions.Single().ChildExpressions.Select(e => e.Query));

            var index = new NameIndex();
            index.Nodes.AddRange(new IDirectoryNode[] { new Device("D1") { NodeName = "phone 1" }, new Device("D2") { NodeName = "tablet" }, new DeviceGroup("G1") { NodeName = "phones" } });
            var found = new List<IDirectoryNode>();
            var search = new EntitySearch("acme", EntityType.Device);
            long count = search.Find(new Dictionary<string, IWelronixDictionary<string, IDirectoryNode>> { { "name", index } }, found,
                new SearchArguments { SearchQuery = new List<string> { "phone" }, SearchFields = new List<string> { "Name" }, EntityTypes = new List<string> { "device" } });
            Assert.Equal(1, count);
            Assert.Equal("D1", found.Single().NodeId);
        }

        [Fact]
        public void AclHandlerChecksWhiteAndBlacklists()
        {
            var white = new AclWhitelistItem { Name = "office", HostType = HostType.RT };
            white.Hosts.Add(new Pair<string, DateTime>("10.0.0.1-10.0.0.9", DateTime.MaxValue));
            white.Hosts.Add(new Pair<string, DateTime>("10.0.0.200", DateTime.Now.AddMinutes(-1)));
            var black = new AclBlacklistItem { Name = "bad", HostType = HostType.RT };
            black.Hosts.Add(new Pair<string, DateTime>("10.0.0.5", DateTime.MaxValue));
            var acl = new AclHandler();
            acl.AddList(new List<AclItem> { white, (AclItem)black.Clone() }, true);

            Func<string, bool> allowed = ip => acl.IsClientAllowed(HostType.RT, true, ClientType.Manager, null, 0, IPAddress.Parse(ip), null);
            Assert.True(allowed("10.0.0.3"));
            Assert.False(allowed("10.0.0.5"));
            Assert.False(allowed("10.0.0.200"));
            Assert.Single(white.Hosts);
            Assert.False(allowed("192.168.1.1"));
            Assert.True(acl.IsClientAllowed(HostType.RT, false, ClientType.Manager, null, 0, IPAddress.Loopback, null));
            Assert.True(acl.IsClientAllowed(HostType.HTTP, true, ClientType.Manager, "/", 0, IPAddress.Parse("192.168.1.1"), null));
            Assert.Throws<ArgumentException>(() => acl.AddList(new List<AclItem> { new AclBlacklistItem() }, false));
        }

        [Fact]
        public void SupportCaseKeepsItsSessionsAndNotificationFilterItsActions()
        {
            SupportCase caze = SupportCase.New("acme", "Broken screen", "D1", "U1", CaseStatus.open);
            Assert.True(caze.ValidateForStorage());
            caze.AddSupportSession(new SupportSession { SessionStart = 10, Notes = "called" });
            caze.AddSupportSession(new SupportSession { SessionStart = 20, Notes = "replaced" });
            caze.AddSupportSession(new SupportSession { SessionStart = 30, Notes = "" });
            var read = new SupportCase(NodeXmlTests.Write(caze));
            Assert.Equal(CaseStatus.open, read.CaseStatus);
            Assert.Equal(3, read.SupportSessions.Length);
            Assert.Equal("replaced", read.LastNotes);
            Assert.False(SupportCase.New("acme", "x", "D1", "U1", CaseStatus.none).ValidateForStorage());

            var doc = new XmlDocument();
            doc.LoadXml("<notificationfilter><id>F1</id><userid>U1</userid><type>alert</type><severitylevel>Minor, Critical</severitylevel>" +
                "<action><name>email</name><set>true</set></action></notificationfilter>");
            var filter = new NotificationFilter(new NotificationFilter(doc.DocumentElement).XmlWrite(doc, XmlWriteType.Full));
            Assert.Equal(SeverityLevel.Minor | SeverityLevel.Critical, filter.SeverityLevels);
            Assert.Equal("", filter.Domain);
            Assert.True(filter.GetAction(NotificationAction.Email));
            Assert.False(filter.IsActionDefined(NotificationAction.Read));
        }
    }
}
