/*
 * Wraps a byte array as an RSet value that is written to XML as Base64 text inside a "data"
 * element and decoded back on read, with implicit conversions to and from byte[].
 */
using System;
using System.Xml;
using System.IO.Compression;
using Welronix.Xml;

namespace Welronix.RSet
{
	public class Data : RSetObject
	{
		public const string Name = "data";
		
		private byte[] value;
		
		public Data() { }
		
		public Data(byte[] value)
		{
			this.value = value;
		}

		public Data(string untypedValue)
		{
			// A null string is treated as empty, giving a zero-length array; malformed Base64
			// throws a FormatException.
			value = Convert.FromBase64String(untypedValue ?? "");
		}
		
		public static implicit operator byte[](Data d)
		{
			return d.value;
		}
		
		public static implicit operator Data(byte[] d)
		{
			return new Data(d);
		}
		
		public override string ToString()
		{
			return Convert.ToBase64String(this.value ?? new byte[0]);
		}
		
		public override string XmlNodeName
		{
			get { return Data.Name; }
		}
		
		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			return XmlHelper.CreateElement(doc, Data.Name, this.ToString());
		}
		
		public override bool XmlRead(XmlNode node)
		{
			if( node.Name.Equals(Data.Name) )
			{
				// Empty inner text leaves the current value untouched, yet the read still reports
				// success.
				if( !string.IsNullOrEmpty(node.InnerText) )
				{
					this.value = Convert.FromBase64String(node.InnerText);
				}
	
				return true;
			}
			
			return false;
		}

		public override object Clone()
		{
			return new Data( (byte[]) this );
		}
	}
}
