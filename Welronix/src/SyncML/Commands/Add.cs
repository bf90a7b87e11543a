/*
 * Models the SyncML Add command: each SingleItem factory builds an Add with one item for the given
 * target, and ToXml wraps the base command's CmdID and items inside an Add element in the SyncML
 * namespace.
 */
#region Using Directives

using System.Xml;

#endregion

namespace Welronix.SyncML.Commands
{
    /// <summary>
    /// REF: http://technet.microsoft.com/en-us/library/dn338290.aspx
    /// </summary>
	public class Add : SyncMLCommand
	{
		#region Constructors

		public Add()	
		{
			// required for SyncML object reflection
		}

        public static Add SingleItem(string locUri)
        {
            // Passes null data, so the item carries only a Target, with no Data or Meta.
            return SingleItem(locUri, (string)null);
        }

        public static Add SingleItem(string locUri, string data)
        {
            Add add = new Add();
            add.AppendItem(locUri, data);    
            return add;
        }

        /// <summary>
        /// The bytes are stored as a Base64 string and the item gets Meta Format "b64"; the int
        /// overload gives Format "int" instead.
        /// </summary>
        public static Add SingleItem(string locUri, byte[] data)
        {
            Add add = new Add();
            add.AppendItem(locUri, data);
            return add;
        }

        public static Add SingleItem(string locUri, int data)
        {
            Add add = new Add();
            add.AppendItem(locUri, data);
            return add;
        }

        #endregion

		#region Public Override Members

        public override string Name { get { return "Add"; } }

		public override SyncMLObject FromXml(XmlNode xmlNode)
        {
			return base.FromXml(xmlNode);
		}

		public override XmlNode ToXml(XmlNode xmlParent)
        {
			string xmlns = SyncMLMapper.NameSpace;
			XmlNode xmlAdd = AppendElement(xmlParent, xmlns, this.Name);
			return base.ToXml(xmlAdd);
		}

		#endregion
	}
}
