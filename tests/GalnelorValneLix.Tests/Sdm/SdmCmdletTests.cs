using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Galnelor.ValneLix.Sdm.Integration;
using Galnelor.ValneLix.Sdm.Integration.CmdLets;
using Galnelor.ValneLix.Sdm.Integration.Models;
using SdmServer;
using Welronix.Remote.Deploy;
using Welronix.Remote.Device;
using Welronix.Remote.User;
using Xunit;

namespace GalnelorValneLix.Tests.Sdm
{
    /// <summary>The SDM stand-in on a free loopback port with the example data, and a connector logged in to it.</summary>
    public sealed class SdmServerFixture : IDisposable
    {
        public readonly SdmListener Server = new SdmListener(new SdmData(Path.Combine(TestPaths.Root, "stubs", "SdmServer", "example.xml")), 0);
        public readonly SdmConnector Connector;

        public SdmServerFixture()
        {
            Connector = SdmCmdletTests.Open("secret", Server.Port);
        }

        public void Dispose()
        {
            Connector.Disconnect();
            Server.Dispose();
        }
    }

    /// <summary>The SDM cmdlets, invoked as a host invokes them, against the SDM stand-in.</summary>
    public class SdmCmdletTests : IClassFixture<SdmServerFixture>
    {
        private readonly SdmConnector c;
        private readonly int port;

        public SdmCmdletTests(SdmServerFixture f)
        {
            c = f.Connector;
            port = f.Server.Port;
        }

        internal static SdmConnector Open(string password, int port)
        {
            SdmConnector connector = One<SdmConnector>(new GetConnectionCmdlet { Domain = "acme" });
            return One<SdmConnector>(new OpenConnectionCmdlet { SdmConnector = connector, Server = "127.0.0.1", Port = port, UserName = "jdoe", Password = password });
        }

        private static T One<T>(Cmdlet cmdlet)
        {
            return cmdlet.Invoke<T>().Single();
        }

        private static void Fails(string result, Action a)
        {
            Assert.Contains(result, Assert.Throws<InvalidOperationException>(a).Message);
        }

        [Fact]
        public void OpenSdmConnectionLogsInOrFailsWithTheLoginResult()
        {
            Assert.True(c.Connection.IsLoggedIn());
            Fails("InvalidUserOrKey", () => Open("wrong", port));
            Fails("FailedConnectingToHost", () => Open("secret", TestPaths.FreePort()));
            Fails("not logged in", () => One<Device>(new GetDeviceCmdlet { SdmConnector = new SdmConnector("acme"), DeviceId = "D1" }));
        }

        [Fact]
        public void GetDeviceReadsTheDeviceOrFailsWithDeviceNotFound()
        {
            Device d = One<Device>(new GetDeviceCmdlet { SdmConnector = c, DeviceId = "D1" });
            Assert.Equal("Phone 1", d.NodeName);
            Assert.Equal("352000000000001", d.Imei);
            Assert.Equal("iOS", d.Platform);
            Fails("DeviceNotFound", () => One<Device>(new GetDeviceCmdlet { SdmConnector = c, DeviceId = "D9" }));
        }

        [Fact]
        public void GetDeviceListFindsDevicesInNestedGroups()
        {
            var list = One<System.Collections.Generic.IList<Device>>(new GetDeviceListCmdlet { SdmConnector = c });
            Assert.Equal(new[] { "D3", "D1", "D2" }, list.Select(d => d.NodeId));
        }

        [Fact]
        public void GetGroupTreeNestsTheGroups()
        {
            OuTreeNode root = One<OuTreeNode>(new GetGroupTreeCmdlet { SdmConnector = c });
            Assert.Equal("root", root.Name);
            Assert.Equal(new[] { "Sales", "IT" }, root.Children.Select(g => g.Name));
            Assert.Equal("G2", root.Children[0].Children.Single().Id);
        }

        [Fact]
        public void GetDeploymentReadsSourcesAndTargetsOrFailsWithDeploymentNotFound()
        {
            Deployment x = One<Deployment>(new GetDeploymentCmdlet { SdmConnector = c, DeploymentId = "X1" });
            Assert.Equal(DeployStatus.Activated, x.Status);
            Assert.Equal(new[] { "D1", "D2" }, x.TargetList.Select(t => t.Id));
            Fails("DeploymentNotFound", () => One<Deployment>(new GetDeploymentCmdlet { SdmConnector = c, DeploymentId = "X9" }));
        }

        [Fact]
        public void GetDeploymentListReadsEveryDeployment()
        {
            var list = One<System.Collections.Generic.IList<Deployment>>(new GetDeploymentListCmdlet { SdmConnector = c });
            Assert.Equal(new[] { "Mail profile", "Sales app" }, list.Select(x => x.NodeName));
        }

        [Fact]
        public void GetUserByNameReadsTheUserOrFailsWithUserNotFound()
        {
            User u = One<User>(new GetUserByNameCmdlet { SdmConnector = c, Name = "anna" });
            Assert.Equal("anna@acme.example", u.Email);
            Assert.Equal(new[] { "D3" }, u.Devices);
            Fails("UserNotFound", () => One<User>(new GetUserByNameCmdlet { SdmConnector = c, Name = "nobody" }));
        }
    }
}
