/*
 * Represents one access-control entry: a target value, the kind of target (everyone, user, role,
 * privilege or group), the permission flags it grants, extra options, a creation time and a
 * storage id. It writes itself to and reads itself from a single XML element. Two entries count as
 * equal when their type matches and their values match with case ignored; flags, options, time and
 * storage id play no part. Is, Equals and GetHashCode all follow that rule, so the entries can be
 * looked up in lists and used as hash keys by value and type.
 */
using System;
using Welronix.Serialization;
using System.Xml;
using Welronix.Xml;
using Welronix.Util;
using Welronix.Checksum;
using Welronix.Remote.User;
using Welronix.Remote;

namespace Welronix.Remote.File
{
  public class FileNodePermission : IXmlReadWrite, ICloneable, IEquatable<FileNodePermission>
  {
    /// <summary>
    /// Sets the defaults that the public constructors build on through this().
    /// </summary>
    private FileNodePermission()
    {
      StorageId = 0;
      Permission = FilePermissionFlag.None;
    }

    public static FileNodePermission New(string value, FilePermissionType nodetype, FilePermissionFlag permission, FilePermissionOption options)
    {
      // Stamps the entry with the current local time; the six-argument constructor is for entries
      // that already have a storage id and creation time.
      return new FileNodePermission(value, nodetype, permission, options, DateTime.Now);
    }

    public FileNodePermission(string value, FilePermissionType nodetype, FilePermissionFlag permission, FilePermissionOption options, DateTime created)
      : this()
    {
      Value = StringUtil.NotNull(value);
      NodeType = nodetype;
      Permission = permission;
      Created = created;
      Options = options;
    }

    public FileNodePermission(long storageid, string value, FilePermissionType nodetype, FilePermissionFlag permission, FilePermissionOption options, DateTime created)
      : this(value, nodetype, permission, options, created)
    {
      StorageId = storageid;
    }

    public FileNodePermission(XmlNode node)
    {
      // Throws when the element name is not the one this class writes, so a bad child of pnodes
      // makes FileBase.XmlRead fail.
      if (!XmlRead(node))
        throw new Exception("Failed to read XmlNode!");
    }

    public static string XMLNODENAME = "fnp";

    public string XmlNodeName
    {
      get { return XMLNODENAME; }
    }

    public long StorageId
    {
      get;
      set;
    }

    public DateTime Created
    {
      get;
      set;
    }

    public string Value
    { 
      get;
      set;
    }

    public FilePermissionType NodeType
    { 
      get;
      set; 
    }

    public FilePermissionFlag Permission
    {
      get;
      set;
    }

    public FilePermissionOption Options
    {
      get;
      set;
    }

    public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
    {
      XmlNode root = doc.CreateElement(XMLNODENAME);

      XmlHelper.AppendAttribute(doc, root, "fpt", NodeType.ToString());
      // Created is stored as a Windows file time and read back with DateTime.FromFileTime; flags
      // and options are stored as their integer values, the type as its name.
      XmlHelper.AppendAttribute(doc, root, "created", Created.ToFileTime().ToString());
      XmlHelper.AppendAttribute(doc, root, "fpf", ((int)Permission).ToString());
      XmlHelper.AppendAttribute(doc, root, "fpo", ((int)Options).ToString());

      root.InnerText = Value.NotNull();

      return root;
    }

    public bool XmlRead(XmlNode node)
    {
      // The name is lowercased before the comparison, so an element name in any letter case is
      // accepted.
      if(node.Name.ToLower().Equals(XmlNodeName))
      {        
        NodeType =  (FilePermissionType)XmlHelper.GetAttributeAsEnum<FilePermissionType>(node, "fpt", FilePermissionType.Unknown); 
        Created = DateTime.FromFileTime(XmlHelper.GetAttributeAsLong(node, "created", 0));
        Permission = (FilePermissionFlag)XmlHelper.GetAttributeAsInt(node, "fpf", 0);
        Options = (FilePermissionOption)XmlHelper.GetAttributeAsInt(node, "fpo", 0);
        
        Value = node.InnerText.NotNull();

        return true;
      }

      return false;
    }

    public override string ToString()
    {
      return string.Format("{0}({1})[{2}]", NodeType.ToString(), Value.NotNull(), Permission.ToString());
    }
        
    public object Clone()
    {
      // The copy keeps every field except StorageId, which the private constructor sets to 0.
      return new FileNodePermission(Value, NodeType, Permission, Options, Created);
    }

    public override bool Equals(object obj)
    {
      FileNodePermission o = obj as FileNodePermission;

      return o != null && Is(o.Value, o.NodeType);
    }

    public bool Is(string value, FilePermissionType t)
    {
      return NodeType == t && Value.NotNull().Equals(value, StringComparison.CurrentCultureIgnoreCase);       
    }

    public bool Is(string value, FilePermissionType t, FilePermissionOption o, FilePermissionFlag p)
    {
      // Stricter than the two-argument form: flags and options must also match exactly.
      return NodeType == t && Value.NotNull().Equals(value, StringComparison.CurrentCultureIgnoreCase) && Permission == p && Options == o;
    }

    /// <summary>
    /// The hash ignores the case of the value in the same way as equality, so equal objects hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
      return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Value.NotNull()) ^ NodeType.GetHashCode();
    }

    public bool Equals(FileNodePermission other)
    {
      return Equals((object)other);
    }
  }
}
