/*
 * Models the SyncML Delete command; SingleItem builds a Delete with one item aimed at the given
 * URI, and ToXml puts the base's CmdID and items inside a Delete element.
 */
#region Using Directives

using System.Xml;

#endregion

namespace Welronix.SyncML.Commands
{
    /// <summary>
    /// REF: http://technet.microsoft.com/en-us/library/dn338294.aspx
    /// </summary>
	public class Delete : SyncMLCommand
	{
		#region Constructors

		public Delete()	
        {
			// required for SyncML object reflection
		}

        public static Delete SingleItem(string locUri)
        {
            // With null data the item holds only its Target.
            return SingleItem(locUri, (string)null);
        }

        public static Delete SingleItem(string locUri, string data)
        {
            Delete delete = new Delete();
            // A non-null string becomes the item's Data without any Meta Format.
            delete.AppendItem(locUri, data);
            return delete;
        }

        #endregion

		#region Public Override Members

        public override string Name { get { return "Delete"; } }

		public override SyncMLObject FromXml(XmlNode xmlNode)
        {
			return base.FromXml(xmlNode);
		}

		public override XmlNode ToXml(XmlNode xmlParent)
        {
			string xmlns = SyncMLMapper.NameSpace;
			XmlNode xmlDelete = AppendElement(xmlParent, xmlns, this.Name);
			return base.ToXml(xmlDelete);
		}

		#endregion
	}
}
