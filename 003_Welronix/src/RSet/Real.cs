using System;
using System.Xml;
using System.IO.Compression;
using System.Globalization;
using Welronix.Xml;

namespace Welronix.RSet
{
	public class Real : RSetObject
	{
		public const string Name = "real";
		
		/// <summary>
		/// Stored as a double, but ToString and Clone go through float, so precision is lost on
		/// output and on copy.
		/// </summary>
		private double value;
		
		public Real() { }
		
		public Real(double value)
		{
			this.value = value;
		}
		
		public Real(string untypedValue)
		{
			// Force C# framework to use US culture settings for double parsing.
			// Otherwise, in different cultures, like French where the separator 
			// is a comma instead of a dot, it will create some plantade.
			Double.TryParse(untypedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out this.value);
		}
		
		/// <summary>
		/// Needed so that float arguments do not resolve ambiguously between the implicit
		/// conversions.
		/// </summary>
		public Real(float value)
		{
			this.value = value;
		}
		
		public static implicit operator double(Real r)
		{
			return r.value;
		}

		public static implicit operator float(Real r)
		{
			return (float) r.value;
		}
		
		public static implicit operator Real(double d)
		{
			return new Real(d);
		}
		
		public static implicit operator Real(float f)
		{
			return new Real(f);
		}
		
		public override string ToString()
		{
			// Rounds to float precision: 0.1d prints as "0.1", while 1.23456789012 prints as
			// "1.234568".
			return Convert.ToString( (float) this, CultureInfo.InvariantCulture );
		}
		
		public override string XmlNodeName
		{
			get { return Real.Name; }
		}
		
		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			return XmlHelper.CreateElement(doc, Real.Name, this.ToString());
		}
		
		public override bool XmlRead(XmlNode node)
		{
			// Uses the invariant culture so that '.' is always the decimal separator, matching
			// ToString.
			return node.Name.Equals(Real.Name) && double.TryParse(node.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out this.value);
		}

		public override object Clone()
		{
			// The copy is float-rounded and is not bit-equal to the source double.
			return new Real( (float) this );
		}
	}
}
