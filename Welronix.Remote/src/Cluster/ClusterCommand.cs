/*
 * Represents a command sent from one cluster node to another. It carries a GUID message id, source
 * and destination node ids and client types, and a string argument map. A command is built from
 * values, from the broadcast layout produced by ClusterHelper.GetClusterCommandBroadcastXML, or
 * from the stored layout that XmlWrite emits and XmlRead reads. The XmlNode constructor picks the
 * layout by root name. classLock guards field updates during reads and writes, while the argument
 * accessors lock the dictionary itself.
 */
using Welronix.Collection;
using Welronix.Common;
using Welronix.Util;
using Welronix.Xml;
using System;
using System.Xml;
using System.Collections.Generic;

namespace Welronix.Remote.Cluster
{
  /// <summary>
  /// A command addressed from one node to another. It is built locally, or parsed from the
  /// broadcast format (root "welronix") or the stored format (root "command").
  /// </summary>
  public class ClusterCommand : IXmlReadWrite
  {
    public string Cluster { get; protected set; }
    public long Id { get; protected set; }
    public string Name { get; protected set; }
    public Session.ClientType ClientType { get; protected set; }
    public string MessageId { get; protected set; }
    public long DestinationId { get; protected set; }
    public Session.ClientType DestinationClientType { get; protected set; }
    public ClusterCmd Command { get; protected set; }

    protected object classLock = new object();

    /// <summary>
    /// Never null after construction; both read paths clear and refill it, and ListArguments hands
    /// out copies.
    /// </summary>
    private Dictionary<string, string> arguments;


    public ClusterCommand(
        string cluster,
        Session.ClientType sourceClientType, string sourceInstanceName, long sourceId,
        Session.ClientType destinationClientType, long destinationId,
        ClusterCmd cmd,
        Dictionary<string, string> args) {
      // Every locally built command gets a new message id; parsed commands take theirs from the
      // XML.
      MessageId = StringUtil.GuidToString(Guid.NewGuid());

      this.Cluster = cluster;
      DestinationClientType = destinationClientType;
      DestinationId = destinationId;

      ClientType = sourceClientType;
      Name = sourceInstanceName;
      Id = sourceId;
      Command = cmd;

      // Copies args so later changes to the caller's dictionary do not alter the command; null
      // gives an empty map.
      arguments = 
        (args != null) ?
        new Dictionary<string, string>(args) :
        new Dictionary<string, string>();
    }

    /// <summary>
    /// Chains to the dictionary constructor with an empty map, then adds the pairs in order; a
    /// repeated key makes Dictionary.Add throw ArgumentException.
    /// </summary>
    public ClusterCommand(
        string cluster,
        Session.ClientType sourceClientType, string sourceInstanceName, long sourceId,
        Session.ClientType destinationClientType, long destinationId,
        ClusterCmd cmd,
        Pair<string, string>[] args)
      : this(cluster, sourceClientType, sourceInstanceName, sourceId, destinationClientType, destinationId, cmd, new Dictionary<string, string>()) {
      if (args != null) {
        foreach (var pair in args) {
          arguments.Add(pair.First, pair.Second);
        }
      }
    }

    /// <summary>
    /// The dictionary is created first because both read paths call Clear on it. Only an exact-case
    /// command root takes the stored path. Any other root goes to the broadcast reader, which
    /// throws when the header does not parse.
    /// </summary>
    public ClusterCommand(XmlNode node) {
      arguments = new Dictionary<string, string>();

      if (node.Name.Equals(XMLNODENAME)) {
        XmlRead(node);
      }
      else {
        XmlReadBroadcast(node);
      }
    }

    /// <summary>
    /// ClusterHelper.IsCommandValidForSending builds on this check. Destination fields are not
    /// checked, so a command with DestinationId 0 still passes.
    /// </summary>
    public bool Valid() {
      return MessageId.HasContent() && Cluster.HasContent() && Name.HasContent() && Id > 0 && Command != ClusterCmd.Unknown;
    }

    /// <summary>
    /// Destination comes first, then the source. Shutdown to destination 12 from source 5 in
    /// cluster redis prints Shutdown:D@redis[12]-&gt;S@redis[5], where D and S are the destination
    /// and source client types.
    /// </summary>
    public override string ToString() {
      return String.Format("{0}:{1}@{2}[{3}]->{4}@{2}[{5}]", 
          Command.ToString(),
          DestinationClientType.ToString(), StringUtil.NotNull(this.Cluster), DestinationId, 
          ClientType.ToString(), Id);
    }

    public void XmlReadBroadcast(XmlNode node) {
      lock (classLock) {
        ClusterMessageType cmt;
        Session.ClientType ct;
        String iname;
        this.Cluster = ClusterHelper.GetClusterName(node, out cmt, out ct, out iname);
        if (!this.Cluster.HasContent()) {
          throw new Exception("Failed reading cluster on broadcast");
        }
        /*
         * <welronix cluster="redis" ct="CONTROLLER" cmt="COMMAND">
         * <instance>controller-1</instance>
         * <id>14678492130395228</id>
         * <destid>12</destid>
         * <destct>WORKER</destct>
         * <msgid>52f22dbf3d0e4d318b3c874f492eb1995</msgid>
         * <cmd>Shutdown</cmd>
         * <args>
         *    <aa>bb</aa>
         * </args>
         */
        MessageId = node.GetElementInnerText("msgid", "");
        ClientType = ct;
        Id = node.GetElementInnerTextAsLong("id", 0);
        Name = iname;
        DestinationId = node.GetElementInnerTextAsLong("destid", 0);
        DestinationClientType = node.GetElementInnerTextAsEnum<Session.ClientType>("destct", Remote.Session.ClientType.Unknown);
        // The broadcast layout names this element cmd, while the stored layout uses command. The
        // fallback ClusterCmd.Unknown fails Valid.
        Command = node.GetElementInnerTextAsEnum<ClusterCmd>("cmd", ClusterCmd.Unknown);
        arguments.Clear();
        XmlNode argsnode = node.GetElement("args");
        if (argsnode != null && argsnode.HasChildNodes) {
          foreach (System.Xml.XmlNode arg in argsnode.ChildNodes) {
            // Argument element names become keys; a repeated name keeps the last value.
            arguments[arg.Name] = arg.InnerText;
          }
        }
      }
    }

    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    public string GetArgument(string key) {
      string value;
      lock (arguments) {
        arguments.TryGetValue(StringUtil.NotNull(key), out value);
      }
      return value;
    }

    /// <summary>
    /// Returns a copy, so the caller can change it without affecting the command.
    /// </summary>
    public Dictionary<string, string> ListArguments() {
      lock (arguments) {
        return new Dictionary<string, string>(arguments);
      }
    }

    #region IXmlReadWrite 
    /// <summary>
    /// Root name of the stored layout. The XmlNode constructor compares against it
    /// case-sensitively, while XmlRead compares after lowercasing.
    /// </summary>
    public static string XMLNODENAME = "command";

    public virtual string XmlNodeName {
      get { return XMLNODENAME; }
    }

    /// <summary>
    /// Stored layout: cluster, mid, id, ct and name go in root attributes, and destid, destct,
    /// command and args in child elements. args holds one element per argument, using the key
    /// directly as the element name.
    /// </summary>
    public virtual System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt) {
      System.Xml.XmlElement root = doc.CreateElement(XmlNodeName);
      lock (classLock) {
        XmlHelper.AppendAttribute(doc, root, "cluster", this.Cluster);
        XmlHelper.AppendAttribute(doc, root, "mid", this.MessageId);
        XmlHelper.AppendAttribute(doc, root, "id", this.Id.ToString());
        XmlHelper.AppendAttribute(doc, root, "ct", this.ClientType.ToString());
        XmlHelper.AppendAttribute(doc, root, "name", this.Name);
        XmlHelper.AppendElementInnerText(doc, root, "destid", this.DestinationId.ToString());
        XmlHelper.AppendElementInnerText(doc, root, "destct", this.DestinationClientType.ToString());
        XmlHelper.AppendElementInnerText(doc, root, "command", this.Command.ToString());
        XmlNode argsnode = XmlHelper.AppendElement(doc, root, "args");
        foreach (KeyValuePair<string, string> arg in arguments) {
          XmlHelper.AppendElementInnerText(doc, argsnode, arg.Key, arg.Value);
        }
      }

      return root;
    }

    public virtual bool XmlRead(XmlNode node) {
      if (node.Name.ToLower().Equals(XmlNodeName)) {
        lock (classLock) {
          this.Cluster = StringUtil.NotNull(node.GetAttribute("cluster"));
          this.MessageId = StringUtil.NotNull(node.GetAttribute("mid"));
          this.Id = node.GetAttributeAsLong("id", 0);
          this.ClientType = node.GetAttributeAsEnum<Session.ClientType>("ct", Remote.Session.ClientType.Unknown);
          this.Name = StringUtil.NotNull(node.GetAttribute("name"));
          this.DestinationId = node.GetElementInnerTextAsLong("destid", 0);
          this.DestinationClientType = node.GetElementInnerTextAsEnum<Session.ClientType>("destct", Remote.Session.ClientType.Unknown);
          this.Command = node.GetElementInnerTextAsEnum<ClusterCmd>("command", ClusterCmd.Unknown);
          arguments.Clear();
          XmlNode argsnode = node.GetElement("args");
          if (argsnode != null && argsnode.HasChildNodes) {
            foreach (System.Xml.XmlNode arg in argsnode.ChildNodes) {
              arguments[arg.Name] = arg.InnerText;
            }
          }
        }
        return true;
      }
      return false;
    }
    #endregion
  }
}
