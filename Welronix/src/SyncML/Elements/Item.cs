/*
 * Converts an Item element to and from XML: optional Source, SourceParent, Target, TargetParent,
 * Meta and Data. FromXml dispatches each child by tag into a freshly parsed Source, Target or Meta
 * object. ToXml writes the members that are set in a fixed order. The parent members reuse the
 * Source and Target types, which always serialize under their own element names. WriteAs therefore
 * lets them serialize normally and then moves the result into an element with the parent tag's
 * name.
 */
using System;
using System.Xml;

namespace Welronix.SyncML.Elements
{
	public class Item:SyncMLObject         
	{
		public Source Source { get; set; }
        public Source SourceParent{ get; set; }
		public Target Target { get; set; }
		public Target TargetParent { get; set; }
		public Meta Meta { get; set; }
		public String Data { get; set; }  // string as xs:anySimpleType

        public override String Name
		{
            get { return "Item"; }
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
                          // An empty Data element leaves Data null instead of reading a missing
                          // child, so a later ToXml omits Data entirely.
                          if (node.HasChildNodes)
                          {
                               Data = node.FirstChild.Value;
                          }
                          break;
                    case SyncMLTag.Source:
                          Source = (Source)new Source().FromXml(node); // intended cast error
                          break;
                    case SyncMLTag.SourceParent:
                          // SourceParent reuses Source and is written under the SourceParent
                          // element name.
                          SourceParent = (Source)new Source().FromXml(node); // intended cast error
                          break;
                    case SyncMLTag.Target:
                          Target = (Target)new Target().FromXml(node); // intended cast error
                          break;
                    case SyncMLTag.TargetParent:
                          // TargetParent reuses Target and is written under the TargetParent
                          // element name.
                          TargetParent = (Target)new Target().FromXml(node); // intended cast error
                          break;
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

            // Children are emitted in a fixed order (Source, SourceParent, Target, TargetParent,
            // Meta, Data), and null members are skipped.
            XmlNode xmlItem = AppendElement(xmlParent, ns, Name);

            if (Source != null)
            {
                Source.ToXml(xmlItem);
            }

            if (SourceParent != null)
            {
                WriteAs(SourceParent, xmlItem, ns, SyncMLTag.SourceParent);
            }

            if (Target != null)
            {
                Target.ToXml(xmlItem);
            }

            if (TargetParent != null)
            {
                WriteAs(TargetParent, xmlItem, ns, SyncMLTag.TargetParent);
            }

            if (Meta != null)
            {
                Meta.ToXml(xmlItem);
            }

            if (Data != null)
            {
                AppendElement(xmlItem, ns, SyncMLMapper.StringFromTag(SyncMLTag.Data), Data);
            }

            return xmlItem;
        }

        /// <summary>
        /// The object appends its own element (for example Source) to xmlItem. A second element
        /// named after the tag is appended right after it and takes over all of its children. The
        /// original element is then removed, leaving the renamed one as the returned result.
        /// </summary>
        private XmlNode WriteAs(SyncMLObject obj, XmlNode xmlItem, String ns, SyncMLTag tag)
        {
            XmlNode written = obj.ToXml(xmlItem);
            XmlNode renamed = AppendElement(xmlItem, ns, SyncMLMapper.StringFromTag(tag));
            // AppendChild moves a node that is already in the tree, so each pass takes one child
            // out of written. The loop ends when written is empty, and the children keep their
            // order.
            while (written.HasChildNodes)
            {
                renamed.AppendChild(written.FirstChild);
            }
            // Written was the last child and renamed was appended right behind it. Removing
            // written therefore leaves renamed at the end of xmlItem, in the place the plain
            // Source or Target would have taken.
            xmlItem.RemoveChild(written);
            return renamed;
        }
    }
}
