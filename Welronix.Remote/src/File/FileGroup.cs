using System;
using System.Xml;

namespace Welronix.Remote.File
{
  /// <summary>
  /// A directory in the server's file storage (element group); files and directories below it
  /// name it as their parent.
  /// </summary>
  public class FileGroup : FileBase
  {
    public static string XMLNODENAME = "group";

    private FileGroup()
    {
    }

    /// <summary>
    /// Sets only the id; the server stamps the rest when the directory is added.
    /// </summary>
    public FileGroup(string id)
    {
      this.id = id;
    }

    public FileGroup(XmlNode node)
    {
      if (!XmlRead(node)) { throw new Exception("Failed to read XmlNode!"); }
    }

    /// <summary>
    /// A fresh GUID id, created now (file time).
    /// </summary>
    public static FileGroup New()
    {
      return new FileGroup(Welronix.Util.StringUtil.GuidToString(Guid.NewGuid())) { Created = DateTime.Now.ToFileTime() };
    }

    public override object New(string domain, string name)
    {
      FileGroup g = New();
      g.NodeName = name;
      g.domain = domain;
      return g;
    }

    public string Name
    {
      get { return NodeName; }
      set { NodeName = value; }
    }

    public override string XmlNodeName
    {
      get { return XMLNODENAME; }
    }

    public override EntityType EntityType
    {
      get { return EntityType.Group; }
    }

    public override object Clone()
    {
      return CloneBase(new FileGroup());
    }
  }
}
