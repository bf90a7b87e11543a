/*
 * Converts a Results element to and from XML: the message and command reference numbers plus a
 * list of Items. Both constructors create the Items list, and FromXml and ToXml rely on it
 * existing. FromXml appends each parsed Item to the list. ToXml always writes the three numbers
 * and then every item. Find looks an item up by its Source LocURI.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Welronix.SyncML.Elements
{
	public class Results: SyncMLObject         
	{
        public int MsgRef { get; set; }
        public int CmdID { get; set; }
        public int CmdRef { get; set; }

		public List<Item> Items { get; set; }

        /// <summary>
        /// FromXml adds to Items and ToXml iterates it without creating it. Both depend on this
        /// initialization and would throw if Items were later set to null.
        /// </summary>
        public Results(): base()
        {
            Items= new List<Item>();
        }

        /// <summary>
        /// Chaining to this() ensures the Items list exists before the reference numbers are
        /// assigned.
        /// </summary>
        public Results(int msgRef, int cmdId, int cmdRef): this()
        {
            MsgRef = msgRef;
            CmdID = cmdId;
            CmdRef = cmdRef;
        }

        /// <summary>
        /// Returns the first item whose Source.LocURI equals locUri, ignoring case under the
        /// invariant culture, or null when nothing matches or Items is null. For example,
        /// "./DevInfo/DevId" finds an item with "./devinfo/devid".
        /// </summary>
        public Item Find(String locUri)
        {
            Item foundItem = null;
            if (Items != null)
            {
                foreach (Item i in Items)
                {
                    if (i.Source.LocURI.Equals(locUri, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundItem = i;
                        break;
                    }
                }
            }
            return foundItem;
        }

        public override String Name
		{
            get { return "Results"; }
		}

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            SyncMLTag tag;
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                tag = TagFromString(node.Name);
                switch (tag)
                {
                    case SyncMLTag.MsgRef:
                          // Convert.ToInt32 parses the element's text and throws FormatException
                          // when it is not numeric.
                          MsgRef = Convert.ToInt32(node.FirstChild.Value);
                          break;
                    case SyncMLTag.CmdID:
                          CmdID = Convert.ToInt32(node.FirstChild.Value);
                          break;
                    case SyncMLTag.CmdRef:
                          CmdRef = Convert.ToInt32(node.FirstChild.Value);
                          break;
                    case SyncMLTag.Item:
                          // Each Item child adds a new entry, so items accumulate in document
                          // order.
                          Items.Add((Item)(new Item().FromXml(node))); // intended cast error
                          break;
                }
            }
            return this;
        }

        public override XmlNode ToXml(XmlNode xmlParent)
        {
            String ns = SyncMLMapper.NameSpace;

            XmlNode xmlResults = AppendElement(xmlParent, ns, Name);
            
            // MsgRef
            AppendElement(xmlResults, ns,
                          SyncMLMapper.StringFromTag(SyncMLTag.MsgRef), Convert.ToString(MsgRef));

            // CmdId
            AppendElement(xmlResults, ns,
                          SyncMLMapper.StringFromTag(SyncMLTag.CmdID), Convert.ToString(CmdID));

            // CmdRef
            AppendElement(xmlResults, ns,
                          SyncMLMapper.StringFromTag(SyncMLTag.CmdRef), Convert.ToString(CmdRef));

            foreach (Item item in Items)
            {
                item.ToXml(xmlResults);
            }

            return xmlResults;
        }
    }
}
