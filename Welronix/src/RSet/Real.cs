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
		/// Stored as a double; ToString and Clone keep full double precision.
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
			// Round-trip format, so the printed text parses back to the same double.
			return this.value.ToString( "R", CultureInfo.InvariantCulture );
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
			// The copy holds the same double as the source.
			return new Real( this.value );
		}
	}
}
