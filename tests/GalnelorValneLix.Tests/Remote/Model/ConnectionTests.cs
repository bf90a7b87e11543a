using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using GalnelorValneLix.Tests.Remote.Protocol;
using Welronix.Checksum;
using Welronix.Log;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.User;
using Welronix.Remote.VirtualFolders;
using Welronix.Xml;
using Xunit;
using RemoteFileInfo = Welronix.Remote.File.FileInfo;

namespace GalnelorValneLix.Tests.Remote.Model
{
    /// <summary>The device, user and file helpers and the FileSynchronizer over a Connection to the loopback server.</summary>
    public class ConnectionTests
    {
        [Fact]
        public void DeviceAndUserHelpersSendTheirRequestsAndReadTheReplies()
        {
            using (var server = new LoopbackSdmServer())
            {
                var store = new Dictionary<string, string>();
                Func<IMessage, string, IMessage> add = (m, xpath) =>
                {
                    XmlNode n = m.GetDataNode(xpath);
                    lock (store) store[n.Attributes["id"].Value] = n.OuterXml;
                    return m.CreateReplyMessage(n.OuterXml, RemoteResult.Ok);
                };
                Func<IMessage, string, RemoteResult, IMessage> get = (m, id, missing) =>
                {
                    string xml;
                    lock (store) return store.TryGetValue(id, out xml) ? m.CreateReplyMessage(xml, RemoteResult.Ok) : m.CreateReplyMessage(missing);
                };
                server.Handlers["createdevicegroup"] = m => add(m, "/payload/path/group");
                server.Handlers["createdevice"] = m => add(m, "/payload/path/device");
                server.Handlers["createuser"] = m => add(m, "/payload/path/user");
                server.Handlers["getdeviceinfo"] = m => get(m, m.GetDataNode("/payload/device/id").InnerText, RemoteResult.DeviceNotFound);
                server.Handlers["getuser"] = m => get(m, m.GetDataNode("/payload/user").Attributes["id"].Value, RemoteResult.UserNotFound);
                server.Handlers["deletedevice"] = m =>
                {
                    lock (store) return m.CreateReplyMessage(store.Remove(m.GetDataNode("/payload/device").Attributes["id"].Value) ? RemoteResult.Ok : RemoteResult.DeviceNotFound);
                };
                RemoteResult r;
                Connection c = ProtocolTests.Open(server, "secret", out r);
                try
                {
                    Assert.Equal(RemoteResult.Ok, r);
                    DeviceGroup group = DeviceHelper.AddGroup(c, "root", "Sales", out r);
                    Assert.Equal(RemoteResult.Ok, r);
                    Assert.Equal("Sales", group.NodeName);

                    var phone = new Device("D1") { NodeName = "Phone 1", Imei = "352000000000000" };
                    Device added = DeviceHelper.AddDevice(c, "root/Sales", phone, new[] { "jdoe@acme.example" }, null, true, out r);
                    Assert.Equal(new[] { "jdoe@acme.example" }, added.Metadata.GetListValue("X_Welronix_ActivationMail"));
                    Assert.Equal("352000000000000", DeviceHelper.GetDevice(c, "D1", IdType.deviceid, out r).Imei);
                    Assert.True(DeviceHelper.DeleteDevice(c, "D1", out r));
                    Assert.Null(DeviceHelper.GetDevice(c, "D1", IdType.deviceid, out r));
                    Assert.Equal(RemoteResult.DeviceNotFound, r);
                    Assert.False(DeviceHelper.DeleteDevice(c, "D1", out r));

                    User created = UserHelper.CreateUser(c, "root", new User("U2", "anna", UserStatus.None, null, null) { Email = "anna@acme.example" }, out r);
                    Assert.Equal("acme", created.Domain);
                    Assert.Equal("anna@acme.example", UserHelper.GetUser(c, "U2").Email);
                    Assert.Null(UserHelper.GetUser(c, "U9"));
                }
                finally
                {
                    c.Close("done");
                }
            }
        }

        [Fact]
        public void FileSynchronizerFetchesServerFilesAndUploadsLocalOnes()
        {
            string location = Path.Combine(Path.GetTempPath(), "w-sync-" + Guid.NewGuid().ToString("N"));
            string docs = Path.Combine(location, "Docs"), local = Path.Combine(docs, "local.txt");
            Directory.CreateDirectory(docs);
            File.WriteAllText(local, "mine");
            File.WriteAllText(Path.Combine(docs, "same.txt"), "both");
            // The large file takes long enough to write that the watcher reports it while the synchronizer writes it.
            var files = new Dictionary<string, byte[]>
            {
                { "root/Docs/server.txt", Encoding.UTF8.GetBytes("theirs") },
                { "root/Docs/large.bin", new byte[16 << 20] },
                { "root/Docs/same.txt", Encoding.UTF8.GetBytes("both") },
            };
            var calls = new List<string>();
            Func<string, byte[], string> fileXml = (serverpath, data) =>
            {
                RemoteFileInfo fi = RemoteFileInfo.New();
                fi.Path = serverpath.Substring(0, serverpath.LastIndexOf('/'));
                fi.NodeName = serverpath.Substring(serverpath.LastIndexOf('/') + 1);
                fi.Size = (uint)data.Length;
                fi.Checksum = Crc32.GetBytesCRC32(data);
                var doc = new XmlDocument();
                XmlNode n = fi.XmlWrite(doc, XmlWriteType.Default);
                n.AppendChild(doc.CreateTextNode(Convert.ToBase64String(data)));
                return n.OuterXml;
            };

            using (var server = new LoopbackSdmServer())
            {
                server.Handlers["getfilelist"] = m =>
                {
                    string path = m.GetDataNode("/payload/path").Attributes["node"].Value, list = "";
                    lock (files) foreach (var f in files) if (f.Key.StartsWith(path + "/")) list += fileXml(f.Key, f.Value);
                    return m.CreateReplyMessage("<path node=\"" + path + "\">" + list + "</path>", RemoteResult.Ok);
                };
                server.Handlers["getfile"] = m =>
                {
                    string path = m.GetDataNode("/payload/path").Attributes["node"].Value;
                    lock (files) { calls.Add("get " + path); return m.CreateReplyMessage(fileXml(path, files[path]), RemoteResult.Ok); }
                };
                server.Handlers["addfile"] = m =>
                {
                    XmlNode file = m.GetDataNode("/payload/path/file");
                    string path = m.GetDataNode("/payload/path").Attributes["node"].Value + "/" + file.Attributes["name"].Value;
                    byte[] data = Convert.FromBase64String(file.InnerText);
                    string overwrite = file.Attributes["overwrite"].Value;
                    lock (files)
                    {
                        calls.Add("add " + path + " " + overwrite);
                        if (files.ContainsKey(path) && overwrite != "True") return m.CreateReplyMessage("", RemoteResult.Exists);
                        files[path] = data;
                    }
                    return m.CreateReplyMessage(fileXml(path, data), RemoteResult.Ok);
                };
                RemoteResult r;
                Connection c = ProtocolTests.Open(server, "secret", out r);
                var sync = new FileSynchronizer(c, new Logger("sync", false, false), location, new[] { "root/Docs" }, false);
                try
                {
                    DateTime started = DateTime.Now;
                    sync.Start();
                    Assert.True(ProtocolTests.WaitFor(() => { lock (files) return files.ContainsKey("root/Docs/local.txt"); }));
                    Assert.Equal("mine", Encoding.UTF8.GetString(files["root/Docs/local.txt"]));

                    // The upload follows both downloads. The edit waits for the first full check (3 s after the last watcher
                    // event, looked at each second) and for 5 s after indexing, before which changes count as the synchronizer's own.
                    Thread.Sleep(new DateTime(Math.Max(started.AddSeconds(5.5).Ticks, DateTime.Now.AddSeconds(4.5).Ticks)) - DateTime.Now);
                    File.WriteAllText(local, "edited");
                    Assert.True(ProtocolTests.WaitFor(() => { lock (files) return Encoding.UTF8.GetString(files["root/Docs/local.txt"]) == "edited"; }));
                    // The local-only file goes up as new, its edit as an overwrite of the server copy.
                    lock (files) Assert.Equal(new[] { "add root/Docs/local.txt False", "add root/Docs/local.txt True" }, calls.FindAll(x => x.StartsWith("add ")));
                    lock (files) calls.Sort(StringComparer.Ordinal);
                    Assert.Equal(new[] { "add root/Docs/local.txt False", "add root/Docs/local.txt True", "get root/Docs/large.bin", "get root/Docs/server.txt" }, calls);
                    Assert.Equal("theirs", File.ReadAllText(Path.Combine(docs, "server.txt")));
                    Assert.Equal(Crc32.GetBytesCRC32(files["root/Docs/large.bin"]), Crc32.GetBytesCRC32(File.ReadAllBytes(Path.Combine(docs, "large.bin"))));
                }
                finally
                {
                    sync.Stop();
                    c.Close("done");
                    Directory.Delete(location, true);
                }
            }
        }
    }
}
