/*
 * A blacklist ACL entry. It denies a client whose address is in its host list, but only when the
 * entry applies to the client's host type, its client type and, for HTTP, the request path. When
 * the entry does not apply, it allows the client. AclItem.Create builds this class when an element
 * name matches XMLNODENAME.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Welronix.Collection;
using Welronix.Common.Collection;
using Welronix.Log;
using Welronix.Remote.Session;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Acl
{
  public class AclBlacklistItem : AclItem
  {
    #region Constructor

    public AclBlacklistItem()
      : base()
    { }

    /// <summary>
    /// Throws when XmlRead rejects the node, which happens when the node's lowercased name is not
    /// aclblacklistitem.
    /// </summary>
    public AclBlacklistItem(XmlNode node)
      : this()
    {
      if (!this.XmlRead(node))
        throw new Exception("Failed to read XmlNode!");
    }

    #endregion


    #region AclItem
    public override string DisplayName
    {
      get
      {
        return "BlackList";
      }
    }

    public override bool AllowClient(HostType clientHostType, ClientType clientType, string path, long routeid, IPAddress ipv4address, Logger log)
    {
      if (HasHostTypeAndClientType(clientHostType, clientType))
      {
        if (clientHostType != HostType.HTTP || IsInPaths(path))
        {
          List<Pair<string, DateTime>> expired;
          // IsInHosts also removes expired hosts from the list while it checks.
          return !IsInHosts(ipv4address, out expired);
        }
      }

      return true;
    }


    #region XmlReadWrite
    public static string XMLNODENAME = "aclblacklistitem";

    public override string XmlNodeName
    {
      get
      {
        return XMLNODENAME;
      }
    }
    #endregion


    public override string ToString()
    {
      return string.Format("BLACKLIST HostType={0} ClientType={1} Paths={2} Hosts={3} Enabled={4}", this.HostType, this.ClientTypes, this.PathsString("#"), this.HostsString("#"), this.Enabled);
    }

    #endregion
  }
}
