/*
 * Holds one device model's catalog data and maps it to and from a "model" XML element. XmlWrite
 * always writes the id, updated and checksum attributes and the name and man children. Display
 * name, profile id, image id and screen size are written only when the write type is not ToDB.
 * XmlRead reads the same layout and keeps current field values for most absent parts. Equality and
 * hashing use only name and manufacturer, ignoring case in the current culture. Update copies
 * every field except storageId, while Clone copies all of them.
 */
using System;
using System.ComponentModel;
using System.Text;

using System.Xml;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote.Device
{
	/// <summary>
	/// OCC device as read from the XML store.
	/// </summary>
	public class DeviceModel : IXmlReadWrite, ICloneable
	{
		#region Declarations
		public const string XMLNODENAME = "model";
		#endregion

		#region Data members
		private int storageId;
		private string name = "";
		private string manufacturer = "";
		private string displayName = "";
		private long updated;
		private int screenWidth;
		private int screenHeight;
		private int screenBpp;
		private string productImageId = "";
		private string deviceProdileId = "";
		/// <summary>
		/// Written as a decimal attribute and read back with uint.Parse.
		/// </summary>
		private uint checksum;
		#endregion

		#region Constructors
		public DeviceModel()
		{
		}

		/// <summary>
		/// The other string fields stay "" and the screen values stay 0, so IsComplete is false for
		/// such a model.
		/// </summary>
		public DeviceModel( int storageId, string name, string manufacturer )
		{
			this.name = name;
			this.storageId = storageId;
			this.manufacturer = manufacturer;
		}

		public DeviceModel( int storageId
			, string name
			, string displayName
			, string manufacturer
			, int screenWidth
			, int screenHeight
			, int screenBpp
			, string productImageId
			, string deviceProfileId
			, long updated
			, uint checksum )
		{
			this.storageId = storageId;
			this.name = name;
			this.displayName = displayName;
			this.manufacturer = manufacturer;
			this.screenWidth = screenWidth;
			this.screenHeight = screenHeight;
			this.screenBpp = screenBpp;
			this.productImageId = productImageId;
			deviceProdileId = deviceProfileId;

			this.updated = updated;
			this.checksum = checksum;
		}

		/// <summary>
		/// XmlRead returns false only when the element name is not "model". Badly formed numbers
		/// throw from the Parse calls instead.
		/// </summary>
		public DeviceModel( System.Xml.XmlNode node )
		{
			if ( !XmlRead( node ) )
				throw new Exception( "Failed to read XmlNode!" );
		}
		#endregion

		#region Methods
		public override string ToString()
		{
			return string.Format( "{0}({1})", name, manufacturer );
		}

		/// <summary>
		/// The storageId is left unchanged, so an entry keeps its catalog id while taking on
		/// another model's data.
		/// </summary>
		public void Update(DeviceModel m)
		{
			name = m.name;
			displayName = m.displayName;
			manufacturer = m.manufacturer;
			screenBpp = m.screenBpp;
			screenHeight = m.screenHeight;
			screenWidth = m.screenWidth;
			productImageId = m.productImageId;
			deviceProdileId = m.deviceProdileId;
			updated = m.updated;
			checksum = m.checksum;
		}

		/// <summary>
		/// Indicator that this model contains all fields
		/// </summary>
		/// <returns></returns>
		public bool IsComplete()
		{
			// Name, manufacturer and the screen values are not checked, only the three ids and
			// names that XmlWrite leaves out for ToDB.
			if ( StringUtil.HasContent( displayName ) && StringUtil.HasContent( productImageId ) && StringUtil.HasContent( deviceProdileId ) )
				return true;

			return false;
		}
		#endregion

		#region Metods - Properties
		[Description("Catalog unique ID given to device")]
		public int StorageId
		{
			get { return storageId; }
			set { storageId = value; }
		}

		[Description( "Timestamp of last time device check with catalog" )]
		public long Updated
		{
			get { return updated; }
			set { updated = value; }
		}

		[Description( "User facing device designation" )]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[Description( "Maps to OEM.ini file for a unique display name" )]
		public string DisplayName
		{
			get { return displayName; }
			set { displayName = value; }
		}

		public string Manufacturer
		{
			get { return manufacturer; }
			set { manufacturer = value; }
		}

		public int ScreenWidth
		{
			get { return screenWidth; }
			set { screenWidth = value; }
		}

		public int ScreenHeight
		{
			get { return screenHeight; }
			set { screenHeight = value; }
		}

		public int ScreenBpp
		{
			get { return screenBpp; }
			set { screenBpp = value; }
		}

		public string ProductImageId
		{
			get { return productImageId; }
			set { productImageId = value; }
		}

		public string DeviceProfileId
		{
			get { return deviceProdileId; }
			set { deviceProdileId = value; }
		}

		public uint Checksum
		{
			get { return checksum; }
			set { checksum = value; }
		}

		#endregion

		#region IXmlReadWrite Members

		public string XmlNodeName
		{
			get { return XMLNODENAME; }
		}

		/// <summary>
		/// Write device as a (remote) XML node
		/// </summary>
		/// <param name="doc"></param>
		/// <returns></returns>
		public XmlNode XmlWrite( XmlDocument doc, XmlWriteType wt )
		{
			XmlElement dNode = doc.CreateElement( XMLNODENAME );

			XmlHelper.AppendAttribute( doc, dNode, "id", storageId.ToString() );
			// Updated is a long and checksum is a uint, and both are written in their plain
			// decimal form.
			XmlHelper.AppendAttribute( doc, dNode, "updated", updated.ToString() );
			XmlHelper.AppendAttribute( doc, dNode, "checksum", checksum.ToString() );

			XmlHelper.AppendElementInnerText( doc, dNode, "name", name );
			XmlHelper.AppendElementInnerText( doc, dNode, "man", manufacturer );

			// A ToDB write stores only identity, timestamp and checksum, so reading it back leaves
			// the other fields at their prior values.
			if ( wt != XmlWriteType.ToDB )
			{
				XmlHelper.AppendElementInnerText( doc, dNode, "dn", displayName );
				XmlHelper.AppendElementInnerText( doc, dNode, "pid", deviceProdileId );
				XmlHelper.AppendElementInnerText( doc, dNode, "iid", productImageId );

				var screen = XmlHelper.AppendElement( doc, dNode, "screen" );
				XmlHelper.AppendAttribute( doc, screen, "width", screenWidth.ToString() );
				XmlHelper.AppendAttribute( doc, screen, "height", screenHeight.ToString() );
				XmlHelper.AppendAttribute( doc, screen, "bpp", screenBpp.ToString() );
			}

			return dNode;
		}

		/// <summary>
		/// Initialize device from an matching local XML node.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public bool XmlRead( XmlNode node )
		{
			// The element name is lowered before the compare, so "Model" is accepted as well.
			if ( node.Name.ToLower().Equals( XMLNODENAME ) )
			{
				// A null default signals that the name child is absent, which selects the
				// plain-text form below.
				name = XmlHelper.GetElementInnerText( node, "name", null );

				if ( name != null )
				{
					storageId = XmlHelper.GetAttributeAsInt( node, "id", storageId );
					updated = XmlHelper.GetAttributeAsLong( node, "updated", updated );
					// Unlike the other fields, a missing checksum resets to 0 rather than keeping
					// the current value, and a non-numeric one throws.
					checksum = uint.Parse( XmlHelper.GetAttribute( node, "checksum", "0" ) );

					manufacturer = XmlHelper.GetElementInnerText( node, "man", manufacturer );

					displayName = XmlHelper.GetElementInnerText( node, "dn", displayName );
					deviceProdileId = XmlHelper.GetElementInnerText( node, "pid", deviceProdileId );
					productImageId = XmlHelper.GetElementInnerText( node, "iid", productImageId );

					var screen = XmlHelper.GetElement( node, "screen" );
					if ( screen != null )
					{
						// Each default is the current value as text, so a missing attribute keeps
						// it. For example, with screenWidth at 320 and no width attribute, "320"
						// is parsed back to 320.
						screenWidth = int.Parse( XmlHelper.GetAttribute( screen, "width", screenWidth.ToString() ) );
						screenHeight = int.Parse( XmlHelper.GetAttribute( screen, "height", screenHeight.ToString() ) );
						screenBpp = int.Parse( XmlHelper.GetAttribute( screen, "bpp", screenBpp.ToString() ) );
					}
				}
				else
				{
					// An element without a name child is treated as bare text: its whole InnerText
					// becomes the name, every other field is kept, and the read still succeeds.
					name = node.InnerText;
				}
				return true;
			}

			return false;
		}

		#endregion

		#region Equality
		public override bool Equals( object obj )
		{
			// A null argument or a non-DeviceModel is never equal to this instance.
			DeviceModel dev = obj as DeviceModel;
			if ( dev == null )
				return false;
			// Compares the argument's name and manufacturer against this instance's fields.
			return Equals( dev.Name, dev.Manufacturer );
		}

		/// <summary>
		/// Get a name consisting of the name#manufacturer
		/// </summary>
		public string UniqueName
		{
			// For example, name "N" and manufacturer "M" give "N#M".
			get { return string.Format( "{0}#{1}", name, manufacturer ); }
		}

		/// <summary>
		/// Equivalence checking of specified name and manufacturer references with this instance.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="manufacturer"></param>
		/// <returns></returns>
		public bool Equals( string name, string manufacturer )
		{
			// A null name or manufacturer argument throws here. A null field on this instance only
			// makes the result false.
			if ( name.Equals( this.name, StringComparison.CurrentCultureIgnoreCase )
				&& manufacturer.Equals( this.manufacturer, StringComparison.CurrentCultureIgnoreCase ) )
				return true;

			return false;
		}

		/// <summary>
		/// The two hashes are combined with XOR, and null fields count as "" so hashing never
		/// throws on them.
		/// </summary>
		public override int GetHashCode()
		{
			// The hash covers only name and manufacturer, compared the same way Equals does.
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode( name ?? "" )
				^ StringComparer.CurrentCultureIgnoreCase.GetHashCode( manufacturer ?? "" );
		}

		#endregion

		#region ICloneable Members

		public object Clone()
		{
			// Unlike Update, the copy includes storageId.
			return new DeviceModel( storageId, name, displayName, manufacturer
				, screenWidth, screenHeight, screenBpp
				, productImageId, deviceProdileId
				, updated, checksum );
		}

		#endregion
	}
}
