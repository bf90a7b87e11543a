using System;
using System.IO;
using System.Xml;
using Welronix.Archive;
using Welronix.DeviceInfo;
using Welronix.DeviceInfo.Render;
using Welronix.Document;
using Xunit;

namespace GalnelorValneLix.Tests.Welronix
{
    /// <summary>A fresh folder for each test, deleted afterwards.</summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "welronix-" + Guid.NewGuid().ToString("N"));

        protected TempFolderTest() { Directory.CreateDirectory(dir); }
        public virtual void Dispose() { Directory.Delete(dir, true); }
    }

    /// <summary>Archive, document store and device-info tree, each written and read back.</summary>
    public class StorageTests : TempFolderTest
    {

        class Root : ArchiveNode { public Root() : base("root", null, NodeType.Folder) { } }
        class File : FileNode { public File(string name, ArchiveNode parent) : base(name, parent) { } }

        [Fact]
        public void ArchiveFileNodeIsWrittenAndReadBack()
        {
            string source = Path.Combine(dir, "data.bin"), archive = Path.Combine(dir, "a.rvla");
            byte[] content = new byte[20000];
            new Random(1).NextBytes(content);
            System.IO.File.WriteAllBytes(source, content);

            FileArchiveStream output = FileArchiveStream.Create(archive, StreamMode.Write | StreamMode.Create);
            new File(source, new Root()).Write(output);
            output.Free();

            FileArchiveStream input = FileArchiveStream.Create(archive, StreamMode.Read);
            byte[] header = new byte[8];
            input.Read(header, 0, 8);
            Assert.Equal((ushort)NodeType.File, BitConverter.ToUInt16(header, 0));
            byte[] name = new byte[BitConverter.ToUInt16(header, 2)];
            input.Read(name, 0, name.Length);
            var node = new File(System.Text.Encoding.UTF8.GetString(name), new Root());
            node.Read(input);

            Assert.Equal("data.bin", node.Name);
            Assert.Equal(content.Length, node.FileInfo.Size);
            Assert.Equal(input.Size, input.Seek(0, SeekOrigin.Current));
            node.Extract(Path.Combine(dir, "out.bin"));
            Assert.Equal(content, System.IO.File.ReadAllBytes(Path.Combine(dir, "out.bin")));
            input.Free();
        }

        [Fact]
        public void DocumentServiceSavesAndLoadsUnencryptedDocuments()
        {
            foreach (object data in new object[] { "Grüße, Zeile 1", new byte[] { 0, 1, 2, 0xFE, 0xFF, 7 } })
            {
                var type = data is string ? DocumentType.documentTypeText : DocumentType.documentTypeBinary;
                DocumentService.SaveDocument(new DocumentInfo(Path.Combine(dir, "doc"), type) { Data = data, Flags = DocumentFlags.documentFlagForceNoEncryption });
                var document = new DocumentInfo(Path.Combine(dir, "doc"), type);
                DocumentService.LoadDocument(document);
                Assert.Equal(data, document.Data);
            }

            string path = Path.Combine(dir, "doc.xml");
            var xml = new XmlDocument();
            xml.LoadXml("<config><item key='a'>1</item></config>");
            DocumentService.SaveDocument(new DocumentInfo(path, DocumentType.documentTypeXml) { Data = xml, Flags = DocumentFlags.documentFlagForceNoEncryption });

            var loaded = new DocumentInfo(path, DocumentType.documentTypeXml);
            DocumentService.LoadDocument(loaded);
            Assert.Equal(xml.OuterXml, ((XmlDocument)loaded.Data).OuterXml);
            Assert.Equal(DocumentFlags.documentFlagNone, loaded.Flags & DocumentFlags.documentFlagEncrypted);
        }

        [Fact]
        public void DeviceInfoTreeIsRenderedToXml()
        {
            var tree = new DeviceInfoTree();
            Assert.True(tree.Build("device"));
            tree.OnRenderSystem += r => { r.OsVersion = "10.2"; r.ProductModel = "X<1>&"; r.ScreenWidth = 1080; };
            tree.OnRenderWifi += r => { r.Ssid = "corp"; r.Mode = WifiMode.infrastructure; };
            tree.OnRenderSecurity += r => { r.PasscodeStatus = PasscodeStatus.PasscodePresent; r.ModifyPasscodeStatus(PasscodeStatus.PasscodePresentComplaint); };
            tree.OnRenderWelronix += r => { r.Settings = "<settings><a/></settings>"; r.AddEnginePlugin("p1", "1.0", "Inventory", "", "inv.dll", true, WelronixPluginType.built_in); };

            Assert.True(tree.Render());
            var xml = new XmlDocument();
            xml.LoadXml(tree.ToXml());

            Assert.NotNull(xml.SelectSingleNode("/device/@rendered"));
            Assert.Equal("10.2", xml.SelectSingleNode("/device/system/os/version").InnerText);
            Assert.Equal("X<1>&", xml.SelectSingleNode("/device/system/product/model").InnerText);
            Assert.Equal("1080", xml.SelectSingleNode("/device/system/screen/width").InnerText);
            Assert.Equal("corp", xml.SelectSingleNode("/device/state/network/wifi/ssid").InnerText);
            Assert.Equal("1", xml.SelectSingleNode("/device/state/network/wifi/mode").InnerText);
            Assert.Equal("6", xml.SelectSingleNode("/device/state/security/passcodestatus").InnerText);
            Assert.NotNull(xml.SelectSingleNode("/device/welronix/settings/a"));
            Assert.Equal("Inventory", xml.SelectSingleNode("/device/welronix/engine/plugins/plugin/name").InnerText);
        }
    }
}
