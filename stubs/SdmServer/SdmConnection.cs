// Stand-in for the SDM server's side of one client connection: Welronix.Remote's own server-side
// WelronixClient answering version, login, ping, terminate and the SDM requests of the SDM cmdlets.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Welronix.Collection;
using Welronix.Log;
using Welronix.Remote;
using Welronix.Remote.Deploy;
using Welronix.Remote.Device;
using Welronix.Remote.Event;
using Welronix.Remote.Session;
using Welronix.Remote.User;
using Welronix.Xml;

namespace SdmServer
{
    public class SdmConnection : WelronixClient
    {
        [ThreadStatic] internal static SdmData Accepting;

        // A field initializer runs before the base constructor starts the reader and writer threads.
        private readonly SdmData data = Accepting;
        private string domain, user;

        public SdmConnection(Socket socket, Stream stream, Logger log, long id) : base(socket, stream, stream, log, "SdmServer", id)
        {
        }

        public override void OnVersion(string app, string ver, string rver)
        {
            this.SendVersion("SdmServer", "5.0.0.0", "5.0.0.0", null);
        }

        public override void OnLogin(ClientType ct, string domain, string user, string key, WelronixHost[] exHosts, string version, string remoteVersion,
                                     Pair<string, object>[] systemInfo, MethodInfo[] methods, IPAddress realIp, int realPort, string cultureid)
        {
            string d = string.IsNullOrEmpty(domain) ? this.data.Domain.Name : domain;
            User u = string.Equals(d, this.data.Domain.Name, StringComparison.OrdinalIgnoreCase) ? this.data.Login(d, user, key) : null;
            WelronixTalkTransport cmd = this.GetCommand(WelronixTalkCommand.Login);
            if (u != null)
            {
                this.domain = this.data.Domain.Name;
                this.user = u.NodeName;
                this.Session = new Session(this.domain, realIp == null ? "" : realIp.ToString(), realPort, u.NodeId, Guid.NewGuid().ToString("N"),
                                           SessionType.User, ct, u.Roles, false, cultureid);
                cmd.AddObject("s", this.Session);
                cmd.AddObject("u", Write(u, XmlWriteType.ForClient));
                cmd.AddObject("d", this.data.Domain.XmlWrite(new XmlDocument(), XmlWriteType.Default).OuterXml);
                cmd.AddObject("l", "SdmServer stand-in");
            }
            else
            {
                cmd.AddObject("m", "Invalid user or key [" + (int)RemoteResult.InvalidUserOrKey + "]");
            }
            Console.WriteLine("login {0}@{1} ({2}): {3}", user, domain, ct, u != null ? RemoteResult.Ok : RemoteResult.InvalidUserOrKey);
            this.Write(cmd);
        }

        public override void OnMessage(IDeviceSession ds, IMessage m)
        {
            RemoteResult result;
            string payload = null;
            try
            {
                result = this.Session == null ? RemoteResult.InvalidSession : this.Answer(m, out payload);
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: {1}", m.Method, e);
                result = RemoteResult.Exception;
            }
            Console.WriteLine("{0} {1}: {2}", m.Method, m.Data, result);
            if (m.Reply)
            {
                this.SendMessage(null, result == RemoteResult.Ok ? m.CreateReplyMessage(payload, result) : m.CreateReplyMessage(result));
            }
        }

        private RemoteResult Answer(IMessage m, out string payload)
        {
            payload = null;
            switch (m.Method.ToLower())
            {
                case "getdeviceinfo":
                {
                    XmlNode id = m.GetDataNode("/payload/device/id");
                    if ((IdType)Enum.Parse(typeof(IdType), XmlHelper.GetAttribute(id, "idtype", "deviceid")) != IdType.deviceid) return RemoteResult.NotSupported;
                    Device d;
                    if (!this.data.Devices.TryGetValue(id.InnerText, out d)) return RemoteResult.DeviceNotFound;
                    payload = Write(d, XmlWriteType.Backup);
                    return RemoteResult.Ok;
                }
                case "getdevicelist":
                {
                    XmlNode path = m.GetDataNode("/payload/path");
                    string node = XmlHelper.GetAttribute(path, "node", "root");
                    TreeEntry start = node == "root" ? this.data.Root : this.data.FindGroup(this.data.Root, node);
                    if (start == null) return RemoteResult.DeviceGroupNotFound;
                    EntityType et = (EntityType)Enum.Parse(typeof(EntityType), XmlHelper.GetAttribute(path, "entitytype", "All"), true);
                    bool expand = bool.Parse(XmlHelper.GetAttribute(path, "expand", "False"));
                    XmlDocument doc = new XmlDocument();
                    payload = WriteTree(start, doc, (et & EntityType.Device) != 0, expand ? int.MaxValue : 2).OuterXml;
                    return RemoteResult.Ok;
                }
                case "getdeployment":
                {
                    string id = XmlHelper.GetAttribute(m.GetDataNode("/payload/deployment"), "id");
                    Deployment d = this.data.Deployments.FirstOrDefault(x => x.NodeId == id);
                    if (d == null) return RemoteResult.DeploymentNotFound;
                    payload = Write(d, XmlWriteType.Backup);
                    return RemoteResult.Ok;
                }
                case "getdeploymentlist":
                {
                    XmlNode q = m.GetDataNode("/payload/deployment");
                    string profile = XmlHelper.GetAttribute(q, "profile", ""), category = XmlHelper.GetAttribute(q, "category", "");
                    payload = string.Concat(this.data.Deployments
                        .Where(d => (profile == "" || (d.Profiles != null && d.Profiles.Contains(profile))) && (category == "" || d.Category == category))
                        .Select(d => Write(d, XmlWriteType.Backup)));
                    return RemoteResult.Ok;
                }
                case "getuser":
                {
                    XmlNode q = m.GetDataNode("/payload/user");
                    string id = XmlHelper.GetAttribute(q, "id", ""), name = XmlHelper.GetAttribute(q, "name", "");
                    string domain = XmlHelper.GetAttribute(q, "domain", "");
                    User u = id != "" ? this.data.Users.FirstOrDefault(x => x.NodeId == id)
                        : this.data.FindUser(domain != "" ? domain : this.domain, name != "" ? name : null, XmlHelper.GetAttribute(q, "email", ""));
                    if (u == null) return RemoteResult.UserNotFound;
                    payload = Write(u, XmlWriteType.ForClient);
                    return RemoteResult.Ok;
                }
                default:
                    return RemoteResult.UnknownMethod;
            }
        }

        private static string Write(IXmlReadWrite o, XmlWriteType wt)
        {
            return o.XmlWrite(new XmlDocument(), wt).OuterXml;
        }

        /// <summary>Groups always, devices when asked for, down to level generations.</summary>
        private static XmlNode WriteTree(TreeEntry e, XmlDocument doc, bool devices, int level)
        {
            XmlNode x = e.Node.XmlWrite(doc, XmlWriteType.Backup);
            if (level > 1)
            {
                foreach (TreeEntry c in e.Children.Where(c => devices || c.Node is DeviceGroup))
                {
                    x.AppendChild(WriteTree(c, doc, devices, level - 1));
                }
            }
            return x;
        }

        public override void OnPing(string[] deviceList, Pair<string, object>[] stat)
        {
        }

        public override void OnEvent(IEvent e)
        {
        }

        public override void OnTerminate()
        {
            Console.WriteLine("terminate {0}@{1}", this.user, this.domain);
            this.Close("terminate");
        }
    }
}
