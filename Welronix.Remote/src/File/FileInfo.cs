/*
 * Describes one stored file as an entity, adding checksum, size, data format, storage location and
 * an optional link to another node on top of FileBase. These are serialized as attributes of a
 * "file" element. New builds a fresh entry with a GUID id and creation time, and the XmlNode
 * constructor restores one through XmlRead. Clone and Update copy the fields between instances.
 */
using System;
using Welronix.Util;
using Welronix.Xml;
using System.Xml;

namespace Welronix.Remote.File
{
  [WelronixAttribute(WelronixAttributeFlag.Search)]
  public class FileInfo : FileBase
  {
    public static string XMLNODENAME = "file";
    private string location=null;
    private uint checksum =0;
    private DataFormat format = DataFormat.Unknown;
    private uint size =0;
    private string link = "";


    private FileInfo()
    {
    }

    #region constructors
    /// <summary>
    /// Sets only the id; the other fields keep their defaults, and Created is left for the caller
    /// to set, as New does.
    /// </summary>
    public FileInfo(string id)
    {
      this.id = id;		// we set the id for entity searching... merytricious, but just didnt
      // look like there was another way
    }

    public FileInfo(XmlNode node)
    {
      if(!XmlRead(node)){ throw new Exception("Failed to read XmlNode!"); }
    }
    #endregion

    #region method for new fileinfo entity
    public override object New(string domain, string name)
    {
      FileInfo f = New();
      f.NodeName = name;
      f.domain = domain;
      return f;
    }
    public static FileInfo New()
    {
      FileInfo f;
      string id = Welronix.Util.StringUtil.GuidToString(Guid.NewGuid());
      f = new FileInfo(id) { Created = DateTime.Now.ToFileTime() } ;
      return f;
    }
    #endregion
    #region public properties
    public override string XmlNodeName
    {
      get
      {
        return XMLNODENAME;
      }
    }

    public override EntityType EntityType
    {
      get
      {
        return EntityType.File;
      }
    }
    public string Filename
    {
      get 
      { 
        return NodeName; 
      } 
      set 
      { 
        NodeName = value;
      }
    }
    public string Location
    {
      get
      {
        return location;
      }
      set
      {
        location = value;
      }
    }

    public DataFormat Format
    {
      get
      {
        return format;
      }
      set
      {
        format = value;
      }
    }

    public uint Checksum
    {
      get
      {
        return checksum;
      }
      set
      {
        checksum = value;
      }
    }
    public uint Size
    {
      get
      {
        return size;
      }
      set
      {
        size = value;
      }
    }
    public string LinkNodeId
    {
      get
      {
        return link;
      }
      set
      {
        link = value;
      }
    }

    /// <summary>
    /// True whenever LinkNodeId has content; the default empty string means no link.
    /// </summary>
    public bool Link
    {
      get
      {
        return StringUtil.HasContent(link);
      }
    }
    #endregion
    #region public methods
    public override string ToString()
    {
      // For example, a 1024-byte file with checksum 255 and no attributes ends in
      // "-len:1024-chksm:255"; attributes other than None append "-" and their names.
      return base.ToString() + String.Format("-len:{0}-chksm:{1}{2}", size, checksum, fileAttributes == FileAttribute.None ? "" : "-" + fileAttributes.ToString());
    } 
    public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
    {
      XmlNode xml = base.XmlWrite(doc, wt);
      // Written as hex with a 0x prefix, so 255 becomes "0xFF", while ToString shows the checksum
      // in decimal.
      XmlHelper.AppendAttribute(doc, xml, "checksum", String.Format("0x{0:X}",checksum));
      XmlHelper.AppendAttribute(doc, xml, "size", size.ToString());
      XmlHelper.AppendAttribute(doc, xml, "link", StringUtil.NotNull(link));
      XmlHelper.AppendAttribute(doc, xml, "format", format.ToString());
      // Location is written only for the Location and All write types; on reading, a missing
      // attribute gives an empty location rather than null.
      if(wt == XmlWriteType.Location  || wt == XmlWriteType.All){
        XmlHelper.AppendAttribute(doc, xml, "location", StringUtil.NotNull(location));
      }
      return xml;
    }

    public override bool XmlRead(XmlNode node)
    {
      if(base.XmlRead(node)){
        checksum = XmlHelper.GetAttributeAsUInt(node, "checksum", 0);
        size = XmlHelper.GetAttributeAsUInt(node, "size", 0);
        link = XmlHelper.GetAttribute(node, "link", "");
        location = XmlHelper.GetAttribute(node, "location", "");
        format = XmlHelper.GetAttributeAsEnum<DataFormat>(node, "format", DataFormat.Unknown);
        return true;
      }
      return false;
    }
    #endregion
    #region clone
    public override Object Clone()
    {
      // CloneBase fills the FileBase part of a fresh instance, and the fields this class adds are
      // then copied one by one.
      FileInfo f = (FileInfo)CloneBase(new FileInfo());
      f.location = location;
      f.link = link;
      f.checksum = checksum;
      f.size = size;
      f.format = format;
      return f;
    }
    #endregion

    #region update
    public override void Update(FileBase f)
    {
      base.Update(f);
      // f must be a FileInfo: the as cast gives null otherwise, and reading Format then throws.
      // Only Format is taken here beyond what FileBase.Update copies.
      this.format = (f as FileInfo).Format;
    }
    #endregion
  }

}
