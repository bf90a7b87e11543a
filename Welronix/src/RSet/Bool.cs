/*
 * Wraps one bool as an RSet object that converts implicitly to and from bool and round-trips
 * through a "bool" XML element holding "true" or "false".
 */
namespace Welronix.RSet
{
    using System;
    using System.Xml;
    using Welronix.Xml;

    public class Bool : RSetObject
    {
        public const string Name = "bool";

        private bool value;

        public Bool()
        {
        }

        public Bool(bool value)
        {
            this.value = value;
        }

        public Bool(string untypedValue)
        {
            // Null, or text other than "true" or "false" in any letter case, leaves the value
            // false without throwing.
            Boolean.TryParse(untypedValue, out this.value);
        }

        public static implicit operator bool(Bool b)
        {
            return b.value;
        }

        public static implicit operator Bool(bool b)
        {
            return new Bool(b);
        }

        public override string ToString()
        {
            return Convert.ToString(this.value).ToLower();
        }

        public override string XmlNodeName
        {
            get { return Name; }
        }

        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            return XmlHelper.CreateElement(doc, Name, ToString());
        }

        public override bool XmlRead(XmlNode node)
        {
            // True only when the name matches and the text parses; a wrong name keeps the current
            // value, while a failed parse resets it to false.
            return (node.Name.Equals(Name) && Boolean.TryParse(node.InnerText, out this.value));
        }

        public override object Clone()
        {
            // Reaches the bool constructor through the implicit conversion, so the copy holds the
            // same value.
            return new Bool(this);
        }
    }
}
