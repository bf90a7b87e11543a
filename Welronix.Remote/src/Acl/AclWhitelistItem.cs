/*
 * A whitelist ACL entry. When it applies to the client's host type, client type and, for HTTP,
 * request path, it allows only addresses found in its host list. When it does not apply, it
 * allows. AclItem.Create builds it from an element named XMLNODENAME.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Welronix.Collection;
using Welronix.Common.Collection;
using Welronix.Log;
using Welronix.Remote.Session;
using Welronix.Util;
using Welronix.Xml;


namespace Welronix.Remote.Acl
{
  public class AclWhitelistItem : AclItem
  {
    #region Constructor

    public AclWhitelistItem()
      : base()
    {  }

    #endregion


    #region AclItem
    public override string DisplayName
    {
      get
      {
        return "WhiteList";
      }
    }

    public override bool AllowClient(HostType clientHostType, ClientType clientType, string path, long routeid, IPAddress ipv4address, Logger log)
    {
      if (HasHostTypeAndClientType(clientHostType, clientType))
      {
        if (clientHostType != HostType.HTTP || IsInPaths(path))
        {
          List<Pair<string, DateTime>> expired;
          // An applicable entry with no live hosts denies everyone, because IsInHosts then returns
          // false. Expired hosts are removed during this check.
          return IsInHosts(ipv4address, out expired);
        }
      }

      return true;
    }


    #region XmlReadWrite
    public static string XMLNODENAME = "aclwhitelistitem";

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
      return string.Format("WHITELIST HostType={0} ClientType={1} Paths={2} Hosts={3} Enabled={4}", this.HostType, this.ClientTypes, this.PathsString("#"), this.HostsString("#"), this.Enabled);
    }

    #endregion


  }
}
