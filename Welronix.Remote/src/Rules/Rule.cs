/*
 * Base for rules that share a name and an XML element named "rule" carrying name and ruletype
 * attributes. Subclasses extend XmlWrite and XmlRead with their own fields, calling the base
 * first. CreateFromXML reads ruletype and builds the matching subclass from the same node.
 */
using System;
using System.Xml;

using Welronix.Xml;

namespace Welronix.Remote.Rules
{
    public abstract class Rule : IRule, IXmlReadWrite
    {
        public static readonly string XMLNODENAME = "rule";

        private string name;

        protected Rule() { }

        public abstract RuleType RuleType { get; }
        public abstract EntityType EntityType { get; }
        public abstract string ActionValue { get; set; }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public override string ToString()
        {
            // A rule named "Block" of type Membership prints "Block(Membership)".
            return string.Format("{0}({1})", name, RuleType.ToString());
        }

        public string XmlNodeName { get { return XMLNODENAME; } }

        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement xml = doc.CreateElement(XmlNodeName);
            XmlHelper.AppendAttribute(doc, xml, "name", name);
            XmlHelper.AppendAttribute(doc, xml, "ruletype", RuleType.ToString());
            return xml;
        }

        public static IRule CreateFromXML(XmlNode node)
        {
            // Lower-casing also accepts "Rule" or "RULE". Null is returned for other node names
            // and for rule types without a branch here; Membership is the only type built.
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                RuleType ruleType = (RuleType)Enum.Parse(typeof(RuleType),
                    XmlHelper.GetAttribute(node, "ruletype"));
                if (ruleType == RuleType.Membership)
                    return new MembershipRule(node);
            }
            return null;
        }

        public virtual bool XmlRead(XmlNode node)
        {
            if (node.Name.ToLower().Equals(XmlNodeName))
            {
                // Only the name is read here; ruletype comes from the subclass's RuleType
                // property, not from the XML.
                name = XmlHelper.GetAttribute(node, "name");
                return true;
            }
            return false;
        }
    }
}
