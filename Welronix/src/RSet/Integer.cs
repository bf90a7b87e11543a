/*
 * Stores a 64-bit integer as an RSet value in an "int" element, with implicit conversions to and
 * from int and long; XML reading and writing use its decimal text.
 */
using System;
using System.Xml;
using System.IO.Compression;
using Welronix.Xml;

namespace Welronix.RSet
{
	public class Integer : RSetObject
	{
		public const string Name = "int";
		
		private long value;
		
		public Integer() { }
		
		public Integer(int value)
		{
			this.value = value;
		}
		
		public Integer(long value)
		{
			this.value = value;
		}

		public Integer(string untypedValue)
		{
			// Null or unparsable text leaves the value at 0.
			long.TryParse(untypedValue, out this.value);
		}
		
		public static implicit operator int(Integer i)
		{
			// In an unchecked context the cast keeps only the low 32 bits, e.g. 4294967297 becomes
			// 1.
			return (int) i.value;
		}
		
		public static implicit operator long(Integer i)
		{
			return i.value;
		}
		
		public static implicit operator Integer(int i)
		{
			return new Integer(i);
		}
		
		public static implicit operator Integer(long l)
		{
			return new Integer(l);
		}
		
		public override string ToString()
		{
			return Convert.ToString((long) this);
		}
		
		public override string XmlNodeName
		{
			get { return Integer.Name; }
		}
		
		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			return XmlHelper.CreateElement(doc, Integer.Name, this.ToString());
		}
		
		public override bool XmlRead(XmlNode node)
		{
			// A failed parse returns false and resets the value to 0.
			return node.Name.Equals(Integer.Name) && long.TryParse(node.InnerText, out this.value);
		}

		public override object Clone()
		{
			return new Integer( (long) this );
		}
	}
}
