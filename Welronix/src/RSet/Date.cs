/*
 * Holds a DateTime as an RSet value, written to XML as a UTC ISO-8601 string in a "date" element
 * and parsed back with DateTime.TryParse.
 */
using System;
using System.Xml;
using System.IO.Compression;
using Welronix.Xml;

namespace Welronix.RSet
{
	public class Date : RSetObject
	{
		public const string Name = "date";
		
		private DateTime value;
		
		public Date() { }
		
		public Date(DateTime value)
		{
			this.value = value;
		}

		public Date(string untypedValue)
		{
			// Null or unparsable input leaves the value at DateTime.MinValue, since TryParse
			// assigns that on failure.
			DateTime.TryParse(untypedValue, out this.value);
		}
		
		public static implicit operator DateTime(Date d)
		{
			return d.value;
		}
		
		public static implicit operator Date(DateTime d)
		{
			return new Date(d);
		}
		
		// Returns the string representation of the date in UTC fomat
		// Example: 2013-05-30T23:23:27Z
		public override string ToString()
		{
			return this.value.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK");
		}
		
		public override string XmlNodeName
		{
			get { return Date.Name; }
		}
		
		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			return XmlHelper.CreateElement(doc, Date.Name, this.ToString());
		}
		
		public override bool XmlRead(XmlNode node)
		{
			// On a parse failure this returns false and the stored value is overwritten with
			// DateTime.MinValue.
			return node.Name.Equals(Date.Name) && DateTime.TryParse(node.InnerText, out this.value);
		}

		public override object Clone()
		{
			return new Date( (DateTime) this );
		}
	}
}
