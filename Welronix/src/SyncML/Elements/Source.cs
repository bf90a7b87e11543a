/*
 * Converts a Source element with LocURI and LocName values to and from XML. Item also uses it for
 * SourceParent and renames the written element afterwards.
 */
using System;
using System.Xml;

namespace Welronix.SyncML.Elements
{
	public class Source:SyncMLObject         
	{
		public String LocURI { get; set; }
        public String LocName { get; set; }

		public override String Name
		{
            get { return "Source"; }
		}

        public override SyncMLObject FromXml(XmlNode xmlNode)
            {
                SyncMLTag tag;
                foreach (XmlNode node in xmlNode.ChildNodes)
                {
                    tag = TagFromString(node.Name);
                    switch (tag)
                    {
                        // Children other than LocName and LocURI are ignored. Each value comes
                        // from the first child node, normally its text.
                        case SyncMLTag.LocName:
                            LocName = node.FirstChild.Value;
                            break;
                        case SyncMLTag.LocURI:
                            LocURI = node.FirstChild.Value;
                        break;
                    }
                }
                return this;
            }

        public override XmlNode ToXml(XmlNode xmlParent)
        {
            String ns = SyncMLMapper.NameSpace;

            XmlNode xmlSource = AppendElement(xmlParent, ns, Name);

            // LocURI is written before LocName, and each is omitted when null. An empty Source
            // element is still produced when both are null.
            if (LocURI != null)
            {
                AppendElement(xmlSource,
                              ns, SyncMLMapper.StringFromTag(SyncMLTag.LocURI), LocURI);
            }

            if (LocName != null)
            {
                AppendElement(xmlSource,
                              ns, SyncMLMapper.StringFromTag(SyncMLTag.LocName), LocName);
            }
            return xmlSource;
        }
	}
}
