using System.Xml;
using Welronix.Xml;

namespace Welronix.RSet
{
	/// <summary>
	/// A text value. Inside this namespace the name hides System.String: write string there.
	/// </summary>
	public class String : RSetObject
	{
		public const string Name = "string";

		private string value;

		public String() { }

		public String(string value)
		{
			this.value = value;
		}

		public static implicit operator string(String s)
		{
			return s.value;
		}

		public static implicit operator String(string s)
		{
			return new String(s);
		}

		/// <summary>
		/// "" for a null value.
		/// </summary>
		public override string ToString()
		{
			return this.value ?? "";
		}

		public override string XmlNodeName
		{
			get { return String.Name; }
		}

		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			return XmlHelper.CreateElement(doc, String.Name, this.ToString());
		}

		public override bool XmlRead(XmlNode node)
		{
			if (!node.Name.Equals(String.Name))
				return false;
			this.value = node.InnerText;
			return true;
		}

		public override object Clone()
		{
			return new String(this.value);
		}
	}
}
