/*
 * Represents a directory user. Its roles, direct privileges, role-granted privileges and
 * associated device ids are kept in separate string lists, and each list is guarded by locking
 * that list object. Privilege checks go through a per-user cache of answers, and each change to
 * roles or privileges clears or adjusts that cache so later checks see the change. Status is a set
 * of flag bits that is combined and tested with bitwise operators. XmlWrite and XmlRead turn the
 * user into an XML element and back, and Clone builds a copy field by field; the password is kept
 * only as the MD5 string computed from its UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using Welronix.Common;
using Welronix.Util;
using Welronix.Xml;
using Welronix.Remote.Device;

namespace Welronix.Remote.User
{
	/// <summary>
	/// Всегда указывается только domainName, последнего в DN пути. Полный путь определяется в структуре дерева объектов. 
	/// </summary>
	[WelronixAttribute( WelronixAttributeFlag.Search )]
	public class User : DirectoryNode, IUser, ICloneable
	{
		public static readonly string XMLNODENAME = "user";
		/// <summary>
		/// Starts as None and changes only through the status methods, XmlRead and Clone.
		/// </summary>
		UserStatus status = UserStatus.None;

		// Additional attributes
		string displayname = "";
		string firstname = "";
		string lastname = "";
		SafeLong lastLogin = new SafeLong( 0 );

		string email = "";
		string phonenumber = "";
		string mobile = "";
		string description = "";
		/// <summary>
		/// Holds MD5.GetMD5 of the UTF-8 password, never the password text; Password sets it to an
		/// empty string when given no content.
		/// </summary>
		string pwdUtf8Md5 = "";
		// Id for local certificate storage
		string certId = "";

		string mailboxId = "";

		/// <summary>
		/// Role names exactly as added; HasRole matches them ignoring case, but Contains in AddRole
		/// and RemoveRole does not.
		/// </summary>
		List<string> roleList = new List<string>();
		List<string> privilegeList = new List<string>();
		/// <summary>
		/// Privileges brought in by roles, kept apart from privilegeList so that removing a role's
		/// privileges leaves directly granted ones in place; no record is kept of which role
		/// supplied which entry.
		/// </summary>
		List<string> rolesPrivilegeList = new List<string>();
		/// <summary>
		/// Device node ids; AddDevice keeps one entry per id, but the Devices setter and XmlRead do
		/// not check for repeats.
		/// </summary>
		List<string> devices = new List<string>();

		// Кэш привилегий
		Dictionary<string, bool> privCache = new Dictionary<string, bool>();

		/// <summary>
		/// Used only by Clone, which hands the empty instance to CloneBase to fill the base fields.
		/// </summary>
		private User()
		{ }
		/// <summary>
		/// The same id becomes both the metadata id and the node id.
		/// </summary>
		public User( string id ) {
			meta = new Metadata( id, XmlNodeName );
			this.id = id;
		}

		public User( string id, string name, UserStatus status, string passwordmd5, string domain )
			: this( id ) {
			this.name = name;
			this.pwdUtf8Md5 = passwordmd5;
			this.domain = domain;
			this.status = status;
		}

		/// <summary>
		/// XmlRead empties every list before reading, and the constructor throws when it returns
		/// false; metadata is created from NodeId only if reading left it null.
		/// </summary>
		public User( XmlNode node ) {
			if ( !XmlRead( node ) )
				throw new Exception( "Failed to read XmlNode!" );
			if ( meta == null )
				meta = new Metadata( this.NodeId, this.XmlNodeName );
		}

		/// <summary>
		/// Example: New("ann", "secret", "corp") gives a fresh GUID id, the current creation time
		/// and pwdUtf8Md5 = MD5.GetMD5("secret", UTF8).
		/// </summary>
		public static User New( string name, string password, string domain ) {
			User u = User.New();
			u.name = name;
			u.domain = domain;
			u.pwdUtf8Md5 = MD5.GetMD5( password, Encoding.UTF8 );
			return u;
		}
		/// <summary>
		/// Instance factory; unlike the static overload with a password, it leaves the password
		/// hash empty.
		/// </summary>
		public override object New( string domain, string name )
		{
			User u = User.New();
			u.name = name;
			u.domain = domain;
			return u;
		}
		public static User New() {
			User u = new User( StringUtil.GuidToString( Guid.NewGuid() ), "", UserStatus.None, "", "" );
			// Created is stored as the local current time converted to a Windows file time.
			u.Created = DateTime.Now.ToFileTime();

			return u;
		}
		public override EntityType EntityType {
			get {
				return EntityType.User;
			}
		}
		public long LastLogin {
			get { return lastLogin.Value; }
			set { lastLogin.Value = value; }
		}
		#region Devices
		/// <summary>
		/// Добавляет ассоциированное устройство
		/// </summary>
		public void AddDevice( string deviceNodeId ) {
			lock ( devices ) {
				// Contains compares ordinally and with case, so "DevA" and "deva" count as
				// different devices.
				if ( !devices.Contains( deviceNodeId ) )
					devices.Add( deviceNodeId );
			}
		}
		public void RemoveDevice( string deviceNodeId ) {
			lock ( devices ) {
				if ( devices.Contains( deviceNodeId ) )
					devices.Remove( deviceNodeId );
			}
		}
		public void RemoveAllDevices() {
			lock ( devices ) {
				devices.Clear();
			}
		}
		public bool HasDevice( string deviceNodeId ) {
			bool hasDevice = false;
			lock ( devices ) {
				foreach ( string deviceid in devices ) {
					if ( deviceid.Equals( deviceNodeId ) ) {
						hasDevice = true;
						break;
					}
				}
			}
			return hasDevice;
		}
		/// <summary>
		/// Возвращает массив ассоциированных устройств
		/// </summary>
		public string[] Devices {
			get {
				string[] str;
				lock ( this.devices ) {
					// Returns null, not an empty array, when there are no devices; the copy lets
					// callers loop over it without holding the lock.
					str = this.devices.Count > 0 ? this.devices.ToArray() : null;
				}
				return str;
			}
			set {
				// Replaces the whole list, keeping any repeats that value contains.
				lock ( this.devices ) {
					this.devices.Clear();
					if ( value != null )
						foreach ( string dev in value )
							this.devices.Add( dev );
				}
			}
		}
		#endregion Devices

		#region Status
		public bool HasStatus( UserStatus status ) {
			// True when any of the given bits is set, not all of them: with status A|B,
			// HasStatus(B|C) is true and HasStatus(C) is false.
			if( ( ( this.status & status ) > 0 ) )
				return true;
			return false;
		}
		public void AddStatus( UserStatus status ) {
			// Sets every given bit; the check skips the assignment only when all of them are
			// already present.
			if( ( this.status & status ) != status )
				this.status |= status;
		}
		public void SetStatus( UserStatus status ) {
			this.status = status;
		}
		public void RemoveStatus( UserStatus status ) {
			// Because HasStatus tests for any overlap, RemoveStatus(A|C) on status A|B clears A
			// (and the absent C), leaving B.
			if( HasStatus( status ) )
				this.status &= ~status;
		}
		public UserStatus Status {
			get {
				return status;
			}
			set {
				SetStatus( value );
			}
		}
		#endregion

		/// <summary>
		/// Must run after any change that can turn a cached true into false, because HasPrivilege
		/// answers from the cache first and would otherwise keep the old answer.
		/// </summary>
		public void ClearCache() {
			lock ( privCache ) {
				privCache.Clear();
			}
		}

		#region Roles

		public string[] Roles {
			get {
				string[] o = null;
				lock ( roleList ) {
					// Same null-when-empty rule as Devices.
					o = roleList.Count > 0 ? roleList.ToArray() : null;
				}
				return o;
			}
			set {
				lock ( roleList ) {
					roleList.Clear();
					if ( value != null && value.Length > 0 ) {
						foreach ( string po in value )
							roleList.Add( po );
					}
				}
				ClearCache();
			}
		}
		public string RoleStr {
			get {
				// Passes Roles, which is null when the user has no roles.
				return StringUtil.ToString( Roles, ",", "" );
			}
		}
		/// <summary>
		/// Adds the role once and merges its privileges into rolesPrivilegeList without repeats;
		/// the two lists are locked one after the other, never together.
		/// </summary>
		public void AddRole( string role, string[] rolePrivileges ) {
			lock ( roleList ) {
				if ( !roleList.Contains( role ) )
					roleList.Add( role );
			}
			if ( rolePrivileges != null ) {
				lock ( rolesPrivilegeList ) {
					foreach ( string privst in rolePrivileges ) {
						if ( !rolesPrivilegeList.Contains( privst ) )
							rolesPrivilegeList.Add( privst );
					}
				}
			}
			ClearCache();
		}
		public void RemoveRole( string role ) {
			this.RemoveRole( role, null );
		}
		/// <summary>
		/// Each listed privilege is removed outright from rolesPrivilegeList; with null, only the
		/// role name goes, and the cache is cleared in both cases.
		/// </summary>
		public void RemoveRole( string role, string[] rolePrivileges ) {
			lock ( roleList ) {
				if( roleList.Contains( role ) )
					roleList.Remove( role );
			}
			if ( rolePrivileges != null ) {
				lock ( rolesPrivilegeList ) {
					foreach ( string privst in rolePrivileges ) {
						if ( rolesPrivilegeList.Contains( privst ) )
							rolesPrivilegeList.Remove( privst );
					}
				}
			}
			ClearCache();
		}
		public bool HasRole( StdRoles r ) {
			return this.HasRole( r.ToString() );
		}
		public bool HasRole( string role ) {
			bool hasRole = false;
			lock ( roleList ) {
				foreach ( string roleName in roleList ) {
					// Comparison ignores case under the current culture.
					if ( roleName.Equals( role, StringComparison.CurrentCultureIgnoreCase ) ) {
						hasRole = true;
						break;
					}
				}
			}
			return hasRole;
		}
		#endregion Roles

		#region Privileges
		public void AddPrivilege( string privilege ) {
			bool added = false;
			lock ( privilegeList ) {
				if ( !privilegeList.Contains( privilege ) ) {
					privilegeList.Add( privilege );
					added = true;
				}
			}
			// Adding a privilege can only turn a cached false into true, so instead of clearing
			// the cache this flips an existing cached entry for this exact string.
			if ( added ) {
				lock ( privCache ) {
					if ( privCache.ContainsKey( privilege ) )
						privCache[privilege] = true;
				}
			}
		}
		public void RemovePrivilege( string privilege ) {
			lock ( privilegeList ) {
				if ( privilegeList.Contains( privilege ) )
					privilegeList.Remove( privilege );
			}
			// Removing a privilege may turn cached true answers false, so the whole cache is
			// dropped.
			ClearCache();
		}
		public string[] RolePrivileges {
			get {
				string[] o = null;
				lock ( this.rolesPrivilegeList ) {
					o = rolesPrivilegeList.Count > 0 ? rolesPrivilegeList.ToArray() : null;
				}
				return o;
			}
			set {
				lock ( this.rolesPrivilegeList ) {
					this.rolesPrivilegeList.Clear();
					if ( value != null )
						foreach ( string pr in value )
							this.rolesPrivilegeList.Add( pr );
				}
				ClearCache();
			}
		}

		/// <summary>
		/// Возвращает массив привелегий
		/// </summary>
		public string[] Privileges {
			get {
				string[] o = null;
				lock ( privilegeList ) {
					o = privilegeList.Count > 0 ? privilegeList.ToArray() : null;
				}
				return o;
			}
			set {
				lock ( privilegeList ) {
					privilegeList.Clear();
					if ( value != null )
						foreach ( string pr in value )
							privilegeList.Add( pr );
				}
				ClearCache();
			}
		}
		/// <summary>
		/// Performance penalties !!!
		/// </summary>
		public bool HasPrivilege( StdPrivileges p ) {
			return this.HasPrivilege( p.ToString() );
		}
		/// <summary>
		/// A cached answer is returned at once; otherwise privilegeList and then rolesPrivilegeList
		/// are scanned ignoring case, and the result, true or false, is stored under the exact
		/// string asked for, so "Edit" and "edit" get separate entries. Locks are taken in the
		/// order privCache, privilegeList, rolesPrivilegeList; no other method here holds two of
		/// one user's locks at once.
		/// </summary>
		public bool HasPrivilege( string privilege ) {
			bool hasPriv = false;
			lock ( privCache ) {
				if ( privCache.ContainsKey( privilege ) )
					hasPriv = privCache[privilege];
				else {
					lock ( privilegeList ) {
						foreach ( string priv in privilegeList )
							if ( priv.Equals( privilege, StringComparison.CurrentCultureIgnoreCase ) ) {
								hasPriv = true;
								break;
							}
					}
					if ( !hasPriv ) {
						lock ( rolesPrivilegeList ) {
							foreach ( string priv in rolesPrivilegeList )
								if ( priv.Equals( privilege, StringComparison.CurrentCultureIgnoreCase ) ) {
									hasPriv = true;
									break;
								}
						}
					}
					privCache.Add( privilege, hasPriv );
				}
			}
			return hasPriv;
		}
		#endregion Privileges

		#region Additional attributes

		/// <summary>
		/// Displayname
		/// </summary>
		[WelronixAttribute( WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Condition )]
		public string Displayname {
			get { return displayname; }
			set { displayname = value; }
		}

		[WelronixAttribute( WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search )]
		public string Firstname {
			get { return firstname; }
			set { firstname = value; }
		}
		[WelronixAttribute( WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search )]
		public string Lastname {
			get { return lastname; }
			set { lastname = value; }
		}
		public string CertId {
			get { return certId; }
			set { certId = value; }
		}
		public string RealName {
			get {
				// First and last name joined by one space, giving " " when both are empty.
				return string.Format( "{0} {1}", firstname, lastname );
			}
		}

		[WelronixAttribute( WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Condition )]
		public string Description {
			get { return description; }
			set { description = value; }
		}

		[WelronixAttribute( WelronixAttributeFlag.CSVImport | WelronixAttributeFlag.Condition | WelronixAttributeFlag.Search | WelronixAttributeFlag.CSVImportKey )]
		public string Email {
			get { return this.email; }
			set { this.email = value; }
		}
		[WelronixAttribute( WelronixAttributeFlag.CSVImport )]
		public string Phonenumber {
			get { return this.phonenumber; }
			set { this.phonenumber = value; }
		}
		[WelronixAttribute( WelronixAttributeFlag.CSVImport )]
		public string Mobile {
			get { return this.mobile; }
			set { this.mobile = value; }
		}

	   public string MailboxId {
			set { this.mailboxId = value; }
			get { return this.mailboxId; }
		}

		public string Password {
			// Write-only; text without content clears the hash instead of hashing it.
			set {
				if ( StringUtil.HasContent( value ) ) {
					pwdUtf8Md5 = MD5.GetMD5( value, Encoding.UTF8 );
				} else {
					pwdUtf8Md5 = "";
				}
			}
		}
		public string PwdUtf8Md5 {
			set { this.pwdUtf8Md5 = value; }
			get { return this.pwdUtf8Md5; }
		}

		#endregion Additional attributes

		public override string XmlNodeName {
			get { return XMLNODENAME; }
		}

		public bool CheckPassword( string pwd ) {
			// Ordinal, case-sensitive comparison with the stored string, so the hash format must
			// match what GetMD5 returns.
			if ( MD5.GetMD5( pwd, Encoding.UTF8 ).Equals( this.pwdUtf8Md5 ) )
				return true;
			else
				return false;
		}
		/// <summary>
		/// Reads the lock flag and its end time from metadata. A lock whose end time has passed
		/// counts as unlocked, although until still reports that past time. With no metadata or no
		/// flag, until is the file-time origin.
		/// </summary>
		public bool IsAccountLocked(out DateTime until) {
			bool isLocked = false;
			if ( this.Metadata != null )
				isLocked = this.Metadata.GetBool("X_Welronix_AccountLock", false, false);
			else
				isLocked = false;

			if ( isLocked ) {
				until = DateTime.FromFileTime((long)this.Metadata.GetLong("X_Welronix_AccountLockUntil", 0, false));
				if ( DateTime.Now.ToFileTime() > until.ToFileTime() )
					isLocked = false; 
			}
			else {
				until = DateTime.FromFileTime(0);
			}
			return isLocked;
		}

		#region Read Write
		/// <summary>
		/// The base writes the common part; each device and role becomes a child directly under the
		/// node, while privileges and role privileges go inside "privileges" and "rprivileges"
		/// wrappers that are written even when empty.
		/// </summary>
		public override XmlNode XmlWrite( XmlDocument doc, XmlWriteType wt ) {
			XmlNode p = base.XmlWrite( doc, wt );

			XmlHelper.AppendAttribute( doc, p, "displayname", Welronix.Util.StringUtil.NotNull( displayname ) );
			XmlHelper.AppendAttribute( doc, p, "firstname", this.firstname );
			XmlHelper.AppendAttribute( doc, p, "lastname", this.lastname );

			XmlHelper.AppendAttribute( doc, p, "lastlogin", this.lastLogin.ToString() );

			XmlHelper.AppendAttribute( doc, p, "desc", this.description );

			XmlHelper.AppendAttribute( doc, p, "email", this.email );
			XmlHelper.AppendAttribute( doc, p, "phonenumber", this.phonenumber );
			XmlHelper.AppendAttribute( doc, p, "mobile", this.mobile );
			XmlHelper.AppendAttribute( doc, p, "certid", this.certId );
			XmlHelper.AppendAttribute( doc, p, "mailboxid", this.mailboxId );

			// Enum.Parse in XmlRead accepts whatever form ToString produces here, whether a single
			// name, comma-separated names or a number.
			XmlHelper.AppendAttribute( doc, p, "status", this.status.ToString() );

			// Device
			lock( devices )
				foreach( string devnodeid in devices )
					XmlHelper.AppendElementInnerText( doc, p, Welronix.Remote.Device.Device.XMLNODENAME, devnodeid );

			// Roles
			lock ( roleList )
				foreach( string role in roleList )
					XmlHelper.AppendElementInnerText( doc, p, UserRole.XMLNODENAME, role );

			// Privileges
			lock ( privilegeList ) {
				XmlElement privsel = XmlHelper.AppendElement( doc, p, "privileges" );
				foreach( string priv in privilegeList )
					XmlHelper.AppendElementInnerText( doc, privsel, UserPrivilege.XMLNODENAME, priv );
			}

			// Roles Privileges
			lock ( rolesPrivilegeList ) {
				XmlElement rprivsel = XmlHelper.AppendElement( doc, p, "rprivileges" );
				foreach( string priv in rolesPrivilegeList )
					XmlHelper.AppendElementInnerText( doc, rprivsel, UserPrivilege.XMLNODENAME, priv );
			}
			// The password hash goes out only for the StorageFile and Backup write types; other
			// types leave it out.
			if ( wt == XmlWriteType.StorageFile || wt == XmlWriteType.Backup ) {
				XmlElement pwdel = XmlHelper.AppendElement( doc, p, "password" );
				XmlHelper.AppendAttribute( doc, pwdel, "utf8md5", pwdUtf8Md5 );
			}

			return p;
		}

		/// <summary>
		/// Everything is cleared before the base read, so a read that fails returns false and
		/// leaves the user emptied rather than holding its old values.
		/// </summary>
		public override bool XmlRead( XmlNode node ) {
			lock ( devices )
				devices.Clear();
			ClearCache();
			lock ( rolesPrivilegeList )
				rolesPrivilegeList.Clear();
			lock ( roleList )
				roleList.Clear();
			lock ( privilegeList ) {
				privilegeList.Clear();
			}
			if ( base.XmlRead( node ) ) {
				displayname = StringUtil.NotNull( XmlHelper.GetAttribute( node, "displayname" ) );
				firstname = XmlHelper.GetAttribute( node, "firstname" );
				lastname = XmlHelper.GetAttribute( node, "lastname" );
				description = XmlHelper.GetAttribute( node, "desc" );
				email = XmlHelper.GetAttribute( node, "email" );
				phonenumber = XmlHelper.GetAttribute( node, "phonenumber" );
				mobile = XmlHelper.GetAttribute( node, "mobile", "" );
				certId = XmlHelper.GetAttribute( node, "certid", "" );
				mailboxId = XmlHelper.GetAttribute( node, "mailboxid", "" );

				// A missing attribute gives None; a value Enum.Parse cannot read throws.
				this.status = (UserStatus)Enum.Parse( typeof( UserStatus ), XmlHelper.GetAttribute( node, "status", UserStatus.None.ToString() ) );

				lastLogin.Parse( XmlHelper.GetAttribute( node, "lastlogin", "0" ) );

				foreach ( XmlNode child in node.ChildNodes ) {
					// Names are lower-cased before they are compared, so they match only against
					// lower-case constants.
					string cnn = child.Name.ToLower();
					if ( cnn.Equals( "password" ) ) {
						pwdUtf8Md5 = XmlHelper.GetAttribute( child, "utf8md5", "" );
					} else if ( cnn.Equals( UserRole.XMLNODENAME ) ) {
						// Roles are added directly without a repeat check, while devices go
						// through AddDevice, which drops repeats.
						lock ( roleList )
							roleList.Add( child.InnerText );
					} else if ( cnn.Equals( "privileges" ) ) {
						if ( child.HasChildNodes )
							lock ( privilegeList ) {
								// Takes every child's inner text, whatever its element name.
								foreach( XmlNode priv in child.ChildNodes )
									privilegeList.Add( priv.InnerText );
							}
					} else if ( cnn.Equals( "rprivileges" ) ) {
						if ( child.HasChildNodes )
							lock ( rolesPrivilegeList ) {
								foreach( XmlNode priv in child.ChildNodes )
									rolesPrivilegeList.Add( priv.InnerText );
							}
					} else if ( cnn.Equals( Welronix.Remote.Device.Device.XMLNODENAME ) ) {
						AddDevice( child.InnerText );
					}
				}
				return true;
			} else
				return false;
		}
		#endregion Read Write
		#region ICloneable Members
		/// <summary>
		/// The clone gets its own lists filled from this user's entries, so later changes to one do
		/// not reach the other; its privilege cache starts empty.
		/// </summary>
		public override object Clone() {
			User u = (User)base.CloneBase( new User() );
			u.pwdUtf8Md5 = pwdUtf8Md5;
			u.status = status;

			u.displayname = displayname;
			u.firstname = this.firstname;
			u.lastname = this.lastname;
			u.phonenumber = this.phonenumber;
			u.mobile = this.mobile;
			u.mailboxId = this.mailboxId;
			u.email = this.email;
			u.description = this.description;
			u.certId = this.certId;
			u.lastLogin.Value = this.lastLogin.Value;

			lock ( roleList ) {
				foreach( string s in roleList ) {
					// Null privileges keep AddRole from touching the clone's rolesPrivilegeList,
					// which is copied as a whole below.
					u.AddRole( (string)s.Clone(), null );
				}
			}
			lock ( privilegeList ) {
				foreach( string priv in privilegeList )
					u.AddPrivilege( (string)priv.Clone() );
			}
			lock ( rolesPrivilegeList ) {
				foreach( string priv in rolesPrivilegeList )
					u.rolesPrivilegeList.Add( (string)priv.Clone() );
			}
			lock( devices )
				foreach( string devnodeid in devices )
					u.AddDevice( devnodeid );

			return u;
		}
		#endregion

	}
}
