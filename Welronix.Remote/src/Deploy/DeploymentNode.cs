/*
 * Describes one deployment target (a user, device or group, given by type, id and path) and
 * converts it to and from a "node" XML element. The element's text holds the path, and its
 * attributes hold the type, creation time and id. Two nodes are equal when id, path and type
 * match, so list lookups such as Contains compare those three and ignore StorageId and Created.
 */
using System;
using System.Text;
using Welronix.Util;
using System.Xml;
using Welronix.Xml;
using Welronix.Checksum;

namespace Welronix.Remote.Deploy
{
  public class DeploymentNode : IXmlReadWrite, ICloneable, IEquatable<DeploymentNode>
  {
    public static string XMLNODENAME = "node";
    #region public properties
    public long StorageId
    {
      get;
      set;
    }
    public string NodeId
    {
      get;
      set;
    }
    public string Path
    {
      get;
      set;
    }
    public DeploymentNodeType NodeType
    {
      get;
      set;
    }
    public DateTime Created
    {
      get;
      set;
    }
    #endregion
    #region constructors
    private DeploymentNode()
    {
      StorageId = 0;
    }

    public static DeploymentNode New(string nodeid, string path, DeploymentNodeType nodetype)
    {
      // Stamps the node with the current local time; StorageId stays 0 from the private
      // constructor.
      return new DeploymentNode(nodeid, path, nodetype, DateTime.Now);
    }
    public DeploymentNode(string nodeid, string path, DeploymentNodeType nodetype, DateTime created)
      : this()
    {
      NodeId = StringUtil.NotNull(nodeid);
      Path = StringUtil.NotNull(path);
      NodeType = nodetype;
      Created = created;
    }

    public DeploymentNode(long storageid, string nodeid, string path, DeploymentNodeType nodetype, DateTime created)
      : this(nodeid, path, nodetype, created)
    {
      StorageId = storageid;
    }
    public DeploymentNode(XmlNode node)
    {
      if (!XmlRead(node))
      {
        throw new Exception("Failed to read XmlNode!");
      }
    }
    #endregion
    #region public methods
    public string XmlNodeName
    {
      get
      {
        return XMLNODENAME;
      }
    }
    public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
    {
      XmlNode xml = doc.CreateElement(XMLNODENAME);
      XmlHelper.AppendAttribute(doc, xml, "nodetype", NodeType.ToString());
      // Created is stored as a decimal Windows file time, and XmlRead turns it back with
      // FromFileTime, so a round trip keeps the instant at 100-nanosecond precision.
      XmlHelper.AppendAttribute(doc, xml, "created", Created.ToFileTime().ToString());
      XmlHelper.AppendAttribute(doc, xml, "id", NodeId);
      xml.InnerText = StringUtil.NotNull(Path);
      return xml;
    }
    public bool XmlRead(XmlNode node)
    {
      // Only an element whose lowercased name equals "node" is read; any other returns false and
      // leaves the fields untouched, and that false makes the XmlNode constructor throw.
      if (node.Name.ToLower().Equals(XmlNodeName))
      {
        NodeType = XmlHelper.GetAttributeAsEnum<DeploymentNodeType>(node, "nodetype", DeploymentNodeType.Unknown);
        // A missing created attribute yields file time 0, the file-time epoch, not the current
        // time.
        Created = DateTime.FromFileTime(XmlHelper.GetAttributeAsLong(node, "created", 0));
        NodeId = XmlHelper.GetAttribute(node, "id");
        Path = StringUtil.NotNull(node.InnerText);

        return true;
      }
      return false;
    }
    public override string ToString()
    {
      // For example, a User node with id n1 prints as "User[n1]".
      return String.Format("{0}[{1}]", NodeType.ToString(), NodeId);
    }
    public object Clone()
    {
     // The copy keeps id, path, type and Created, but gets StorageId 0.
     return new DeploymentNode(NodeId, Path, NodeType, Created);
    }

    #endregion
    #region IEquatable
    public override bool Equals(object obj)
    {
      DeploymentNode o = obj as DeploymentNode;
      if (o == null)
        return false;

      // Id and path compare case-sensitively; StorageId and Created play no part.
      return this.NodeId.Equals(StringUtil.NotNull(o.NodeId)) &&
        this.Path.Equals(StringUtil.NotNull(o.Path)) &&
        this.NodeType == o.NodeType;
    }

    public override int GetHashCode()
    {
      // Path is left out of the hash, so nodes differing only in path share a hash, which still
      // agrees with Equals.
      return (int)Crc32.GetStringCRC32(String.Format("{0}#{1}", StringUtil.NotNull(NodeId), NodeType), Encoding.UTF8);
    }

    public bool Equals(DeploymentNode other)
    {
      return this.Equals((object)other);
    }
    #endregion

  }
}
