/*
 * Represents a text SMS whose body is a plain string and saves or loads it as XML. Every
 * constructor first runs the single-text constructor, then adds recipients and an optional sender.
 * XmlWrite and XmlRead extend the base element with a "text" child that holds the body as UTF-8
 * bytes, Base64-encoded, inside a CDATA section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welronix.Remote.Messaging;
using Welronix.Xml;
using System.Xml;

namespace Welronix.Remote.Messaging
{
	public class TextMessage : SmsMessage, IXmlReadWrite
	{
		private string text;

		#region Constructors
		public TextMessage(string text)
		{
			this.text = text;
		}

		public TextMessage(Recipient[] recipients, string text)
			: this(text)
		{
			if (recipients != null)
			{
				// A null array adds nothing, and entries go straight into the list rather than
				// through AddRecipient.
				this.recipients.AddRange(recipients);
			}
		}

		public TextMessage(Recipient recipient, string text)
			: this(text)
		{
			if (recipient != null)
			{
				AddRecipient(recipient);
			}
		}

		public TextMessage(string from, Recipient recipient, string text)
			: this(text)
		{
			if (recipient != null)
			{
				AddRecipient(recipient);
			}
			From = from;
		}

		public TextMessage(string phoneNumber, string text)
			: this(new Recipient(phoneNumber), text)
		{
		}

		public TextMessage(string from, string phoneNumber, string text)
			: this(new Recipient(phoneNumber), text)
		{
			From = from;
		}

		public TextMessage()
			: this(null)
		{
		}
		#endregion

		public override MessageType MessageType
		{
			get { return MessageType.TextSms; }
		}

		public string Text
		{
			get { return text; }
			set { text = value; }
		}

		public override string ToString()
		{
			// Shows only the body length in readable-size form, with a null body counted as length
			// 0.
			return String.Format("{0}: Text=\"{1}\"", base.ToString(),
				Welronix.Util.StringUtil.ToReadableSize((Text ?? "").Length));
		}

		#region IXmlReadWrite Members
		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlNode node = base.XmlWrite(doc, wt);
			XmlNode txt = doc.CreateElement("text");
			// A null body leaves the "text" element empty, so XmlRead finds no first child and
			// leaves Text unchanged.
			if (text != null)
				txt.AppendChild(doc.CreateCDataSection(Convert.ToBase64String(Encoding.UTF8.GetBytes(text))));
			node.AppendChild(txt);
			return node;
		}

		public override bool XmlRead(XmlNode node)
		{
			if (base.XmlRead(node))
			{
				XmlNode n1 = node.SelectSingleNode("text");
				if (n1 != null)
				{
					XmlNode n2 = n1.FirstChild;
					if (n2 != null)
					{
						// For example, "Hi" is written as "SGk=" and read back as "Hi". Malformed
						// Base64 makes Convert.FromBase64String throw a FormatException.
						Text = Encoding.UTF8.GetString(Convert.FromBase64String(n2.InnerText));
					}
				}
				// Returns true even when the "text" element is absent, as long as the base read
				// succeeded.
				return true;
			}
			return false;
		}
		#endregion
	}
}
