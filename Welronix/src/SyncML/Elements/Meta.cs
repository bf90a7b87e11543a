/*
 * Converts a Meta element with Format, Type and NextNonce values to and from XML. Children are
 * matched through MetaInfFromString rather than the SyncML tag lookup. On output, the Meta element
 * itself goes in the SyncML namespace while each of its children is written in the
 * meta-information namespace.
 */
using System;
using System.Xml;

namespace Welronix.SyncML.Elements
{
	public class Meta : SyncMLObject         
	{
		public String Format { get; set; }
        public String Type { get; set; }
        public String NextNonce { get; set; }

        public override String Name
		{
            get { return "Meta"; }
		}

        public override SyncMLObject FromXml(XmlNode xmlNode)
            {
                SyncMLMetaInf metaInf;
                foreach (XmlNode node in xmlNode.ChildNodes)
                {
                    metaInf = MetaInfFromString(node.Name);
                    switch (metaInf)
                    {
                        case SyncMLMetaInf.Format:
                            // Format and NextNonce read the first child's value directly. Only
                            // Type is guarded, so an empty Type element leaves Type null.
                            Format = node.FirstChild.Value;
                            break;
                        case SyncMLMetaInf.Type:
                            if (node.HasChildNodes)
                            {
                                Type = node.FirstChild.Value;
                            }
                            break;
                        case SyncMLMetaInf.NextNonce:
                            NextNonce = node.FirstChild.Value;
                            break;
                    }
                }
                return this;
            }

        public override XmlNode ToXml(XmlNode xmlParent)
        {
            // The meta-information namespace is used only for the child values. The Meta element
            // itself is created in SyncMLMapper.NameSpace.
            String m = SyncMLMapper.MetaInfNameSpace;

            XmlNode xmlMeta = AppendElement(xmlParent, SyncMLMapper.NameSpace, Name);
        
            // Each value is written only when it is non-null, in the order Format, Type,
            // NextNonce.
            if (Format != null)
            {
                AppendElement(xmlMeta,
                    m, SyncMLMapper.StringFromMetaInf(SyncMLMetaInf.Format), Format);
            }
        
            if (Type != null)
            {
                AppendElement(xmlMeta,
                              m, SyncMLMapper.StringFromMetaInf(SyncMLMetaInf.Type), Type);
            }
        
            if (NextNonce != null)
            {
                AppendElement(xmlMeta,
                    m, SyncMLMapper.StringFromMetaInf(SyncMLMetaInf.NextNonce), NextNonce);
            }
        
            return xmlMeta;
        }

    }
}
