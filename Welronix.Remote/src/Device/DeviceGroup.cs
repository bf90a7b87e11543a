/*
 * A directory node that represents a group of device models and device definitions, with the
 * "group" XML element name and the Group entity type. It is created from an id, from an XML node,
 * or through New, which gives it a fresh GUID-based id.
 */
using System;

using System.Xml;

namespace Welronix.Remote.Device
{
	/// <summary>
	/// Grouping/Organization of DeviceModels and semantic device definitions
	/// </summary>
	[Serializable]
	public class DeviceGroup : DirectoryNode
	{
		#region Static
		public static string XMLNODENAME = "group";

		private DeviceGroup() { }

		public DeviceGroup( string id )
		{
			// Metadata is built from the same id and the "group" element name that are used for
			// this node.
			meta = new Metadata( id, XmlNodeName );
			this.id = id;
		}

		public DeviceGroup( System.Xml.XmlNode node )
		{
			// The inherited XmlRead fills the node's state, and a false result becomes an
			// exception.
			if ( !XmlRead( node ) )
				throw new Exception( "Failed to read XmlNode!" );

			// If the XML gave no metadata, a default is built from the node id read from that XML.
			if ( meta == null )
				meta = new Metadata( NodeId, XmlNodeName );
		}

		#endregion

		#region Overrides

		#region Implementation of INewable
		public override object New( string domain, string name )
		{
			// The instance that is called is not used, and the static New supplies the new id and
			// creation time.
			DeviceGroup group = DeviceGroup.New(); //Handles Id gen

			group.NodeName = name;
			group.domain = domain;

			return group;
		}

		/// <summary>
		/// Create a new DeviceGroup with a new unique ID set
		/// </summary>
		/// <returns></returns>
		public static DeviceGroup New()
		{
			// Created holds the local current time as a Windows file time.
			return new DeviceGroup( Util.StringUtil.GuidToString( Guid.NewGuid() ) ) { Created = DateTime.Now.ToFileTime() };
		}

		#endregion

		public override EntityType EntityType
		{
            get { return EntityType.Group; }
		}

		public override object Clone()
		{
			// The private constructor gives an empty instance, and CloneBase copies the base node
			// state into it.
			return CloneBase( new DeviceGroup() );
		}

		public override string XmlNodeName
		{
			get { return XMLNODENAME; }
		}

		#endregion ////// Overrides ///////////////////////////////////////////
	}
}
