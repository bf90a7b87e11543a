/*
 * Describes a named privilege with a description, a read-only flag, a storage id and a load state.
 * It can be built directly, read from an XML element, restored by binary serialization or cloned,
 * and each of these paths carries a different set of fields.
 */
using System;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;

using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.User
{
	[Serializable]
	public class UserPrivilege : ISerializable, IXmlReadWrite, IUserBase, ICloneable
	{
		public static string XMLNODENAME = "privilege";

		/// <summary>
		/// Carried by serialization and Clone, but not by XmlWrite or XmlRead.
		/// </summary>
		int storageId;

		string name;
		string description = "";

		bool readOnly;

		/// <summary>
		/// Kept only by Clone; XML and serialization leave it at its default.
		/// </summary>
		LoadState loadState;

		public UserPrivilege( string name, string description ) {
			this.name = name;
			this.description = description;
		}
		public UserPrivilege( int storageId, string name, string description ) {
			this.storageId = storageId;
			this.name = name;
			this.description = description;
		}
		public UserPrivilege( XmlNode node ) {
			if ( !XmlRead( node ) )
				throw new Exception( "Failed to read XmlNode!" );
		}
		/// <summary>
		/// Reads back the four keys written by GetObjectData, so the key names in both methods must
		/// stay the same.
		/// </summary>
		protected UserPrivilege( SerializationInfo info, StreamingContext context ) {
			this.storageId = info.GetInt32( "id" );
			this.name = info.GetString( "name" );
			this.readOnly = info.GetBoolean( "readonly" );
			this.description = info.GetString( "desc" );
		}

		#region ISerializable Members
		[System.Security.Permissions.SecurityPermission( System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter )]
		public virtual void GetObjectData( SerializationInfo info, StreamingContext context ) {
			info.AddValue( "id", this.storageId );
			info.AddValue( "name", this.name );
			info.AddValue( "readonly", this.readOnly );
			info.AddValue( "desc", this.description );
		}
		#endregion
		public override string ToString() {
			return this.name;
		}
		public LoadState LoadState {
			get { return loadState; }
			set { loadState = value; }
		}
		public int StorageId {
			get { return storageId; }
			set { storageId = value; }
		}
		public string Name {
			get { return name; }
			set { name = value; }
		}
		public string Description {
			get { return description; }
			set { description = value; }
		}
		public bool ReadOnly {
			get { return readOnly; }
			set { readOnly = value; }
		}

		#region XML Read Write
		public string XmlNodeName {
			get { return XMLNODENAME; }
		}
		public XmlNode XmlWrite( XmlDocument doc, XmlWriteType wt ) {

			XmlElement p = doc.CreateElement( this.XmlNodeName );
			// Writes only name, desc and readonly; readonly is written as "True" or "False".
			XmlHelper.AppendAttribute( doc, p, "name", this.name );
			XmlHelper.AppendAttribute( doc, p, "desc", this.description );
			XmlHelper.AppendAttribute( doc, p, "readonly", this.readOnly.ToString() );

			return p;
		}
		public bool XmlRead( XmlNode node ) {
			// The incoming name is lower-cased before comparison; on a mismatch, XmlRead returns
			// false and leaves every field unchanged.
			if ( node.Name.ToLower().Equals( this.XmlNodeName ) ) {
				this.name = XmlHelper.GetAttribute( node, "name" );
				this.description = XmlHelper.GetAttribute( node, "desc" );
				// Defaults to "False" when the attribute is missing; bool.Parse ignores case and
				// throws on any other text.
				this.readOnly = bool.Parse( XmlHelper.GetAttribute( node, "readonly", "False" ) );
				return true;
			} else
				return false;
		}
		#endregion
		#region ICloneable Members
		/// <summary>
		/// Copies all five fields, including loadState and storageId, which XML does not keep.
		/// </summary>
		public object Clone() {
			UserPrivilege a = new UserPrivilege( this.name, this.description );
			a.loadState = this.loadState;
			a.storageId = this.storageId;
			a.readOnly = this.readOnly;
			return a;
		}
		#endregion
	}
}
