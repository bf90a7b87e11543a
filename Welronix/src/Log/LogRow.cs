/*
 * Holds one log entry: time, type, caller id, message text and the managed thread id of the thread
 * that built it. Rows are carried through ISerializable or as an XML row element, and writers
 * print them with ToString.
 */
using System;
using System.Xml;
using Welronix.Util;
using Welronix.Xml;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Threading;

namespace Welronix.Log
{
	[Serializable]
	public class LogRow : ISerializable, IXmlReadWrite
	{
		#region Member Variables

		private DateTime time;
		private LogType type;
		private string id;
		private int threadId;
		private string text;

		/// <summary>
		/// Element name written by XmlWrite and matched case-insensitively by XmlRead.
		/// </summary>
		public static string XMLNODENAME = "row";

		#endregion

		#region Constructors

		public LogRow(DateTime time, LogType type, string id, string text)
		{
			this.time = time;
			this.type = type;
			this.id = id;
			this.text = text;
			threadId = Thread.CurrentThread.ManagedThreadId;
		}

		/// <summary>
		/// Throws when the node is not a row element.
		/// </summary>
		public LogRow(XmlNode node)
		{
			if (!XmlRead(node)) throw new Exception("Failed to read XmlNode!");
		}

		#endregion

		#region Serialize/DeSerialization

		protected LogRow(SerializationInfo info, StreamingContext context)
		{
			text = info.GetString("text");
			id = info.GetString("id");
			// GetObjectData stores the type as a 16-bit value, so both sides rely on the short
			// cast.
			type = (LogType) info.GetInt16("type");
			time = info.GetDateTime("time");
			threadId = info.GetInt32("tid");
		}

		[SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("text", text);
			info.AddValue("id", id);
			info.AddValue("type", (short) type);
			info.AddValue("time", time);
			info.AddValue("tid", threadId);
		}

		#endregion

		#region Properties

		public DateTime Time
		{
			get { return time; }
		}

		public LogType Type
		{
			get { return type; }
		}

		public string Id
		{
			get { return id; }
		}

		public string Text
		{
			get { return text; }
		}

		/// <summary>
		/// Trims nul, tab, CR and LF from both ends; null or empty text is replaced with a
		/// placeholder.
		/// </summary>
		public void Validate()
		{
			if (StringUtil.HasContent(text))
				text = text.Trim(new char[] {'\0', '\t', '\r', '\n'});
			else
				text = "[LOGROW EMPTY]";
		}

		public int ThreadId
		{
			get { return threadId; }
		}

		#endregion

		/// <summary>
		/// Example: an Info row prints as 13:05:07:042 12 Info Svc.Run started, while a Raw row
		/// leaves out type and id, giving 13:05:07:042 12 started.
		/// </summary>
		public override string ToString()
		{
			if (type == LogType.Raw)
				return string.Format("{0} {1} {2}", time.ToString("HH:mm:ss:fff"), threadId, text);
			else
				return string.Format("{0} {1} {2} {3} {4}", time.ToString("HH:mm:ss:fff"), threadId, type, id, text);
		}

		#region IXmlReadWrite Members

		public string XmlNodeName
		{
			get { return XMLNODENAME; }
		}

		/// <summary>
		/// If time does not parse, falls back to an ftime attribute holding a Windows file time;
		/// when that is absent or zero, time keeps its earlier value.
		/// </summary>
		public bool XmlRead(XmlNode node)
		{
			if (node.Name.ToLower().Equals(XMLNODENAME))
			{
				id = XmlHelper.GetAttribute(node, "id");
				threadId = int.Parse(XmlHelper.GetAttribute(node, "tid"));
				type = (LogType) Enum.Parse(typeof (LogType), XmlHelper.GetAttribute(node, "type"));

				try
				{
					time = Convert.ToDateTime(XmlHelper.GetAttribute(node, "time"));
				}
				catch (Exception)
				{
					long l = XmlHelper.GetAttributeAsLong(node, "ftime", 0);
					if (l != 0)
					{
						time = DateTime.FromFileTime(l);
					}
				}

				text = node.InnerText;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes time with Convert.ToString in the current culture and no ftime, so XmlRead parses
		/// it with Convert.ToDateTime under the culture in effect at read time.
		/// </summary>
		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlElement el = doc.CreateElement(XMLNODENAME);

			XmlHelper.AppendAttribute(doc, el, "id", id);
			XmlHelper.AppendAttribute(doc, el, "tid", threadId.ToString());
			XmlHelper.AppendAttribute(doc, el, "type", type.ToString());
			XmlHelper.AppendAttribute(doc, el, "time", Convert.ToString(time));
			el.InnerText = text;

			return el;
		}

		#endregion
	}
}
