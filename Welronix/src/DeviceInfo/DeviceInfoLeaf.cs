using System;
using System.Text;

namespace Welronix.DeviceInfo
{
	/// <summary>
	/// A node holding one text value, written as &lt;name&gt;value&lt;/name&gt;.
	/// </summary>
	public class DeviceInfoLeaf : DeviceInfoNode
	{
		private string value;
		private bool convertEntities = true;

		public DeviceInfoLeaf(string name) : base(name, DIN_FLAG_NONE)
		{
		}

		public void SetValue(string value) { this.value = value; }
		public void SetValue(long value) { this.value = Convert.ToString(value); }
		public void SetValue(bool value) { this.value = Convert.ToString(value).ToLower(); }

		public string GetValue()
		{
			return value;
		}

		/// <summary>
		/// False when the value is XML already and must be written as it is.
		/// </summary>
		public bool ConvertEntities
		{
			set { convertEntities = value; }
		}

		public override string ToXml(long refTime)
		{
			string attributes = IsLogEntry ? BuildLogEntryXmlAttribute(refTime) : null;

			return new StringBuilder(OpenXmlNode(name, attributes, false))
				.Append(convertEntities ? ConvertXmlEntities(value) : value)
				.Append(CloseXmlNode(name)).ToString();
		}

		public override int GetSize(bool asXmlNode)
		{
			return base.GetSize(asXmlNode) + (value == null ? 0 : value.Length);
		}
	}
}
