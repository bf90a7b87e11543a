/*
 * Models the SyncML Replace command, which adds optional Cred, Meta, MoreData and NoResp to the
 * base CmdID and items. FromXml reads those four before the base pass, and ToXml writes them in
 * the order Cred, Meta, MoreData, NoResp before the base appends CmdID and items to the same
 * Replace element.
 */
#region Using Directives

using System.Xml;
using Welronix.SyncML.Elements;

#endregion

namespace Welronix.SyncML.Commands
{
    /// <summary>
    /// REF: http://technet.microsoft.com/en-us/library/dn338283.aspx
    /// </summary>
	public class Replace : SyncMLCommand
	{
        #region Public Properties

        /// <summary>
        /// Optional; each of these four properties is written only when non-null.
        /// </summary>
        public Cred Cred { get; set; }

        public string MoreData { get; set; }

        public string NoResp { get; set; }

        /// <summary>
        /// A command-level Meta, separate from the Meta that each item may carry.
        /// </summary>
        public Meta Meta { get; set; }

        #endregion

		#region Constructors

        public Replace()	
		{
			// required for SyncML object reflection
		}

        public static Replace SingleItem(string locUri)
        {
            return SingleItem(locUri, (string)null);
        }

        /// <summary>
        /// A string goes in as Data without Meta Format; a null string leaves only the Target.
        /// </summary>
        public static Replace SingleItem(string locUri, string data)
        {
            Replace repl = new Replace();
            repl.AppendItem(locUri, data);
            return repl;
        }

        /// <summary>
        /// The number is written as text with Meta Format "int", so 30 becomes Data "30".
        /// </summary>
        public static Replace SingleItem(string locUri, int data)
        {
            Replace repl = new Replace();
            repl.AppendItem(locUri, data);
            return repl;
        }

		#endregion
		
        #region Public Override Members

        public override string Name { get { return "Replace"; } }

        /// <summary>
        /// An empty Cred or Meta element throws; an empty NoResp or MoreData reads as "". The base pass then reads CmdID
        /// and Items.
        /// </summary>
        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                SyncMLTag tag = TagFromString(node.Name);
                switch (tag)
                {
                    case SyncMLTag.Cred: this.Cred = (Cred)new Cred().FromXml(node); break;
                    case SyncMLTag.NoResp: this.NoResp = node.FirstChild == null ? string.Empty : node.FirstChild.Value; break;
                    case SyncMLTag.MoreData: this.MoreData = node.FirstChild == null ? string.Empty : node.FirstChild.Value; break;
                    case SyncMLTag.Meta: this.Meta = (Meta)new Meta().FromXml(node); break;
                }
            }
            return base.FromXml(xmlNode);
        }

        public override XmlNode ToXml(XmlNode xmlParent)
		{
			string xmlns = SyncMLMapper.NameSpace;
			XmlNode xmlReplace = AppendElement(xmlParent, xmlns, this.Name);
			// Cred and Meta serialise themselves as child elements of the Replace element.
			if (Cred != null)
				Cred.ToXml(xmlReplace);
            if (Meta != null)
                Meta.ToXml(xmlReplace);
            if (MoreData != null)
                AppendElement(xmlReplace, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.MoreData), this.MoreData);
            if (NoResp != null)
                AppendElement(xmlReplace, xmlns, SyncMLMapper.StringFromTag(SyncMLTag.NoResp), this.NoResp);
            return base.ToXml(xmlReplace);
		}

		#endregion
	}
}
