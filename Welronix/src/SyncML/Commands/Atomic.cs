/*
 * Models an Atomic command that groups other commands; ToXml writes the CmdID and the Atomic's own
 * items through the base, then serialises each nested command inside the same Atomic element.
 */
#region Using Directives

using System.Collections.Generic;
using System.Xml;

#endregion

namespace Welronix.SyncML.Commands
{
    /// <summary>
    /// REF: http://technet.microsoft.com/en-us/library/dn338280.aspx
    /// </summary>
	public class Atomic : SyncMLCommand
	{
        #region Public Properties

        public List<SyncMLCommand> Commands { get; set; }

        #endregion

		#region Constructors

        public Atomic()	
		{
			// required for SyncML object reflection
            this.Commands = new List<SyncMLCommand>();
		}

        public Atomic(int cmdID) : this()
        {
            this.CmdID = cmdID;
        }

		#endregion

		#region Public Override Members

        public override string Name { get { return "Atomic"; } }

        public override SyncMLObject FromXml(XmlNode xmlNode)
        {
			return base.FromXml(xmlNode);
		}

		public override XmlNode ToXml(XmlNode xmlParent)
        {
			string xmlns = SyncMLMapper.NameSpace;
			XmlNode xmlAtomic = AppendElement(xmlParent, xmlns, this.Name);
			// The base returns this same Atomic element, so its result is dropped and xmlAtomic is
			// returned once the nested commands are appended.
			base.ToXml(xmlAtomic);
			foreach (SyncMLCommand cmd in this.Commands)
				cmd.ToXml(xmlAtomic);

			return xmlAtomic;
		}

		#endregion
	}
}
