/*
 * Records the outcome of a per-device DEP operation as a serial number and status, and stores that
 * pair in XML through IXmlReadWrite.
 */
using System;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Remote.Apple.Dep
{
	public class DepDeviceResult : IXmlReadWrite
	{
		public DepDeviceResultStatus	Status			{ get; private set; }
		public string					SerialNumber	{ get; private set; }

		public DepDeviceResult()
		{
		}

		internal DepDeviceResult( string serialNumber, string status )
		{
			SerialNumber = serialNumber;
			// Maps the server's status string to the enum; any other string, including null,
			// becomes Unknown.
			switch ( status )
			{
				case "SUCCESS"			: Status = DepDeviceResultStatus.Success; break;
				case "NOT_ACCESSIBLE"	: Status = DepDeviceResultStatus.NotAccessible; break;
				case "FAILED"			: Status = DepDeviceResultStatus.Failed; break;
				default					: Status = DepDeviceResultStatus.Unknown; break;
			}
		}

		public const string XMLNODENAME = "depdeviceresult";
		public string XmlNodeName { get { return XMLNODENAME; } }

		public XmlNode XmlWrite( XmlDocument doc, XmlWriteType wt )
		{
			XmlNode rootNode = doc.CreateElement( XMLNODENAME );

			XmlHelper.AppendElementInnerText( doc, rootNode, "status", Status.ToString() );
			XmlHelper.AppendElementInnerText( doc, rootNode, "serialno", SerialNumber );

			return rootNode;
		}

		public bool XmlRead( XmlNode node )
		{
			// Returns false and changes nothing when the node is not a depdeviceresult element.
			if ( node.Name.Equals( XMLNODENAME ) )
			{
				// The status is parsed from the enum name that XmlWrite stores, with Unknown
				// passed as the fallback text; a name not in the enum makes Enum.Parse throw.
				Status = (DepDeviceResultStatus)Enum.Parse( typeof(DepDeviceResultStatus), XmlHelper.GetElementInnerText( node, "status", DepDeviceResultStatus.Unknown.ToString() ) );
				SerialNumber = XmlHelper.GetElementInnerXml( node, "serialno", "" );
				return true;
			}
			return false;
		}
	}
}
