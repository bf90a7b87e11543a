/*
 * Represents an informational text message from a cluster node, with its domain, info type,
 * message number and creation time. It is built from values, from the broadcast layout that
 * ClusterHelper.GetClusterMessageBroadcastXML produces, or from the stored layout written by
 * XmlWrite and read by XmlRead. The XmlNode constructor chooses the layout by root name. classLock
 * guards field updates during reads and writes.
 */
using Welronix.Common;
using Welronix.Util;
using Welronix.Xml;
using System;
using System.Xml;

namespace Welronix.Remote.Cluster
{
  /// <summary>
  /// A text message from a node. Like a command, it can be read from the broadcast "welronix" form
  /// or the stored "message" form.
  /// </summary>
  public class ClusterMessage : IXmlReadWrite
  {
    public string Cluster { get; protected set; }
    public long InstanceId { get; protected set; }
    public string InstanceName { get; protected set; }
    public Session.ClientType ClientType { get; protected set; }
    /// <summary>
    /// A number supplied by the sender, unlike the GUID string used for commands; Valid does not
    /// check it.
    /// </summary>
    public long MessageId { get; protected set; }
    public DateTime Created { get; protected set; }
    public string Domain { get; protected set; }
    public string Message { get; protected set; }
    public string InfoType { get; protected set; }

    protected object classLock = new object();

    public ClusterMessage(
        string cluster,
        Session.ClientType sourceClientType, string sourceInstanceName, long sourceId, 
        long messageId,
        DateTime created,
        string domain,
        string message,
        string infotype) {
      this.Cluster = cluster;

      ClientType = sourceClientType;
      InstanceName = sourceInstanceName;
      InstanceId = sourceId;
      MessageId = messageId;
      Created = created;
      Domain = domain;
      Message = message;
      InfoType = infotype;
    }

    /// <summary>
    /// Only an exact-case message root takes the stored path. Any other root goes to the broadcast
    /// reader, which throws when the header does not parse.
    /// </summary>
    public ClusterMessage(XmlNode node) {
      if (node.Name.Equals(XMLNODENAME)) {
        XmlRead(node);
      }
      else {
        XmlReadBroadcast(node);
      }
    }

    /// <summary>
    /// Requires a non-empty cluster and instance name and a positive instance id.
    /// </summary>
    public bool Valid() {
      return this.Cluster.HasContent() && InstanceName.HasContent() && InstanceId > 0;
    }

    /// <summary>
    /// Only the source type, cluster and instance id appear, as in Message:T@redis[7] with T the
    /// client type; the text itself is left out.
    /// </summary>
    public override string ToString() {
      return String.Format("Message:{0}@{1}[{2}]",
        ClientType.ToString(),
        StringUtil.NotNull(this.Cluster), 
        InstanceId);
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
         * <welronix cluster="redis" ct="CONTROLLER" cmt="MESSAGE">
         * <instance>controller-1</instance>
         * <domain>Cluster</domain>
         * <id>14678493103063072</id>
         * <msgid>49</msgid>
         * <infotype>Debug</infotype>
         * <message>test</message>
         */

        ClientType = ct;
        // The node's id comes from the id child, while msgid holds the message number.
        InstanceId = node.GetElementInnerTextAsLong("id", 0);
        InstanceName = iname;
        Domain = node.GetElementInnerText("domain", "");
        MessageId = node.GetElementInnerTextAsLong("msgid", 0);
        InfoType = node.GetElementInnerText("infotype", "");
        Message = node.GetElementInnerText("message", "");
        // created is a file time; a broadcast without it reads as 0, the file-time epoch in local
        // time.
        Created = System.DateTime.FromFileTime(node.GetElementInnerTextAsLong("created", 0));
      }
    }

    #region IXmlReadWrite 
    public static string XMLNODENAME = "message";

    public virtual string XmlNodeName {
      get { return XMLNODENAME; }
    }

    /// <summary>
    /// Stored layout: every field except the text goes into a root attribute, and the text goes
    /// into a message child element.
    /// </summary>
    public virtual System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt) {
      System.Xml.XmlElement root = doc.CreateElement(XmlNodeName);
      lock (classLock) {

        XmlHelper.AppendAttribute(doc, root, "cluster", this.Cluster);
        XmlHelper.AppendAttribute(doc, root, "id", this.InstanceId.ToString());
        XmlHelper.AppendAttribute(doc, root, "ct", this.ClientType.ToString());
        XmlHelper.AppendAttribute(doc, root, "name", this.InstanceName);
        XmlHelper.AppendAttribute(doc, root, "mid", this.MessageId);
        // Written through the DateTime overload of AppendAttribute and read back by
        // GetAttributeAsDateTime in XmlRead, unlike the file-time number of the broadcast form.
        XmlHelper.AppendAttribute(doc, root, "created", Created);
        XmlHelper.AppendAttribute(doc, root, "domain", StringUtil.NotNull(this.Domain));
        // InfoType can be null for messages built through the constructor; it is written as an
        // empty string then.
        XmlHelper.AppendAttribute(doc, root, "infotype", StringUtil.NotNull(this.InfoType));
        XmlHelper.AppendElementInnerText(doc, root, "message", StringUtil.NotNull(this.Message));
      }
      return root;
    }

    public virtual bool XmlRead(XmlNode node) {
      // Returns false and leaves every field unchanged when the lowercased element name is not
      // message.
      if (node.Name.ToLower().Equals(XmlNodeName)) {
        lock (classLock) {
          this.Cluster = StringUtil.NotNull(node.GetAttribute("cluster"));
          this.InstanceId = node.GetAttributeAsLong("id", 0);
          this.ClientType = node.GetAttributeAsEnum<Session.ClientType>("ct", Remote.Session.ClientType.Unknown);
          this.InstanceName = StringUtil.NotNull(node.GetAttribute("name"));
          this.MessageId = node.GetAttributeAsLong("mid", 0);
          // Falls back to DateTime.MinValue, whereas the broadcast path falls back to the
          // file-time epoch.
          this.Created = node.GetAttributeAsDateTime("created", DateTime.MinValue);
          this.Domain = node.GetAttribute("domain", "");
          this.InfoType = node.GetAttribute("infotype", "");
          this.Message = node.GetElementInnerText("message","");
        }
        return true;
      }
      return false;
    }
    #endregion
  }
}
