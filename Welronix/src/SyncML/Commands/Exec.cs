/*
 * Models the SyncML Exec command; the factories build single-item commands for fixed
 * device-management node paths, and ToXml wraps the base output in an Exec element.
 */
#region Using Directives

using System.Xml;

#endregion

namespace Welronix.SyncML.Commands
{
    /// <summary>
    /// REF: http://technet.microsoft.com/en-us/library/dn338292.aspx
    /// </summary>
	public class Exec : SyncMLCommand
    {
        public static Exec Unenroll(string providerId)
        {
            Exec exec = new Exec();
            // includeMetaFormat is true, so the provider id item gets Meta Format "chr" alongside
            // its Data.
            exec.AppendItem("./Vendor/MSFT/DMClient/Unenroll", providerId, true);
            return exec;
        }

        public static Exec Wipe()
        {
            Exec exec = new Exec();
            // The item has a Target only, with no Data or Meta.
            exec.AppendItem("./Vendor/MSFT/RemoteWipe/doWipe");
            return exec;
        }
        
        #region Public Override Members

        public override string Name { get { return "Exec"; } }

		public override SyncMLObject FromXml(XmlNode xmlNode)
        {
			return base.FromXml(xmlNode);
		}

		public override XmlNode ToXml(XmlNode xmlParent)
        {
			string xmlns = SyncMLMapper.NameSpace;
			XmlNode xmlExec = AppendElement(xmlParent, xmlns, this.Name);
			return base.ToXml(xmlExec);
		}

        #endregion
	}
}
