/*
 * Base class of ACL entries. Each item holds matching criteria: host type and client type flags, a
 * host list of addresses or ranges with expiry times, and HTTP path prefixes. Subclasses implement
 * AllowClient by combining the protected checks HasHostTypeAndClientType, IsInPaths and IsInHosts.
 * Items are written to and read from XML elements whose name selects the subclass in Create, and
 * Clone relies on that round trip.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Welronix.Checksum;
using Welronix.Collection;
using Welronix.Common.Collection;
using Welronix.Log;
using Welronix.Remote.Session;
using Welronix.Serialization;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Acl
{
  public abstract class AclItem : IXmlReadWrite, ICloneable
  {
  #region Properties

    public bool Enabled { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Unknown matches every host type in HasHostTypeAndClientType. Any other value must contain
    /// the request's host type among its flag bits.
    /// </summary>
    public HostType HostType { get; set; }
    /// <summary>
    /// Checked only for RT requests, and only when both this value and the request's client type
    /// are known.
    /// </summary>
    public ClientType ClientTypes { get; set; }
    public long RouteId { get; set; }
    
    //
    // hosts can be ipaddresses, ipaddress ranges,...
    //    127.0.0.1
    //    203.0.113.30-203.0.113.45
    //
    public ConcurrentList<Pair<string, DateTime>> Hosts { get; protected set; }

    //
    // paths can be file paths such as http clients' uri paths,...
    //    /rvdata/secret/
    //
    public ConcurrentList<string> Paths { get; protected set; }

    #endregion

    #region Abstract and virtual functions
    //
    // virtuals
    //
    public abstract string DisplayName { get; }
    public abstract bool AllowClient(HostType clientHostType, ClientType clientType, string path, long routeid, IPAddress ipv4Address, Logger log);

    #region XmlReadWrite
    public abstract string XmlNodeName { get; }
    #endregion
    #endregion

    #region Constructor
    protected AclItem()
    {
      this.Name = null;
      this.HostType = HostType.Unknown;
      this.ClientTypes = ClientType.Unknown;
      this.RouteId = 0;
      this.Hosts = new ConcurrentList<Pair<string,DateTime>>();
      this.Paths = new ConcurrentList<string>();
      this.Enabled = true;
    }

    #endregion

  #region Normal functions

    //
    // AllowClient: this one serves real needs (supplying only source tcp socket)
    //
    public bool AllowClient(HostType clientHostType, ClientType clientType, string path, long routeid, Socket ipv4socket, Logger log)
    {
      // The socket's RemoteEndPoint must be an IPEndPoint, or this call throws.
      return AllowClient(clientHostType, clientType, path, routeid, ((IPEndPoint)ipv4socket.RemoteEndPoint).Address, log);
    }

    /// <summary>
    /// Hashes the name, host type, client types, route id and hosts with their expiries, joined by
    /// '#'. Paths and Enabled are left out, so items that differ only in those share a checksum.
    /// Example: name office, HostType RT, ClientTypes Unknown and RouteId 0 give
    /// 'office#RT#Unknown#0#' followed by the hosts string.
    /// </summary>
    public virtual ulong GetChecksum()
    {
      return Sha256.GetUInt64HashCode(string.Format("{0}#{1}#{2}#{3}#{4}", StringUtil.NotNull(this.Name), this.HostType, this.ClientTypes, this.RouteId, this.HostsString("#")));
    }

    /// <summary>
    /// Writes each host as address[expiry], separated by the delimiter. The delimiter goes through
    /// AppendFormat, so any braces in it are read as format items.
    /// </summary>
    public string HostsString(string delimiter)
    {
      StringBuilder sb = new StringBuilder();
      foreach (Pair<string, DateTime> s in this.Hosts)
      {
        if (sb.Length > 0)
          sb.AppendFormat(delimiter);

        sb.AppendFormat("{0}[{1}]", s.First, StringUtil.ToDateTimeString(s.Second));
      }

      return sb.ToString();
    }

    /// <summary>
    /// The delimiter is added only after something has been written, so a leading empty path adds
    /// no delimiter.
    /// </summary>
    public string PathsString(string delimiter)
    {
      StringBuilder sb = new StringBuilder();
      foreach (string s in this.Paths)
      {
        if (sb.Length > 0)
          sb.AppendFormat(delimiter);

        sb.Append(string.Format("{0}", s));
      }

      return sb.ToString();
    }

    #region IsInClientHostType
    /// <summary>
    /// Example: an item with HTTP|RT (0x48) matches ht RT (0x40), because HasFlag needs every bit
    /// of ht. An ht of Unknown (0) matches any item. By the same rule, ClientTypes must contain all
    /// bits of the request's client type.
    /// </summary>
    protected bool HasHostTypeAndClientType(HostType ht, ClientType ct)
    {
      if (this.HostType != HostType.Unknown)
      {
        if (!this.HostType.HasFlag(ht))
          return false;
      }

      if (ht == HostType.RT && ct != ClientType.Unknown && this.ClientTypes != ClientType.Unknown)
      {
        if (!ClientTypes.HasFlag(ct))
          return false;
      }

      return true;
    }

    #endregion

    #region IsInHost
    /// <summary>
    /// Returns true at the first live host whose text equals the address, or whose range contains
    /// it. Hosts with an expiry at or before now are skipped, returned through expired, and removed
    /// after the loop. A match ends the loop early, so expired hosts after it stay until a later
    /// call.
    /// </summary>
    protected bool IsInHosts(IPAddress ipv4address, out List<Pair<string, DateTime>> expired)
    {
      bool found = false;

      expired = null;
      foreach (Pair<string, DateTime> host in this.Hosts)
      {
        if (host.Second <= DateTime.Now)
        {
          if (expired == null)
            expired = new List<Pair<string, DateTime>>();

          expired.Add(host);
          continue;
        }

        if (host.First.Contains("-"))
        {
          string[] hostRange = host.First.Split('-');
          if (hostRange.Length != 2)
            throw new Exception("Range is unreadable, range=" + host.First);

          IPAddress start = IPAddress.Parse(hostRange[0].Trim());
          IPAddress end = IPAddress.Parse(hostRange[1].Trim());

          if (TCPUtil.IsInRange(ipv4address, start, end))
          {
            found = true;
            break;
          }

          continue;
        }

        // A single address must match the IPAddress text exactly, so surrounding spaces or a
        // different IPv6 notation do not match.
        if (host.First.Equals(ipv4address.ToString()))
        {
          found = true;
          break;
        }
      }

      if (expired != null)
      {
        foreach (Pair<string, DateTime> host in expired)
          this.Hosts.Remove(host);
      }

      return found;
    }
    #endregion

    #region IsInPath
    /// <summary>
    /// Only HTTP items use their paths, so a non-HTTP item or an empty Paths list gives false. The
    /// test is a case-insensitive prefix match: /rvdata/secret/ matches /RVDATA/Secret/a.txt. path
    /// must be non-null whenever Paths has entries.
    /// </summary>
    protected bool IsInPaths(string path)
    {
      if (this.HostType != HostType.HTTP)
        return false;

      foreach (string ts in this.Paths)
      {
        if (path.StartsWith(ts, StringComparison.CurrentCultureIgnoreCase))
          return true;
      }

      return false;
    }
    #endregion

  #endregion

    #region IXmlReadWrite
    /// <summary>
    /// Expiry is stored as a Windows file time, and each path as Base64 of its UTF-8 bytes; XmlRead
    /// reverses both.
    /// </summary>
    public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
    {
      XmlElement aclItem = doc.CreateElement(this.XmlNodeName);

      XmlHelper.AppendElementInnerText(doc, aclItem, "name", StringUtil.NotNull(this.Name));
      XmlHelper.AppendElementInnerText(doc, aclItem, "enabled", this.Enabled.ToString());
      XmlHelper.AppendElementInnerText(doc, aclItem, "routeid", this.RouteId.ToString());
      XmlHelper.AppendElementInnerText(doc, aclItem, "hosttype", this.HostType.ToString());
      XmlHelper.AppendElementInnerText(doc, aclItem, "clienttypes", this.ClientTypes.ToString());

      {
        XmlNode hosts = XmlHelper.AppendElement(doc, aclItem, "hosts");
        foreach (Pair<string, DateTime> host in this.Hosts)
        {
          XmlNode node = XmlHelper.AppendElement(doc, hosts, "host");
          XmlHelper.AppendElementInnerText(doc, node, "address", host.First);
          XmlHelper.AppendElementInnerText(doc, node, "expires", host.Second.ToFileTime().ToString());
        }
      }
      {
        XmlNode paths = XmlHelper.AppendElement(doc, aclItem, "paths");
        foreach (string path in this.Paths)
          XmlHelper.AppendElementInnerText(doc, paths, "path", SerializeHelper.ToBase64UTF8(path));
      }

      return aclItem;
    }

    /// <summary>
    /// Returns false and changes nothing when the node's lowercased name differs from XmlNodeName.
    /// Otherwise it reads each field with its default (enabled true, route id 0, types Unknown) and
    /// replaces Hosts and Paths with the entries the node lists.
    /// </summary>
    public bool XmlRead(XmlNode node)
    {
      if (node.Name.ToLower().Equals(this.XmlNodeName))
      {
        this.Name = XmlHelper.GetElementInnerText(node, "name");
        this.Enabled = XmlHelper.GetElementInnerTextAsBool(node, "enabled", true);
        this.RouteId = XmlHelper.GetElementInnerTextAsLong(node, "routeid", 0);
        this.HostType = XmlHelper.GetElementInnerTextAsEnum<HostType>(node, "hosttype", HostType.Unknown);
        this.ClientTypes = XmlHelper.GetElementInnerTextAsEnum<ClientType>(node, "clienttypes", ClientType.Unknown);

        XmlNodeList hosts = node.SelectNodes("hosts/host");
        if (hosts != null)
        {
          this.Hosts.Clear();
          foreach (XmlNode item in hosts)
          {
            this.Hosts.Add(new Pair<string, DateTime>(
              XmlHelper.GetElementInnerText(item, "address"),
              DateTime.FromFileTime(XmlHelper.GetElementInnerTextAsLong(item, "expires", long.MaxValue))));
          }
        }

        XmlNodeList paths = node.SelectNodes("paths/path");
        if (paths != null)
        {
          this.Paths.Clear();
          foreach (XmlNode item in paths)
            this.Paths.Add(SerializeHelper.FromBase64UTF8(StringUtil.NotNull(item.InnerText)));
        }
          
        return true;
      }

      return false;
    }
    #endregion

    #region static Creators
    public static AclItem Create(XmlNode node)
    {
      AclItem item = AclItem.Create(node.Name);
      if (!item.XmlRead(node))
        throw new Exception("Failed to read XmlNode!");

      return item;
    }

    /// <summary>
    /// Compares the lowercased name with each subclass's XMLNODENAME and throws for any other name.
    /// </summary>
    public static AclItem Create(string nodename)
    {
      string n = nodename.ToLower();
      if (n.Equals(AclBlacklistItem.XMLNODENAME))
        return new AclBlacklistItem();
      else if (n.Equals(AclWhitelistItem.XMLNODENAME))
        return new AclWhitelistItem();

      throw new Exception("Unknown aclitem type: " + n);
    }

    /// <summary>
    /// Case-insensitive match against the DisplayName values BlackList and WhiteList.
    /// </summary>
    public static AclItem CreateByDisplayName(string displayname)
    {
      string n = displayname.ToLower();
      if (n.Equals("blacklist"))
        return new AclBlacklistItem();
      else if (n.Equals("whitelist"))
        return new AclWhitelistItem();

      throw new Exception("Unknown aclitem type: " + n);
    }

    #endregion

    #region ICloneable
    /// <summary>
    /// The round trip copies every field that XmlWrite writes, so the clone gets its own Hosts and
    /// Paths lists.
    /// </summary>
    public virtual object Clone()
    {
      // use xml for deepcopy...
      return AclItem.Create(this.XmlWrite(new XmlDocument(), XmlWriteType.Internal));
    }
    #endregion
  }
}
