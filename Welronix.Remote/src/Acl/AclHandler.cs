/*
 * Holds the active ACL and decides whether a client may connect. Items are kept in a concurrent
 * dictionary keyed by HostType, and each value is a list of items. ReadSettings rebuilds the ACL
 * from the WhiteList and BlackList settings sections, and AddList adds items directly. Both
 * IsClientAllowed overloads take the list for the request's host type and ask each enabled item
 * through AllowClient. A client passes only if none of those items refuses it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using Welronix.Collection;
using Welronix.Common.Collection;
using Welronix.Log;
using Welronix.Remote.Session;
using Welronix.Util;

namespace Welronix.Remote.Acl
{
  public class AclHandler
  {
    /// <summary>
    /// Each key holds the items whose HostType equals it exactly. A combined value such as HTTP|RT,
    /// or Unknown, is a key of its own, so a lookup by a single host type does not see those items.
    /// </summary>
    readonly ConcurrentDictionary<HostType, ConcurrentList<AclItem>> _acl = new ConcurrentDictionary<HostType, ConcurrentList<AclItem>>();

    public AclHandler()
    {}

    public void ReadSettings(Settings settings, Logger log)
    {
      try
      {
        // Reloads from settings. A failure partway through a list leaves only the items of that list
        // added before it; a white list failure does not stop the black list from loading.
        Log(log, LogType.Trace, "AclHandler.ReadSettings", "Reading acl settings");

        // The old ACL is dropped first, so a failed read leaves a partial ACL rather than the
        // previous one.
        _acl.Clear();

        try
        {
          ReadAclSettings(_acl, "WhiteList", typeof(AclWhitelistItem), settings, log);
        }
        catch(Exception ex)
        {
          Log(log, LogType.Fatal, "AclHandler.ReadSettings", ex.ToString());
        }
        ReadAclSettings(_acl, "BlackList", typeof(AclBlacklistItem), settings, log);
      }
      catch(Exception ex)
      {
        Log(log, LogType.Fatal, "AclHandler.ReadSettings", ex.ToString());
      }
    }

    void ReadAclSettings(ConcurrentDictionary<HostType, ConcurrentList<AclItem>> acl, string name, Type itemType, Settings settings, Logger log)
    {
      string[] aclItems = settings[name].GetSubKeys();
      if (aclItems != null)
      {
        foreach (string aclName in aclItems)
        {
          Settings hostAliases = settings[name][aclName];

          // Disabled entries are not loaded at all.
          bool enabled = hostAliases.GetBool("Enabled");
          if (enabled)
          {
            AclItem item = Activator.CreateInstance(itemType) as AclItem;

            item.Name = aclName;
            // Parsed case-insensitively. An unknown name throws, which ends the reading of this
            // list in ReadSettings.
            item.HostType = (HostType)Enum.Parse(typeof(HostType), hostAliases.GetString("HostType", HostType.RT.ToString(), true), true);

            string hosts = hostAliases.GetString("Hosts", "", true);
            if (StringUtil.HasContent(hosts))
            {
              foreach (string host in hosts.Split(';'))
                item.Hosts.Add(new Welronix.Collection.Pair<string, DateTime>(host, DateTime.MaxValue));
            }

            string clientTypeString = hostAliases.GetString("ClientType", "", true);
            // Parsed case-sensitively, unlike HostType. An empty value gives Unknown, which turns
            // off client type filtering for the item.
            item.ClientTypes = (ClientType)(StringUtil.HasContent(clientTypeString) ? Enum.Parse(typeof(ClientType), clientTypeString) : ClientType.Unknown);

            Log(log, LogType.Trace, "AclHandler.ReadAclSettings", "Setting global " + name + ", name=" + aclName + " HostType=" + item.HostType + " Hosts=" + hosts + " ClientTypes=" + item.ClientTypes);

            // Paths are not read from settings, so an HTTP item loaded here applies to no HTTP
            // request.
            AddAclItem(item);
          }
        }
      }
    }


    #region Print Acl
    /// <summary>
    /// Unlike Log, this needs a non-null logger.
    /// </summary>
    public void PrintAcl(Logger log)
    {
      log.Info("AclHandler.PrintAcl", "--------- BEGIN ACL ---------");
      foreach (KeyValuePair<HostType, ConcurrentList<AclItem>> pair in _acl)
      {
        foreach (AclItem item in pair.Value)
          log.Info("AclHandler.PrintAcl", item.ToString());
      }
      log.Info("AclHandler.PrintAcl", "--------- END ACL ---------");
    }
    #endregion

    #region Log
    /// <summary>
    /// A null logger makes this a no-op.
    /// </summary>
    public static void Log(Logger log, LogType lt, string logid, string message)
    {
      if (log != null)
        log.Write(new LogRow(DateTime.Now, lt, logid, message));
    }

    #endregion

    #region _acl handling

    /// <summary>
    /// A nameless item throws ArgumentException, which ends the reading of the current settings
    /// list.
    /// </summary>
    void AddAclItem(AclItem item)
    {
      if (!StringUtil.HasContent(item.Name))
        throw new ArgumentException(string.Format("ACL lacks name, item={0}", item));

      ConcurrentList<AclItem> items;
      if (!_acl.TryGetValue(item.HostType, out items))
      {
        items = new ConcurrentList<AclItem>();
        _acl[item.HostType] = items;
      }
      items.Add(item);
    }


    public void AddList(IList<AclItem> items, bool clear)
    {
      // With clear false, items are appended to what is there, and duplicates are kept.
      if (clear)
        _acl.Clear();

      foreach (AclItem item in items)
        AddAclItem(item);
    }

    /// <summary>
    /// Allows only if no enabled item under ht refuses, so item order does not change the answer. A
    /// host type with no items allows everyone. Any exception, such as a remote endpoint that is
    /// not an IPEndPoint, is logged as Fatal and the client is denied.
    /// </summary>
    public bool IsClientAllowed(HostType ht, bool allowBlockingLocalhost, ClientType ct, long routeid, Socket srcSocket, byte[] recvBuffer, Logger log)
    {
      try
      {
        if (!allowBlockingLocalhost)
        {
          string ipv4address = ((System.Net.IPEndPoint)srcSocket.RemoteEndPoint).Address.ToString();
          if (ipv4address == "127.0.0.1" || ipv4address == "::1")
            return true;
        }

        ConcurrentList<AclItem> items;
        if (_acl.TryGetValue(ht, out items))
        {
          foreach (AclItem item in items)
          {
            if (item.Enabled)
            {
              bool r = item.AllowClient(ht, ct, null, routeid, srcSocket, log);
              if (!r)
               return false;
            }
          }
        }
        return true;
      }
      catch (Exception ex)
      {
        Log(log, LogType.Fatal, "AclHandler.IsClientAllowed", ex.ToString());
      }
      return false;
    }


    /// <summary>
    /// Same rules as the socket overload, but with an explicit address and a request path, which
    /// HTTP items test against their path prefixes.
    /// </summary>
    public bool IsClientAllowed(HostType ht, bool allowBlockingLocalhost, ClientType ct, string path, long routeid, System.Net.IPAddress ipv4Address, Logger log)
    {
      try
      {
        if (!allowBlockingLocalhost)
        {
          string ipv4address = ipv4Address.ToString();
          if (ipv4address == "127.0.0.1" || ipv4address == "::1")
            return true;
        }

        ConcurrentList<AclItem> items;
        if (_acl.TryGetValue(ht, out items))
        {
          foreach (AclItem item in items)
          {
            if (item.Enabled)
            {
              bool r = item.AllowClient(ht, ct, path, routeid, ipv4Address, log);
              if (!r)
                return false;
            }
          }
        }
        return true;
      }
      catch (Exception ex)
      {
        Log(log, LogType.Fatal, "AclHandler.IsClientAllowed", ex.ToString());
      }
      return false;
    }

    #endregion

  }
}
