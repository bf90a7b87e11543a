/*
 * Converts a credential element with an optional Meta and a Data string to and from XML. FromXml
 * picks both out of the child nodes by tag. ToXml writes them back under a new Cred element,
 * skipping either one when it is null.
 */
using System;
using System.Xml;

namespace Welronix.SyncML.Elements
{
    public class Cred: SyncMLObject     
    {
        public Meta Meta { get; set; }
        public String Data { get; set;}

        public override String Name
        {
            get { return "Cred"; }
        }

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            SyncMLTag tag;
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                tag = TagFromString(node.Name);
                switch (tag)
                { 
                    case SyncMLTag.Data:
                          // Data is taken from the value of the element's first child node, which
                          // is normally its text content.
                          Data = node.FirstChild.Value;
                          break;
                     // As with Data, a repeated Meta child replaces the earlier one instead of
                     // adding to it.
                     case SyncMLTag.Meta:
                          Meta = (Meta)new Meta().FromXml(node); // intended cast error
                          break;
                }
            }
            return this;
        }

        public override XmlNode ToXml(XmlNode xmlParent)
        {
            String ns = SyncMLMapper.NameSpace;

            XmlNode xmlCred = AppendElement(xmlParent, ns, Name);
       
            if (Meta != null)
            {
                Meta.ToXml(xmlCred);
            }
       
            if (Data != null)
            {
                // Data is written after Meta, so the output order is always Meta then Data,
                // whatever the order was in the parsed input.
                AppendElement(xmlCred, ns, SyncMLMapper.StringFromTag(SyncMLTag.Data), Data);
            }
       
            return xmlCred;
        }
    }
}
