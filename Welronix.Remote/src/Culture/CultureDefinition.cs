/*
 * Holds one culture entry read from a culture XML element and writes it back in the same shape:
 * name and default as attributes, and id, lcid and language as child elements.
 */
using System;
using System.Xml;

using Welronix.Xml;

namespace Welronix.Remote.Culture
{
    public class CultureDefinition : Welronix.Xml.IXmlReadWrite
    {
        public string Name { get; private set; }
        public bool Default { get; private set; }
        public string Id { get; private set; }
        public string LcId { get; private set; }
        public string LanguageId { get; private set; }
        public static string XMLNODENAME = "culture";

        #region IXmlReadWrite Members

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        public CultureDefinition(XmlNode node)
        {
            // Throws when the node is not named culture, in any letter case.
            if (!XmlRead(node)) throw new Exception("Failed to read XmlNode!");
        }

        public override string ToString()
        {
            return Name;
        }

        public XmlNode XmlWrite(XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            XmlElement thisNode = doc.CreateElement(CultureDefinition.XMLNODENAME);

            XmlHelper.AppendAttribute(doc, thisNode, "name", Name);
            XmlHelper.AppendAttribute(doc, thisNode, "default", Default);
            XmlHelper.AppendElementInnerText(doc, thisNode, "id", Id);
            XmlHelper.AppendElementInnerText(doc, thisNode, "lcid", LcId);
            XmlHelper.AppendElementInnerText(doc, thisNode, "language", LanguageId);

            return thisNode;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                Name = XmlHelper.GetAttribute(node, "name");
                Default = XmlHelper.GetAttributeAsBool(node, "default", false);
                // Id and LanguageId are lowercased on read and default to an empty string when
                // absent, so comparisons against them need lowercase values. LcId is kept as
                // written.
                Id = XmlHelper.GetElementInnerText(node, "id", "").ToLower();
                LcId = XmlHelper.GetElementInnerText(node, "lcid");
                LanguageId = XmlHelper.GetElementInnerText(node, "language", "").ToLower();
                return true;
            }
            return false;
        }

        #endregion
    }
}
