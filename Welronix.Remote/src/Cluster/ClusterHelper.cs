using System;
using System.Text;
using System.Xml;
using Welronix.Util;
using System.Collections.Generic;
using Welronix.Common;
using Welronix.Xml;
using Welronix.Remote.Cluster;
using System.Security;
using System.Security.Permissions;

namespace Welronix.Remote.Cluster
{
  public class ClusterHelper
  {
    /// <summary>
    /// Parses the header attributes of a broadcast. It returns null when cmt or ct fail to parse,
    /// the root is not "welronix", or anything throws. The out values read up to that point remain
    /// set.
    /// </summary>
    public static string GetClusterName(XmlNode node, out ClusterMessageType cmt, out Welronix.Remote.Session.ClientType ct, out String iname) {
      cmt = ClusterMessageType.Unknown;
      ct = Remote.Session.ClientType.Unknown;
      iname = null;
      string cluster = null;
      try {
        if (!Enum.TryParse<ClusterMessageType>(node.GetAttribute("cmt"), true, out cmt)) {
          return null;
        }
        if (!Enum.TryParse<Welronix.Remote.Session.ClientType>(node.GetAttribute("ct"), true, out ct)) {
          return null;
        }
        // Compares using the current culture, while the enum parses above ignore case without
        // regard to culture.
        if (node.Name.Equals("welronix", StringComparison.CurrentCultureIgnoreCase)) {
          cluster = node.GetAttribute("cluster", (string)null);
          iname = node.GetElementInnerText("instance", "");
        }
      }
      catch (Exception) {
        // return null
      }

      return cluster;
    }

    /// <summary>
    /// Create a command message to be sent by the cluster service.
    /// </summary>
    public static string GetClusterCommandBroadcastXML(
          string clusterName,
          string messageId,
          string instanceName, long instanceId, Remote.Session.ClientType instanceCT,
          long destinationInstanceId, Remote.Session.ClientType destinationCT,
          ClusterCmd cmd,
          Dictionary<string, string> args) {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("<welronix cluster=\"{0}\" cmt=\"{1}\" ct=\"{2}\">", SecurityElement.Escape(clusterName), ClusterMessageType.Command.ToString(), instanceCT.ToString());
      // Instance names are lower-cased on the way out, so readers receive the lower-case form.
      sb.AppendFormat("<instance>{0}</instance>", SecurityElement.Escape(instanceName.ToLower()));
      sb.AppendFormat("<msgid>{0}</msgid>", SecurityElement.Escape(messageId));
      sb.AppendFormat("<id>{0}</id>", instanceId);
      sb.AppendFormat("<destid>{0}</destid>", destinationInstanceId);
      sb.AppendFormat("<destct>{0}</destct>", destinationCT.ToString());
      sb.AppendFormat("<cmd>{0}</cmd>", cmd.ToString());
      sb.Append("<args>");
      // Throws if args is null. Keys are encoded into valid element names, and readers get back
      // the encoded names, not the original keys.
      foreach (KeyValuePair<string, string> kvArg in args) {
        // Values are escaped, and so are the cluster, instance name and message id.
        sb.AppendFormat("<{0}>{1}</{0}>", XmlConvert.EncodeLocalName(kvArg.Key), SecurityElement.Escape(kvArg.Value));
      }
      sb.Append("</args>");
      sb.AppendFormat("</welronix>");

      return sb.ToString();
    }

    /// <summary>
    /// Create a message to be sent out by the cluster service.
    /// </summary>
    public static string GetClusterMessageBroadcastXML(
          string clusterName,
          string instanceName, long instanceId, Remote.Session.ClientType instanceCT,
          string domain, long id, string message, string infotype,
          long created) {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("<welronix cluster=\"{0}\" cmt=\"{1}\" ct=\"{2}\">", SecurityElement.Escape(clusterName), ClusterMessageType.Message.ToString(), instanceCT.ToString());
      sb.AppendFormat("<instance>{0}</instance>", SecurityElement.Escape(instanceName.ToLower()));
      sb.AppendFormat("<id>{0}</id>", instanceId);
      sb.AppendFormat("<domain>{0}</domain>", SecurityElement.Escape(domain));
      // The numeric id goes in msgid. The sending instance's id goes in id.
      sb.AppendFormat("<msgid>{0}</msgid>", id);
      sb.AppendFormat("<infotype>{0}</infotype>", SecurityElement.Escape(infotype));
      sb.AppendFormat("<message>{0}</message>", SecurityElement.Escape(message));
      sb.AppendFormat("<created>{0}</created>", created);
      sb.AppendFormat("</welronix>");

      return sb.ToString();
    }

    public static bool IsCommandValidForSending(ClusterCommand cmd) {
      if (!cmd.Valid()) {
        return false;
      }

      // Commands sent out-of-session have source set == destination as a special 
      // case, it is the session handler client that needs to server as the source.
      if (cmd.Id == cmd.DestinationId) {
        return false;
      }

      return true;
    }
  }
}
