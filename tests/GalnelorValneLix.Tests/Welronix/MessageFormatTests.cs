using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Welronix.RSet;
using Welronix.SyncML;
using Welronix.SyncML.Commands;
using Welronix.Wbxml;
using Xunit;
using SyncMLCodeSpace = Welronix.Wbxml.CodeSpaces.SyncML;

namespace GalnelorValneLix.Tests.Welronix
{
    /// <summary>WBXML, SyncML and RSet: documents written and read back through their own code.</summary>
    public class MessageFormatTests
    {
        const string Ns = "syncml:SYNCML1.2";

        static string Request(string body)
        {
            return "<SyncML xmlns='" + Ns + "'><SyncHdr><VerDTD>1.2</VerDTD><VerProto>DM/1.2</VerProto>" +
                "<SessionID>7</SessionID><MsgID>1</MsgID><Target><LocURI>https://server/dm</LocURI></Target>" +
                "<Source><LocURI>IMEI:490154203237518</LocURI></Source></SyncHdr><SyncBody>" + body + "</SyncBody></SyncML>";
        }

        static SyncMLPackage Parse(string xml)
        {
            return SyncMLPackage.CreateFromStream(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "application/vnd.syncml.dm+xml");
        }

        [Fact]
        public void WbxmlEncodesAndDecodesASyncMLDocument()
        {
            var doc = new WBXMLDocument();
            doc.LoadXml(Request("<Alert><CmdID>2</CmdID><Data>1201</Data></Alert><Final/>"));
            var wbxml = new MemoryStream();
            doc.SaveWBXML(wbxml, new SyncMLCodeSpace());

            byte[] bytes = wbxml.ToArray();
            Assert.Equal(new byte[] { 0x02, 0xA4, 0x01, 0x6A, 0x00, 0x6D }, bytes.Take(6).ToArray());

            var back = new WBXMLDocument();
            back.LoadWBXML(new MemoryStream(bytes), new SyncMLCodeSpace());
            Assert.Equal(Ns, back.DocumentElement.NamespaceURI);
            Assert.Equal(doc.DocumentElement.InnerText, back.DocumentElement.InnerText);
            Assert.Equal("1201", back.GetElementsByTagName("Data")[0].InnerText);

            // An attribute the encoder cannot write is refused instead of flagged without its list.
            var withAttribute = new WBXMLDocument();
            withAttribute.LoadXml(Request("<Alert><CmdID>2</CmdID><Data kind='x'>1201</Data></Alert><Final/>"));
            Assert.Throws<WBXMLException>(() => withAttribute.SaveWBXML(new MemoryStream(), new SyncMLCodeSpace()));

            // An opaque block read from a network-like stream: no seeking, a few bytes at a time.
            var opaque = new WBXMLDocument();
            opaque.LoadWBXML(new TrickleStream(new byte[] { 0x02, 0xA4, 0x01, 0x6A, 0x00, 0x6D, 0x4F, 0xC3, 0x0A }
                .Concat(Encoding.UTF8.GetBytes("0123456789")).Concat(new byte[] { 0x01, 0x01 }).ToArray()), new SyncMLCodeSpace());
            Assert.Equal("0123456789", opaque.GetElementsByTagName("Data")[0].InnerText);
        }

        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new System.NotSupportedException(); } }
            public override long Position { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, System.Math.Min(count, 4)); }
        }

        [Fact]
        public void WbxmlStringTableIsWrittenAndReadAtByteOffsets()
        {
            var doc = new WBXMLDocument();
            doc.LoadXml(Request("<Final/>"));
            doc.StringTable.AddString("Z\u00fcrich");
            doc.StringTable.AddString("DM/1.2");
            var wbxml = new MemoryStream();
            doc.SaveWBXML(wbxml, new SyncMLCodeSpace());

            var back = new WBXMLDocument();
            back.LoadWBXML(new MemoryStream(wbxml.ToArray()), new SyncMLCodeSpace());
            Assert.Equal("DM/1.2", doc.StringTable.GetStringByIndex(8));
            Assert.Equal("DM/1.2", back.StringTable.GetStringByIndex(8));
            Assert.Equal(doc.DocumentElement.InnerText, back.DocumentElement.InnerText);
        }

        [Fact]
        public void SyncMLRequestIsParsedAndAnswered()
        {
            SyncMLPackage request = Parse(Request(
                "<Alert><CmdID>2</CmdID><Data>1201</Data></Alert>" +
                "<Status><MsgRef>1</MsgRef><CmdID>3</CmdID><CmdRef>4</CmdRef><Cmd>Get</Cmd><Data>404</Data></Status><Final/>"));

            Assert.True(request.IsClientInitiatedMgmt());
            Assert.True(request.Final);
            Assert.Equal(StatusCode.NotFound, request.FindStatus(4).Data);

            SyncMLServer.Initialize("WelronixDM");
            SyncMLPackage response = request.PrepareResponsePackage();
            var get = new Get();
            get.AppendItem("./DevInfo/Mod");
            Assert.Equal(4, response.AddCommand(get));
            var output = new MemoryStream();
            response.FinalizeResponsePackage(output);

            var xml = new XmlDocument();
            xml.LoadXml(Encoding.UTF8.GetString(output.ToArray()));
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("s", Ns);
            Assert.Equal("IMEI:490154203237518", xml.SelectSingleNode("//s:SyncHdr/s:Target/s:LocURI", ns).InnerText);
            Assert.Equal("WelronixDM", xml.SelectSingleNode("//s:SyncHdr/s:Source/s:LocName", ns).InnerText);
            Assert.Equal("SyncHdr,Alert", string.Join(",", xml.SelectNodes("//s:SyncBody/s:Status/s:Cmd", ns).Cast<XmlNode>().Select(n => n.InnerText)));
            Assert.Equal("./DevInfo/Mod", xml.SelectSingleNode("//s:Get/s:Item/s:Target/s:LocURI", ns).InnerText);
            Assert.NotNull(xml.SelectSingleNode("//s:SyncBody/s:Final", ns));
        }

        [Fact]
        public void SyncMLCommandsWithAnEmptyNoRespAreParsed()
        {
            SyncMLPackage request = Parse(Request(
                "<Alert><CmdID>2</CmdID><NoResp/><Data>1201</Data></Alert>" +
                "<Replace><CmdID>3</CmdID><NoResp/><Item><Source><LocURI>./DevInfo/Lang</LocURI></Source><Data>en</Data></Item></Replace><Final/>"));

            var replace = (Replace)request.FindCommand(SyncMLTag.Replace);
            Assert.Equal("", replace.NoResp);
            Assert.Equal("en", replace.Items[0].Data);
            Assert.Equal("", ((Alert)request.FindCommand(SyncMLTag.Alert)).NoResp);
        }

        [Fact]
        public void SyncMLBodyWithAnUnmappedCommandIsRefused()
        {
            Assert.ThrowsAny<System.Exception>(() => Parse(Request("<Bogus><CmdID>2</CmdID></Bogus>")));
        }

        [Fact]
        public void RSetRoundTripsThroughXmlAndJson()
        {
            var inner = new Set();
            inner.Add("name", new global::Welronix.RSet.String("a \"quoted\" <name>"));
            inner.Add("count", new Integer(42));
            inner.Add("on", new Bool(true));
            var list = new global::Welronix.RSet.Array();
            list.Add("mail");
            list.Add(42);
            list.Add(false);
            inner.Add("list", list);
            inner.Add("blob", new Data(new byte[] { 1, 2, 3 }));
            var set = new RSet();
            set.Add("empty", new Set());
            set.Add("bookmark", inner);

            var fromXml = new RSet();
            var xml = new XmlDocument();
            xml.LoadXml(set.ToXml());
            Assert.True(fromXml.XmlRead(xml.DocumentElement));
            Assert.Contains("[{\"string\":\"mail\"},{\"int\":42},{\"bool\":false}]", set.ToJson());
            var fromJson = new RSet(set.ToJson());

            foreach (RSet back in new[] { fromXml, fromJson })
            {
                Assert.Equal("a \"quoted\" <name>", back.Find("bookmark/name").ToString());
                Assert.Equal(42L, (long)(Integer)back.Find("bookmark/count"));
                Assert.True((bool)(Bool)back.Find("bookmark/on"));
                Assert.Equal("mail,42,false", string.Join(",", (global::Welronix.RSet.Array)back.Find("bookmark/list")));
                Assert.Equal("AQID", back.Find("bookmark/blob").ToString());
            }
        }
    }
}
