using System.Collections.Generic;
using System.Xml;
using Welronix.Collection;
using Welronix.Remote;
using Welronix.Remote.Deploy;
using Welronix.Remote.Device;
using Welronix.Remote.File;
using Welronix.Remote.User;
using Welronix.Xml;
using Xunit;

namespace GalnelorValneLix.Tests.Remote.Model
{
    /// <summary>Devices, groups, users and deployments read from the XML a server sends and written back.</summary>
    public class NodeXmlTests
    {
        const string Base = "domain=\"acme\" culture=\"\" archived=\"False\" archivedtime=\"0\" created=\"133000000000000000\" nattrib=\"None\"";

        const string DeviceXml =
            "<device id=\"D1\" name=\"Phone 1\" " + Base + " user=\"U1\" profile=\"P1\" useragent=\"\" connectivity=\"ok\" mode=\"online\"" +
            " sync=\"Ok\" supports=\"iOSClient\" restrictions=\"0\" ownership=\"Corporate\">" +
            "<metadata id=\"7\" did=\"0\" pid=\"G1\" name=\"device\"><metadatarow id=\"1\" mid=\"7\" key=\"site\" idx=\"False\" st=\"0\"><![CDATA[Lund]]></metadatarow></metadata>" +
            "<notes><note id=\"N1\" nodeid=\"D1\" etype=\"Device\" created=\"133000000000000001\">screen cracked</note></notes>" +
            "<status>Normal</status><imei>352000000000000</imei><serial>SN1</serial><key>K</key>" +
            "<os version=\"17.1\" platform=\"iOS\" language=\"en\">iOS</os>" +
            "<model id=\"0\" updated=\"0\" checksum=\"0\"><name>Model X</name><man>Maker</man><dn>Phone</dn><pid/><iid/><screen width=\"1170\" height=\"2532\" bpp=\"32\"/></model>" +
            "<battery updated=\"0\"><percentage>80</percentage><acstatus>0</acstatus></battery>" +
            "<gpsinfo lat=\"55.7\" lon=\"13.19\" acc=\"12.5\" retrieved=\"133000000000000002\"/>" +
            "<cellinfo cid=\"1808\" mnc=\"20\" mcc=\"440\" lac=\"31592\" name=\"tower\" lat=\"35.2\" lon=\"136.6\" acc=\"810\" retrieved=\"133000000000000003\"/>" +
            "</device>";

        static XmlNode Parse(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        internal static XmlNode Write(IXmlReadWrite o)
        {
            var doc = new XmlDocument();
            doc.AppendChild(o.XmlWrite(doc, XmlWriteType.Full));
            return doc.DocumentElement;
        }

        [Fact]
        public void GroupTreeWithDeviceIsReadAndWrittenBackNested()
        {
            XmlNode tree = Parse("<group id=\"G0\" name=\"root\" " + Base + "><notes/><group id=\"G1\" name=\"Sales\" " + Base + "><notes/>" + DeviceXml + "</group></group>");
            var root = new Node<IDirectoryNode>(new DeviceGroup(tree));
            var sales = new Node<IDirectoryNode>(new DeviceGroup(tree.SelectSingleNode("group")));
            var device = new Device(tree.SelectSingleNode("group/device"));
            root.Attach(sales);
            sales.Attach(new Node<IDirectoryNode>(device));

            Assert.Equal("Phone 1", device.NodeName);
            Assert.Equal(133000000000000000, device.Created);
            Assert.Equal(DeviceConnectivity.Ok, device.Connectivity);
            Assert.Equal(DeviceSupport.iOSClient, device.Supports);
            Assert.Equal("352000000000000", device.Imei);
            Assert.Equal("iOS", device.Platform);
            Assert.Equal(1170, device.ScreenWidth);
            Assert.Equal("Lund", device.Metadata["site"]);
            Assert.Single(device.Notes);
            Assert.True(device.GPSInfo.HasCoordinates);
            Assert.Equal(1808, device.CellInfo.CellId);

            var doc = new XmlDocument();
            XmlNode written = null;
            Assert.True(XmlDirectoryHelper.XmlWriteNodes(root, doc, ref written, XmlWriteType.Backup, 5, true, null));
            Assert.Equal("G0", written.Attributes["id"].Value);
            Assert.Equal("Sales", new DeviceGroup(written.SelectSingleNode("group")).NodeName);

            var again = new Device(written.SelectSingleNode("group/device"));
            Assert.Equal(device.Imei, again.Imei);
            Assert.Equal(device.Created, again.Created);
            Assert.Equal(DeviceConnectivity.Ok, again.Connectivity);
            Assert.Equal(device.Notes[0].Created, again.Notes[0].Created);
            Assert.Equal("Lund", again.Metadata["site"]);
            Assert.Equal(device.GPSInfo.XmlWrite(doc, XmlWriteType.Full).OuterXml, again.GPSInfo.XmlWrite(doc, XmlWriteType.Full).OuterXml);
            Assert.Equal(device.CellInfo, again.CellInfo);
        }

        [Fact]
        public void AttributeMasksAreAddedAndRemovedWhole()
        {
            var device = new Device("D1") { NodeAttributes = NodeAttribute.ReadOnly };
            device.AddNodeAttribute(NodeAttribute.ReadOnly | NodeAttribute.Hidden);
            Assert.Equal(NodeAttribute.ReadOnly | NodeAttribute.Hidden, device.NodeAttributes);
            device.NodeAttributes = NodeAttribute.ReadOnly;
            device.RemoveNodeAttribute(NodeAttribute.ReadOnly | NodeAttribute.Hidden);
            Assert.Equal(NodeAttribute.None, device.NodeAttributes);
            Assert.Equal(FileAttribute.None, FileBase.RemoveFileAttribute(FileAttribute.Sync, FileAttribute.Sync | FileAttribute.Share));
        }

        [Fact]
        public void ApplicationMasterIsReadBackFromXml()
        {
            var master = new ApplicationMaster(5, "store", "P1", "Acme", "mail.exe", 42);
            var read = new ApplicationMaster(master.XmlWrite(new XmlDocument(), XmlWriteType.Full));
            Assert.Equal(5, read.Id);
            Assert.Equal(master, read);
            Assert.Contains(new ApplicationMaster(5, "STORE", "p1", "ACME", "Mail.exe", 0), new HashSet<ApplicationMaster> { read });
        }

        [Fact]
        public void UserUserGroupAndDeploymentRoundTrip()
        {
            var user = new User(Parse("<user id=\"U1\" name=\"jdoe\" " + Base + " displayname=\"John Doe\" firstname=\"John\" lastname=\"Doe\"" +
                " lastlogin=\"42\" desc=\"\" email=\"jdoe@acme.example\" phonenumber=\"\" mobile=\"\" certid=\"\" mailboxid=\"\" status=\"Virtual, Mailbox\">" +
                "<notes/><device>D1</device><role>R1</role><privileges><privilege>P1</privilege></privileges><rprivileges/></user>"));
            var group = new UserGroup(Parse("<group id=\"UG1\" name=\"Staff\" " + Base + " readonly=\"True\" description=\"All staff\"><notes/></group>"));
            var deployment = new Deployment(Parse("<deployment id=\"X1\" name=\"Dep 1\" " + Base + " category=\"default\" description=\"\"" +
                " initialized=\"True\" tlog=\"True\" starttime=\"0\" autoarchive=\"False\" priority=\"Normal\" status=\"Activated\" flags=\"0\" profiles=\"P1;P2\">" +
                "<notes/><finalmessage restart=\"false\">bye</finalmessage><sources><deploysource type=\"Package\" id=\"PK1\" order=\"0\" name=\"App\" created=\"0\" profile=\"P1\">" +
                "<deploystatus time=\"133000000000000000\">Activated</deploystatus></deploysource></sources>" +
                "<targets><deploytarget type=\"Device\" id=\"D1\" deploymentid=\"X1\" name=\"Phone 1\" redeploy=\"False\" flags=\"Unknown\" created=\"0\">" +
                "<deploystatus time=\"133000000000000000\">Processing</deploystatus><statustext/><sourcestatus/></deploytarget></targets></deployment>"));

            foreach (var read in new[] { user, new User(Write(user)) })
            {
                Assert.Equal(UserStatus.Virtual | UserStatus.Mailbox, read.Status);
                Assert.Equal(42, read.LastLogin);
                Assert.Equal(new[] { "D1" }, read.Devices);
                Assert.Equal(new[] { "P1" }, read.Privileges);
                Assert.Equal("jdoe@acme.example", read.Email);
            }
            foreach (var read in new[] { group, new UserGroup(Write(group)) })
                Assert.Equal("All staff", read.Description);
            foreach (var read in new[] { deployment, new Deployment(Write(deployment)) })
            {
                Assert.Equal(DeployStatus.Activated, read.Status);
                Assert.Equal(new[] { "P1", "P2" }, read.Profiles);
                Assert.Equal("PK1", read.SourceList[0].Id);
                Assert.Equal("D1", read.TargetList[0].Id);
                Assert.Equal(DeployStatus.Processing, read.TargetList[0].Status);
                Assert.Equal("bye", read.FinalMessage);
            }
            Assert.Null(new Deployment(Parse("<deployment id=\"X2\" name=\"n\" " + Base + "><sources/><targets/></deployment>")).Profiles);
        }

        [Fact]
        public void PolicyFillsItsPlaceholdersFromTheDeviceMetadata()
        {
            var device = new Device("D1");
            device.Metadata["site"] = "Lund";
            var policy = Policy.New("acme");
            policy.Data = "<wifi><ssid>$site</ssid><band>5GHz</band></wifi>";
            XmlNode sent = policy.XmlWriteToTarget(new XmlDocument(), device, null);
            Assert.Equal("<wifi><ssid>Lund</ssid><band>5GHz</band></wifi>", sent.InnerXml);
        }
    }
}
