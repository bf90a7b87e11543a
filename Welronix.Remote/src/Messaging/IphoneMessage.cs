/*
 * Builds Apple push notifications for a hex device token and stores them as XML.
 * CreatePushNotification and CreateEnhancedPushNotification each build only a command header and
 * pass it to Frame. Frame appends the decoded token and the UTF-8 payload, each after a two-byte
 * big-endian length. XmlWrite and XmlRead carry the token, domain and certificate type as
 * attributes and the payload as element text, so a node written by one reads back through the
 * other.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Resources;
using Welronix.Common;
using System.Text.RegularExpressions;
using Welronix.Remote.Device;

namespace Welronix.Remote.Messaging
{
    /// <summary>
    /// Only PhoneNumber is pinned to 0; the rest follow in order from 1.
    /// </summary>
    public enum RecipientAddressType {
        PhoneNumber = 0,
        DeviceId,
        Group,
        Domain,
        Other
    }

    public interface IIphoneMessage : IMessageType, Welronix.Xml.IXmlReadWrite
    {
        string PushToken { get; set; }
        string Domain { get; set; }
        byte[] CreatePushNotification();
        /// <summary>
        /// Takes an identifier for the enhanced push notification.
        /// </summary>
        byte[] CreateEnhancedPushNotification(int identifer);
        CertificateType Type { get; }
        string XmlWrite();
    }
    /// <summary>
    /// An Apple push notification for a device token: the JSON payload and the binary
    /// notification frames (simple and enhanced) the push service takes.
    /// </summary>
    public class IphoneMessage : IIphoneMessage
    {
        /// <summary>
        /// Public, static and not readonly, so assigning it changes both the element name XmlWrite
        /// creates and the only name XmlRead accepts.
        /// </summary>
        public static string XMLNODENAME = "iphonemessage";

        public IphoneMessage(string pushToken, string payload, CertificateType type, string domain)
        {
            this.PushToken = pushToken;
            this.Payload = payload;
            this.Type = type;
            this.Domain = domain;
        }

        public string PushToken { get; set; }

        /// <summary>
        /// The JSON payload, e.g. {"aps":{"alert":"Hello"}} or {"mdm":"pushmagic"}.
        /// </summary>
        public string Payload { get; set; }

        public string Domain { get; set; }

        public CertificateType Type { get; private set; }

        public MessageType MessageType { get { return MessageType.IphonePush; } }

        /// <summary>
        /// Command 0: token length, token, payload length, payload (lengths big-endian).
        /// </summary>
        public byte[] CreatePushNotification()
        {
            // A one-byte header with command 0; the frame is 1+2+token+2+payload bytes, so a
            // 32-byte token and a 20-byte payload give 57 bytes.
            return this.Frame(new byte[] { 0 });
        }

        /// <summary>
        /// Command 1: identifier and expiry (0, no storing) before the token and payload.
        /// </summary>
        public byte[] CreateEnhancedPushNotification(int identifer)
        {
            // Nine bytes: the command, a four-byte identifier, and a four-byte expiry that stays
            // zero because new arrays start zeroed.
            byte[] head = new byte[9];
            head[0] = 1;
            // The identifier fills bytes 1 to 4 most significant first, e.g. 258 becomes 00 00 01
            // 02.
            Array.Copy(BigEndian(identifer, 4), 0, head, 1, 4);
            return this.Frame(head);
        }

        private byte[] Frame(byte[] head)
        {
            // The token is decoded from hex before its length is taken, so the prefix counts
            // bytes, not hex characters.
            byte[] token = Welronix.Util.Codec.ByteArrayFromHexString(this.PushToken);
            // A null payload becomes empty, giving a zero length prefix; the length counts UTF-8
            // bytes, not characters.
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(this.Payload ?? "");
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            ms.Write(head, 0, head.Length);
            // Each length must come directly before the data it measures, since the receiver reads
            // the frame strictly in this order.
            ms.Write(BigEndian(token.Length, 2), 0, 2);
            ms.Write(token, 0, token.Length);
            ms.Write(BigEndian(payload.Length, 2), 0, 2);
            ms.Write(payload, 0, payload.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Writes the lowest size bytes of value, most significant first. For BigEndian(258, 2),
        /// i=0 puts 2 in b[1] and i=1 puts 1 in b[0], giving {1, 2}. Bytes above size are not
        /// written.
        /// </summary>
        private static byte[] BigEndian(int value, int size)
        {
            byte[] b = new byte[size];
            for (int i = 0; i < size; i++)
            {
                b[size - 1 - i] = (byte)(value >> (8 * i));
            }
            return b;
        }

        public string XmlNodeName { get { return XMLNODENAME; } }

        public string XmlWrite()
        {
            // A fresh document serves only as the factory for the node, whose OuterXml is
            // returned.
            return this.XmlWrite(new System.Xml.XmlDocument(), Welronix.Xml.XmlWriteType.Default).OuterXml;
        }

        public System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            System.Xml.XmlElement node = doc.CreateElement(XMLNODENAME);
            Welronix.Xml.XmlHelper.AppendAttribute(doc, node, "token", this.PushToken);
            // A null domain or payload is written as empty, so a later XmlRead returns empty
            // strings rather than null.
            Welronix.Xml.XmlHelper.AppendAttribute(doc, node, "domain", this.Domain ?? "");
            Welronix.Xml.XmlHelper.AppendAttribute(doc, node, "type", this.Type.ToString());
            node.InnerText = this.Payload ?? "";
            return node;
        }

        public bool XmlRead(System.Xml.XmlNode node)
        {
            // The name must match exactly, including case; on a mismatch no property is touched.
            if (!node.Name.Equals(XMLNODENAME))
            {
                return false;
            }
            this.PushToken = Welronix.Xml.XmlHelper.GetAttribute(node, "token", "");
            this.Domain = Welronix.Xml.XmlHelper.GetAttribute(node, "domain", "");
            // CertificateType.Unknown is passed as the default for this attribute.
            this.Type = Welronix.Xml.XmlHelper.GetAttributeAsEnum(node, "type", CertificateType.Unknown);
            this.Payload = node.InnerText;
            return true;
        }
    }
}
