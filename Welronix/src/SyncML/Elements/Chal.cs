/*
 * Converts a challenge element to and from XML. It holds only an optional Meta child: FromXml
 * fills Meta from a matching child node, and ToXml appends a Chal element under the given parent
 * with the Meta nested inside when it is set.
 */
using System;
using System.Xml;

namespace Welronix.SyncML.Elements
{
	public class Chal : SyncMLObject         
	{
		public Meta Meta { get; set; }

		public override String Name
		{
            get { return "Chal"; }
		}

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            SyncMLTag tag;
            // Children whose tag is not Meta are ignored. If several Meta children appear, each
            // one is parsed and the last one wins.
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                tag = TagFromString(node.Name);
                if(tag ==  SyncMLTag.Meta )   
                {
                      Meta = (Meta)new Meta().FromXml(node); // intended cast error
                }
            }
            return this;
        }

        public override XmlNode ToXml(XmlNode xmlParent)
        {
            String ns = SyncMLMapper.NameSpace;

            XmlNode xmlChal = AppendElement(xmlParent, ns, Name);
        
            if (Meta != null)
            {  
                Meta.ToXml(xmlChal);
            }
        
            return xmlChal;
        }
	}
}
