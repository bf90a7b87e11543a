/*
 * Mail message contract with sender, recipients, subject, body and HTML flag, XML read and write,
 * and access to attachments.
 */
using System.Collections.Generic;
using Welronix.Common;

namespace Welronix.Remote.Messaging
{
    public interface IMailMessage : Welronix.Xml.IXmlReadWrite, IMessageType
	{
		string From { get; set; }
		string To { get; set; }
		string CC { get; set; }
		string Subject { get; set; }
		string Body { get; set; }
		bool Html { get; set; }
        bool HasAttachments{ get; }
        List<MailAttachment> Attachments { get; }
	}
}
