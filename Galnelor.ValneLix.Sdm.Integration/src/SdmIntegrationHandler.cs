using System;
using System.Collections.Generic;
using System.Xml;
using Galnelor.ValneLix.Sdm.Integration.Models;
using Welronix.Remote;
using Welronix.Remote.Deploy;
using Welronix.Remote.Device;
using Welronix.Remote.User;

namespace Galnelor.ValneLix.Sdm.Integration
{
    /// <summary>
    /// The SDM requests behind the Get- cmdlets. Each sends one request through the connector's
    /// logged-in connection, waits for the reply and reads the objects from it with their own XML
    /// constructors. A reply other than Ok throws with the server's RemoteResult.
    /// </summary>
    public static class SdmIntegrationHandler
    {
        public static Device GetDevice(ISdmConnector connector, string deviceId)
        {
            RemoteResult result;
            Device device = DeviceHelper.GetDevice(LoggedIn(connector), deviceId, IdType.deviceid, out result);
            Check("getdeviceinfo " + deviceId, result);
            return device;
        }

        /// <summary>
        /// Every device below the root, at any depth of the group tree, as one flat list.
        /// </summary>
        public static IList<Device> GetDeviceList(ISdmConnector connector)
        {
            Connection c = LoggedIn(connector);
            XmlDocument doc = Reply(c, "getdevicelist", c.MessageHandler.SendGetDeviceList(c.SyncHandler, "root", true, EntityType.Device));
            List<Device> devices = new List<Device>();
            foreach (XmlNode n in doc.SelectNodes("/payload//" + Device.XMLNODENAME))
            {
                devices.Add(new Device(n));
            }
            return devices;
        }

        public static Deployment GetDeployment(ISdmConnector connector, string deploymentId)
        {
            Connection c = LoggedIn(connector);
            XmlDocument doc = Reply(c, "getdeployment " + deploymentId, c.MessageHandler.SendGetDeployment(c.SyncHandler, deploymentId));
            return new Deployment(doc.SelectSingleNode("/payload/" + Deployment.XMLNODENAME));
        }

        public static IList<Deployment> GetDeploymentList(ISdmConnector connector)
        {
            Connection c = LoggedIn(connector);
            XmlDocument doc = Reply(c, "getdeploymentlist", c.MessageHandler.SendGetDeploymentList(c.SyncHandler));
            List<Deployment> deployments = new List<Deployment>();
            foreach (XmlNode n in doc.SelectNodes("/payload/" + Deployment.XMLNODENAME))
            {
                deployments.Add(new Deployment(n));
            }
            return deployments;
        }

        /// <summary>
        /// The device groups from the root down; null when the server has none.
        /// </summary>
        public static OuTreeNode GetGroupTree(ISdmConnector connector)
        {
            Connection c = LoggedIn(connector);
            XmlDocument doc = Reply(c, "getdevicelist", c.MessageHandler.SendGetDeviceList(c.SyncHandler, "root", true, EntityType.Group));
            XmlNode root = doc.SelectSingleNode("/payload/" + DeviceGroup.XMLNODENAME);
            return root == null ? null : new OuTreeNode(root);
        }

        public static User GetUserByName(ISdmConnector connector, string name)
        {
            Connection c = LoggedIn(connector);
            XmlDocument doc = Reply(c, "getuser " + name, c.MessageHandler.SendGetUserByName(c.SyncHandler, name));
            return new User(doc.SelectSingleNode("/payload/" + User.XMLNODENAME));
        }

        private static Connection LoggedIn(ISdmConnector connector)
        {
            Connection c = connector == null ? null : connector.Connection;
            if (c == null || !c.IsLoggedIn())
            {
                throw new InvalidOperationException("The SDM connector is not logged in: open it with Open-SDMConnection first.");
            }
            return c;
        }

        /// <summary>
        /// Waits for the reply to the request sent; no reply in time (or a failed send) is a Timeout.
        /// </summary>
        private static XmlDocument Reply(Connection c, string request, string messageId)
        {
            XmlDocument doc = null;
            IMessage m = c.SyncHandler.WaitForResponse(messageId);
            Check(request, m == null ? RemoteResult.Timeout : WelronixMessage.GetResult(m, out doc));
            return doc;
        }

        private static void Check(string request, RemoteResult result)
        {
            if (result != RemoteResult.Ok)
            {
                throw new InvalidOperationException(string.Format("SDM request {0} failed: {1}", request, result));
            }
        }
    }
}
