/*
 * Models a SyncML Target holding a location URI and an optional name; it reads both from child
 * elements and writes each only when non-null.
 */
#region Using Directives

using System.Xml;

#endregion

namespace Welronix.SyncML.Elements
{
    public class Target : SyncMLObject
    {
        public string LocURI { get; set; }
        
        public string LocName { get; set; }

        public Target()	
        {
            // required for SyncML object reflection
        }

        public Target(string locURI)
        {
            // LocName stays null, so ToXml writes a LocURI child only.
            this.LocURI = locURI;
        }

        #region Public Override Members

        public override string Name { get { return "Target"; } }

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                SyncMLTag tag = TagFromString(node.Name);
                switch (tag)
                {
                    // An empty LocURI or LocName element has no FirstChild and throws; other
                    // children are ignored.
                    case SyncMLTag.LocURI: this.LocURI = node.FirstChild.Value; break;
                    case SyncMLTag.LocName: this.LocName = node.FirstChild.Value; break;
                }
            }
            return this;
        }

        public override XmlNode ToXml(XmlNode xmlParent)
        {
            string xmlns = SyncMLMapper.NameSpace;
            XmlNode xmlTarget = AppendElement(xmlParent, xmlns, this.Name);
            // A null LocURI is skipped too, which can leave an empty Target element.
            if (LocURI != null)
                AppendElement(xmlTarget, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.LocURI), this.LocURI);
            if (LocName != null)
                AppendElement(xmlTarget, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.LocName), this.LocName);
            return xmlTarget;
        }

        #endregion
	}
}
