using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Messaging
{
    /// <summary>
    /// Base of the SMS payloads the server sends (TextMessage): originator, recipients and the
    /// SMS options, written to XML for the server's messaging plugin.
    /// </summary>
    public abstract class SmsMessage : ISmsMessage, IXmlReadWrite
    {
        public static string XMLNODENAME = "sms";

        protected List<Recipient> recipients = new List<Recipient>();

        public string From { get; set; }
        public OriginatorType FromType { get; set; }
        public string Route { get; set; }
        public SmsCoding Coding { get; set; }
        public SmsClass MessageClass { get; set; }
        public SmsWaitingIndicator WaitingIndicator { get; set; }
        public SmsDeliveryReport DeliveryReport { get; set; }
        public int Validity { get; set; }
        public int Deferred { get; set; }
        public bool ReturnPathIndicator { get; set; }

        public Recipient[] Recipients
        {
            get { return this.recipients.ToArray(); }
            set { this.recipients = new List<Recipient>(value ?? new Recipient[0]); }
        }

        public void AddRecipient(Recipient recipient)
        {
            this.recipients.Add(recipient);
        }

        public bool RemoveRecipient(Recipient recipient)
        {
            return this.recipients.Remove(recipient);
        }

        public abstract MessageType MessageType { get; }

        public string XmlNodeName { get { return XMLNODENAME; } }

        public string XmlWrite()
        {
            return this.XmlWrite(new XmlDocument(), XmlWriteType.Default).OuterXml;
        }

        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "type", this.MessageType.ToString());
            XmlHelper.AppendAttribute(doc, node, "from", this.From.NotNull());
            XmlHelper.AppendAttribute(doc, node, "fromtype", this.FromType.ToString());
            XmlHelper.AppendAttribute(doc, node, "route", this.Route.NotNull());
            XmlHelper.AppendAttribute(doc, node, "coding", this.Coding.ToString());
            XmlHelper.AppendAttribute(doc, node, "class", this.MessageClass.ToString());
            XmlHelper.AppendAttribute(doc, node, "wi", this.WaitingIndicator.ToString());
            XmlHelper.AppendAttribute(doc, node, "dr", this.DeliveryReport.ToString());
            XmlHelper.AppendAttribute(doc, node, "validity", this.Validity);
            XmlHelper.AppendAttribute(doc, node, "deferred", this.Deferred);
            XmlHelper.AppendAttribute(doc, node, "rpi", this.ReturnPathIndicator);
            XmlElement list = XmlHelper.AppendElement(doc, node, "recipients");
            foreach (Recipient r in this.recipients)
            {
                XmlElement e = XmlHelper.AppendElementInnerText(doc, list, Recipient.XMLNODENAME, r.Address);
                XmlHelper.AppendAttribute(doc, e, "type", r.AddressType.ToString());
            }
            return node;
        }

        public virtual bool XmlRead(XmlNode node)
        {
            if (!node.Name.Equals(XMLNODENAME))
            {
                return false;
            }
            this.From = XmlHelper.GetAttribute(node, "from", "");
            this.FromType = XmlHelper.GetAttributeAsEnum(node, "fromtype", OriginatorType.Alpha);
            this.Route = XmlHelper.GetAttribute(node, "route", "");
            this.Coding = XmlHelper.GetAttributeAsEnum(node, "coding", SmsCoding.CodeAs7Bit);
            this.MessageClass = XmlHelper.GetAttributeAsEnum(node, "class", SmsClass.None);
            this.WaitingIndicator = XmlHelper.GetAttributeAsEnum(node, "wi", SmsWaitingIndicator.None);
            this.DeliveryReport = XmlHelper.GetAttributeAsEnum(node, "dr", SmsDeliveryReport.None);
            this.Validity = XmlHelper.GetAttributeAsInt(node, "validity", 0);
            this.Deferred = XmlHelper.GetAttributeAsInt(node, "deferred", 0);
            this.ReturnPathIndicator = XmlHelper.GetAttributeAsBool(node, "rpi", false);
            this.recipients.Clear();
            foreach (XmlNode r in node.SelectNodes("recipients/" + Recipient.XMLNODENAME))
            {
                this.recipients.Add(new Recipient(r.InnerText, XmlHelper.GetAttributeAsEnum(r, "type", RecipientAddressType.PhoneNumber)));
            }
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0} From={1} To={2}", this.MessageType, this.From, StringUtil.ToString(this.recipients, ','));
        }
    }

    /// <summary>
    /// A receiver of a message: a phone number unless another address type is given.
    /// </summary>
    public class Recipient
    {
        public static string XMLNODENAME = "recipient";

        public Recipient(string phoneNumber) : this(phoneNumber, RecipientAddressType.PhoneNumber)
        {
        }

        public Recipient(string address, RecipientAddressType addressType)
        {
            this.Address = address;
            this.AddressType = addressType;
        }

        public string Address { get; private set; }

        public RecipientAddressType AddressType { get; private set; }

        public override string ToString()
        {
            return this.Address;
        }
    }

    /// <summary>
    /// A file attached to a mail message (IMailMessage.Attachments).
    /// </summary>
    public class MailAttachment
    {
    }

    public interface IGoogleCloudMessage : IMessageType
    {
    }

    public interface IWindowsNotificationMessage : IMessageType
    {
    }
}
