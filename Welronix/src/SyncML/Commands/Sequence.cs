/*
 * Models a Sequence command holding an ordered list of nested commands; ToXml writes the base
 * CmdID and items, then each nested command in list order, all inside one Sequence element.
 */
#region Using Directives

using System.Collections.Generic;
using System.Xml;

#endregion

namespace Welronix.SyncML.Commands
{
    /// <summary>
    /// REF: http://technet.microsoft.com/en-us/library/dn338279.aspx
    /// </summary>
	public class Sequence : SyncMLCommand
	{
        #region Public Properties

        public List<SyncMLCommand> Commands { get; set; }

        #endregion

		#region Constructors

        public Sequence()	
		{
			// required for SyncML object reflection
            this.Commands = new List<SyncMLCommand>();
		}

        public Sequence(int cmdID) : this()
        {
            // Sets CmdID after the chained constructor has created the empty Commands list.
            this.CmdID = cmdID;
        }

		#endregion

		#region Public Override Members

        public override string Name { get { return "Sequence"; } }

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
			return base.FromXml(xmlNode);
		}

		public override XmlNode ToXml(XmlNode xmlParent)
        {
			string xmlns = SyncMLMapper.NameSpace;
			XmlNode xmlSequence = AppendElement(xmlParent, xmlns, this.Name);
			// The base returns this same Sequence element, so its result is unused here.
			base.ToXml(xmlSequence);
			foreach (SyncMLCommand cmd in this.Commands)
				cmd.ToXml(xmlSequence);

			return xmlSequence;
		}

		#endregion
	}
}
