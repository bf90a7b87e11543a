/*
 * Defines the package model shared by Package, Policy and GenericPackage: flags, error action,
 * category and a list of DynamicMatch conditions, serialized as XML attributes and a "conditions"
 * child. GenericPackage adds a set of DeploymentNode targets, an RSet of data and a per-profile
 * cache of packages. Reading goes through the XmlNode constructors, which call XmlRead down the
 * chain so each level reads its own attributes after its base has. Changes to the lists, the data
 * set and the cache take a lock on the collection itself, and NodeList and GetNodes hand out new
 * lists rather than the live one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welronix.Util;
using System.Xml;
using Welronix.Xml;
using System.Collections;
using Welronix.RSet;
using Welronix.Remote.User;
using Welronix.Remote.Device;
using Welronix.Collection;
using Welronix.Log;

namespace Welronix.Remote.Deploy
{

  public abstract class PackageBase : DirectoryNode, IPackageBase
  {

    public string Category
    {
      get;
      set;
    }
    [WelronixAttribute(WelronixAttributeFlag.Search)]
    public string Description
    {
      get;
      set;
    }
    public PackageFlag Flags
    {
      get;
      set;
    }
    public ErrorAction OnError
    {
      get;
      set;
    }

    /// <summary>
    /// Guarded by lock(conditions); ClonePackageBase and Update copy entries from another package's
    /// list into this one.
    /// </summary>
    protected List<DynamicMatch> conditions = new List<DynamicMatch>();


    #region constructors
    protected PackageBase()
    { }

    /// <summary>
    /// XmlRead dispatches to the most derived override; if that leaves meta unset, a Metadata is
    /// built from NodeId and the element name.
    /// </summary>
    protected PackageBase(XmlNode node)
    {
      if (!XmlRead(node))
      {
        throw new Exception("Failed to read XmlNode!");
      }
      if (this.meta == null)
      {
        meta = new Metadata(NodeId, XmlNodeName);
      }
    }

    /// <summary>
    /// Sets the defaults a new package starts from; GenericPackage(string) calls it, while the
    /// XmlNode constructors don't.
    /// </summary>
    protected void Init()
    {
      StorageId = 0;
      Category = "default";
      Description = "";
      Flags = PackageFlag.None;
      OnError = ErrorAction.AbortDep;
    }
    public static PackageBase Create(XmlNode node)
    {
      PackageBase p;
      // The lowercased element name picks the concrete type: "gpackage" yields a GenericPackage,
      // the Package and Policy names yield those types, and any other name returns null rather
      // than throwing.
      string nodename = node.Name.ToLower();
      if (nodename == Package.XMLNODENAME)
      {
        p = new Package(node);
      }
      else if (nodename == Policy.XMLNODENAME)
      {
        p = new Policy(node);
      }
      else if (nodename == GenericPackage.XMLNODENAME)
      {
        p = new GenericPackage(node);
      }
      else
      {
        p = null;
      }
      return p;
    }
    #endregion
    #region public methods
    [Obsolete]
    public bool AutoArchive
    {
      get
      {
        return HasFlag(PackageFlag.AutoArchive);
      }
      set
      {
        if (value)
        {
          AddFlag(PackageFlag.AutoArchive);
        }
        else
        {
          RemoveFlag(PackageFlag.AutoArchive);
        }
      }
    }

    [Obsolete]
    public bool ReadOnly
    {
      get
      {
        return HasFlag(PackageFlag.ReadOnly);
      }
      set
      {
        if (value)
        {
          AddFlag(PackageFlag.ReadOnly);
        }
        else
        {
          RemoveFlag(PackageFlag.ReadOnly);
        }
      }
    }

    public bool HasFlag(PackageFlag f)
    {
      // True when any bit of f is set, not all of them: with f = ReadOnly|AutoArchive and only
      // ReadOnly set, this returns true.
      return ((Flags & f) > 0);
    }

    public void AddFlag(PackageFlag f)
    {
      // Compares against f as a whole, so a combined f is OR-ed in unless every one of its bits is
      // already present.
      if ((Flags & f) != f)
      {
        Flags |= f;
      }
    }
    public void SetFlag(PackageFlag f, bool set)
    {
      if (set)
        this.AddFlag(f);
      else
        this.RemoveFlag(f);
    }
    public void RemoveFlag(PackageFlag f)
    {
      // Because HasFlag passes on any shared bit, every bit of a combined f is cleared even if
      // only one of them was set.
      if (HasFlag(f))
      {
        Flags &= ~f;
      }
    }

    /// <summary>
    /// Appends to the current list without clearing it; call ClearConditions first to replace the
    /// conditions.
    /// </summary>
    public void SetConditions(IEnumerable<DynamicMatch> list)
    {
      foreach (DynamicMatch dm in list)
      {
        this.AddCondition(dm);
      }
    }
    public void AddCondition(DynamicMatch dm)
    {
      lock (conditions)
      {
        conditions.Add(dm);
      }
    }
    public void ClearConditions()
    {
      lock (conditions)
      {
        conditions.Clear();
      }
    }

    /// <summary>
    /// Builds a standalone &lt;conditions&gt; fragment as a string, each condition written in its
    /// All form whatever write type the package uses elsewhere.
    /// </summary>
    public string XmlWriteConditions()
    {
      StringBuilder sb = new StringBuilder();
      XmlDocument doc = new XmlDocument();
      sb.Append("<conditions>");
      lock (conditions)
      {
        foreach (DynamicMatch dm in conditions)
        {
          sb.Append(dm.XmlWrite(doc, XmlWriteType.All).OuterXml);
        }
      }
      sb.Append("</conditions>");
      return sb.ToString();
    }

    /// <summary>
    /// Writes only id, name and the lowercased error action; overrides append their own content to
    /// this element.
    /// </summary>
    public virtual XmlNode XmlWriteToTarget(XmlDocument doc, IDevice device, IUser user)
    {
      XmlElement xml = doc.CreateElement(this.XmlNodeName);
      XmlHelper.AppendAttribute(doc, xml, "id", this.Id);
      XmlHelper.AppendAttribute(doc, xml, "name", this.Name);
      XmlHelper.AppendAttribute(doc, xml, "onerror", this.OnError.ToString().ToLower());
      return xml;
    }

    /// <summary>
    /// Conditions are AND-ed: the first one whose Test fails ends the loop with false, and a null
    /// or empty list passes.
    /// </summary>
    protected virtual bool TestConditions(List<DynamicMatch> conditions, IDevice device, IUser user)
    {
      if (conditions != null && conditions.Count > 0)
      {
        foreach (DynamicMatch dm in conditions)
        {
          if (!dm.Test(device, user, false))
            return false;
        }
      }
      return true;
    }

    #endregion

    #region public overrides
    public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
    {

      XmlNode xml = base.XmlWrite(doc, wt);
      XmlHelper.AppendAttribute(doc, xml, "category", Category);
      XmlHelper.AppendAttribute(doc, xml, "description", Description);
      // Basic writes mark loadstate as None and every other write type as Full; XmlRead sets
      // loadState from this attribute.
      XmlHelper.AppendAttribute(doc, xml, "loadstate", (wt == XmlWriteType.Basic ? LoadState.None : LoadState.Full).ToString());
      XmlHelper.AppendAttribute(doc, xml, "onerror", OnError.ToString());
      XmlHelper.AppendAttribute(doc, xml, "flags", Flags.ToString());
      // These two attributes repeat bits already in flags; XmlRead restores Flags only from the
      // flags attribute.
      XmlHelper.AppendAttribute(doc, xml, "readonly", HasFlag(PackageFlag.ReadOnly).ToString());
      XmlHelper.AppendAttribute(doc, xml, "autoarchive", HasFlag(PackageFlag.AutoArchive).ToString());

      XmlNode ch = XmlHelper.AppendElement(doc, xml, "conditions");
      lock (conditions)
      {
        foreach (DynamicMatch dm in conditions)
        {
          ch.AppendChild(dm.XmlWrite(doc, wt));
        }
      }
      return xml;
    }

    public override bool XmlRead(XmlNode node)
    {
      if (base.XmlRead(node))
      {

        // prefer not to set on null defaults
        this.Category = XmlHelper.GetAttribute(node, "category", Category);
        this.Description = XmlHelper.GetAttribute(node, "description", Description);
        this.loadState = XmlHelper.GetAttributeAsEnum<LoadState>(node, "loadstate", loadState);
        // Unlike the other attributes, a missing onerror resets OnError to AbortDep instead of
        // keeping its current value.
        this.OnError = XmlHelper.GetAttributeAsEnum<ErrorAction>(node, "onerror", ErrorAction.AbortDep);

        this.Flags = XmlHelper.GetAttributeAsEnum<PackageFlag>(node, "flags", Flags);
        lock (conditions)
        {
          // Conditions are replaced, not merged, and each child element of <conditions> becomes
          // one DynamicMatch.
          this.conditions.Clear();
          XmlNode ch = XmlHelper.GetElement(node, "conditions");
          if (ch != null && ch.HasChildNodes)
          {
            foreach (XmlNode c in ch.ChildNodes)
            {
              conditions.Add(new DynamicMatch(c));
            }
          }
        }
        return true;
      }
      return false;
    }
    #endregion

    #region clones
    /// <summary>
    /// Fills o's base and package fields and returns o; the conditions are appended to whatever o's
    /// list already holds.
    /// </summary>
    protected PackageBase ClonePackageBase(PackageBase o)
    {
      CloneBase(o);
      o.Category = this.Category;
      o.Description = this.Description;
      o.OnError = this.OnError;
      o.Flags = this.Flags;
      lock (conditions)
      {
        if (conditions.Count > 0)
        {
          o.conditions.AddRange((IEnumerable<DynamicMatch>)conditions);
        }
      }
      return o;
    }

    /// <summary>
    /// Takes name, archived, the package fields, the conditions and a clone of meta from p; the
    /// other DirectoryNode fields, such as id, stay as they are.
    /// </summary>
    public void Update(PackageBase p)
    {
      this.name = p.name;
      this.archived = p.archived;

      this.Category = p.Category;
      this.Description = p.Description;
      this.OnError = p.OnError;
      this.Flags = p.Flags;
      lock (this.conditions)
      {
        this.conditions.Clear();
        if (p.conditions.Count > 0)
        {
          conditions.AddRange((IEnumerable<DynamicMatch>)p.conditions);
        }
      }
      this.meta = (Metadata)p.meta.Clone();
    }
    #endregion

  }

  public class GenericPackage : PackageBase, IGenericPackage
  {
    public static string XMLNODENAME = "gpackage";

    public GenericPackageType GenericPackageType
    {
      get;
      private set;
    }

    /// <summary>
    /// Target nodes, guarded by lock(nodes); AddNode keeps NodeIds unique, compared ignoring case.
    /// </summary>
    private List<DeploymentNode> nodes = new List<DeploymentNode>();
    protected Welronix.RSet.RSet data = new Welronix.RSet.RSet();
    /// <summary>
    /// Maps GetCacheKey results to a package and the local time it was stored; entries age out only
    /// through CheckCache.
    /// </summary>
    private Dictionary<string, Pair<PackageBase, DateTime>> cache = new Dictionary<string, Pair<PackageBase, DateTime>>();

    #region constructors
    private GenericPackage()
    { }


    /// <summary>
    /// Calls Init and creates meta, which the storage constructor below does not do; that
    /// constructor sets only the fields it lists.
    /// </summary>
    public GenericPackage(string id)
    {
      Init();
      meta = new Metadata(id, XmlNodeName);
      this.id = id;
    }

    public GenericPackage(long storageid, string id, string name, GenericPackageType pt, string domain)
    {
      this.StorageId = storageid;
      this.id = id;
      this.name = name;
      this.GenericPackageType = pt;
      this.domain = domain;
    }
    public GenericPackage(XmlNode node)
    {
      if (!XmlRead(node))
      {
        throw new Exception("Failed to read XmlNode!");
      }
    }
    #endregion
    #region method for finding instances
    public override object New(string domain, string name)
    {
      // Instance-level factory: the new package gets type Unknown, a fresh GUID id, the given
      // domain and the given name; nothing is copied from this instance.
      GenericPackage p = GenericPackage.New(domain, GenericPackageType.Unknown);
      p.name = name;
      return p;
    }
    public static GenericPackage New(string domain, string name, GenericPackageType pt)
    {
      GenericPackage p = GenericPackage.New(domain, pt);
      p.name = name;
      return p;
    }
    public static GenericPackage New(string domain, GenericPackageType pt)
    {
      GenericPackage p = new GenericPackage();
	  p.domain = domain;
	  p.Created = DateTime.Now.ToFileTime();
      // The id also prefixes every cache key built for this package.
      p.id = Welronix.Util.StringUtil.GuidToString(Guid.NewGuid());
      p.GenericPackageType = pt;
      return p;
    }
    #endregion

    #region cache

    public void CachePackage(PackageBase p, string profileId, string engineVersion)
    {
      lock (cache)
      {
        string key = GetCacheKey(profileId,engineVersion);
        // Storing under an existing key replaces the entry and restarts its age.
        cache[key] = new Pair<PackageBase, DateTime>(p, DateTime.Now);
      }
    }
    public PackageBase GetFromCache(string profileId, string engineVersion)
    {
      Pair<PackageBase, DateTime> item;
      lock (cache)
      {
        // The key is built the same way as in CachePackage, so the profile id matches in any case.
        cache.TryGetValue(GetCacheKey(profileId, engineVersion), out item);
      }
      // Returns the cached package however old it is; age is checked only in CheckCache.
      if(item == null)
        return null;
      return item.First;
    }

    public void ClearCache()
    {
      lock (cache)
      {
        cache.Clear();
      }
    }

    public void CheckCache(int maxCacheMinutes, Logger log)
    {
      lock(cache)
      {
        List<string> deleteKeys = null;
        foreach(KeyValuePair<string, Pair<PackageBase, DateTime>> kvp in cache)
        {
          // An entry goes once its age exceeds maxCacheMinutes: with 30, one stored 31 minutes ago
          // is removed, and one stored exactly 30 minutes ago stays.
          if(DateTime.Now.Subtract(kvp.Value.Second).TotalMinutes>maxCacheMinutes)
          {
            if(deleteKeys==null)
              deleteKeys=new List<string>();
            deleteKeys.Add(kvp.Key);
          }
        }
        // Keys are collected first and removed after the loop, so the dictionary isn't changed
        // while it is being enumerated.
        if(deleteKeys!=null)
        {
          foreach(string key in deleteKeys)
          {
            log.Info("GenericPackage.CheckCache", "Removing item, key="+key);
            cache.Remove(key);
          }
        }
      }
    }

    /// <summary>
    /// The key holds only whether engineVersion has content, not its value, e.g. "id#p1#True"; all
    /// non-empty versions share one entry. The profile id is lowercased.
    /// </summary>
    private string GetCacheKey(string profileId, string engineVersion)
    {
      return string.Format("{0}#{1}#{2}", id, StringUtil.NotNull(profileId).ToLower(),StringUtil.HasContent(engineVersion));
    }

    #endregion


    #region public properties

    public override EntityType EntityType
    {
      get
      {
        return EntityType.GenericPackage;
      }
    }

    public Welronix.RSet.RSet Data
    {
      get
      {
        return data;
      }
    }

    #region public IData methods
    public string XmlWriteData()
    {
      StringBuilder sb = new StringBuilder();
      XmlDocument doc = new XmlDocument();
      lock (data)
      {
        // Writes the whole data set in All form as a string, independent of the package's own
        // write type.
        sb.Append(((RSetObject)data).XmlWrite(doc, XmlWriteType.All).OuterXml);
      }
      return sb.ToString();
    }
    #endregion

    #endregion

    #region public methods
    public override string XmlNodeName
    {
      get { return XMLNODENAME; }
    }
    public override XmlNode XmlWriteToTarget(XmlDocument doc, IDevice device, IUser user)
    {
      // Adds the full data set after the id, name and onerror that PackageBase writes; nodes and
      // conditions are not included in this element.
      XmlNode xml = base.XmlWriteToTarget(doc, device, user);
      lock (data)
      {
        xml.AppendChild(((RSetObject)data).XmlWrite(doc, XmlWriteType.All));
      }
      return xml;
    }
    public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
    {
      XmlNode xml = base.XmlWrite(doc, wt);
      XmlHelper.AppendAttribute(doc, xml, "gpt", GenericPackageType.ToString());

      // nodes
      lock (nodes)
      {
        // The <nodes> element is written even when empty; XmlRead accepts it both empty and
        // absent.
        XmlNode ch = doc.CreateElement("nodes");
        xml.AppendChild(ch);
        foreach (DeploymentNode l in nodes)
        {
          ch.AppendChild(l.XmlWrite(doc, wt));
        }
      }

      // data ::IWrite
      lock (data)
      {
        xml.AppendChild(((RSetObject)data).XmlWrite(doc, wt));
      }
      return xml;
    }

    public override bool XmlRead(XmlNode node)
    {
      if (base.XmlRead(node))
      {
        // gpackage
        this.GenericPackageType = XmlHelper.GetAttributeAsEnum<GenericPackageType>(node, "gpt", GenericPackageType.Unknown);

        // nodes
        lock (nodes)
        {
          this.nodes.Clear();
          XmlNode ch = XmlHelper.GetElement(node, "nodes");
          if (ch != null && ch.HasChildNodes)
          {
            foreach (XmlNode n in ch.ChildNodes)
            {
              this.nodes.Add(new DeploymentNode(n));
            }
          }
        }

        // data :: IRead
        lock (data)
        {
          data.Clear();
          // Data is read from the "rvlset" child; when that child is absent, the set stays
          // cleared.
          XmlNode dn = XmlHelper.GetElement(node, "rvlset");
          if (dn != null)
          {
            ((RSetObject)data).XmlRead(dn);
          }
        }
        return true;
      }
      return false;
    }

    #endregion

    #region access methods for the nodes
    public List<DeploymentNode> NodeList
    {
      get
      {
        lock (nodes)
        {
          // Returns a new list in both cases, so callers can change it without touching the
          // package; the DeploymentNode objects themselves are the same instances.
          return nodes.Count > 0 ? new List<DeploymentNode>(nodes) : new List<DeploymentNode>();
        }
      }
      set
      {
        lock (nodes)
        {
          // Replaces the list as given, without the NodeId check that AddNode does; null or empty
          // clears it.
          nodes.Clear();
          if (value != null && value.Count > 0)
          {
            nodes.AddRange(value);
          }
        }
      }
    }

    public bool HasNodePath(string path, DeploymentNodeType t)
    {
      lock (nodes)
      {
        foreach (DeploymentNode n in nodes)
        {
          // User and UserGroup count as one family, and Device and DeviceGroup as another; a node
          // matches only within t's family, so any other t returns false.
          if (((t == DeploymentNodeType.User || t == DeploymentNodeType.UserGroup) &&
            (n.NodeType == DeploymentNodeType.User || n.NodeType == DeploymentNodeType.UserGroup)) ||
            ((t == DeploymentNodeType.Device || t == DeploymentNodeType.DeviceGroup) &&
            (n.NodeType == DeploymentNodeType.Device || n.NodeType == DeploymentNodeType.DeviceGroup)))
          {
            // Prefix match ignoring case: path "/a/b/c" matches a node path "/a/b", and a node
            // with an empty path matches every path in its family.
            if (path.StartsWith(n.Path, StringComparison.CurrentCultureIgnoreCase))
              return true;
          }
        }
      }
      return false;
    }
    public List<DeploymentNode> GetNodes(DeploymentNodeType t)
    {
      List<DeploymentNode> al = new List<DeploymentNode>();
      lock (nodes)
      {
        foreach (DeploymentNode n in nodes)
        {
          // Treats the types as bit flags: a node is kept when its type shares any bit with t, so
          // t may combine several types.
          if (((int)t & (int)n.NodeType) > 0)
          {
            al.Add(n);
          }
        }
      }
      return al;
    }

    public void ClearNodes()
    {
      lock (nodes)
      {
        nodes.Clear();
      }
    }

    public void AddNode(DeploymentNode n)
    {
      // A node whose NodeId already exists, compared ignoring case, is skipped without notice.
      if (!HasNode(n.NodeId))
      {
        lock (nodes)
        {
          nodes.Add(n);
        }
      }
    }
    public void AddNodes(List<DeploymentNode> list)
    {
      foreach (DeploymentNode n in list)
      {
        AddNode(n);
      }
    }
    public bool HasNode(string nodeid)
    {
      return GetNode(nodeid) != null;
    }

    public bool HasNodePath(string path)
    {
      return GetNodeByPath(path) != null;
    }

    public DeploymentNode GetNodeByPath(string path)
    {
      DeploymentNode n = null;
      lock (nodes)
      {
        foreach (DeploymentNode l in nodes)
        {
          // Exact match ignoring case under the current culture; the first hit wins.
          if (StringUtil.NotNull(l.Path).Equals(path, StringComparison.CurrentCultureIgnoreCase))
          {
            n = l;
            break;
          }
        }
      }
      return n;
    }

    public DeploymentNode GetNode(string nodeid)
    {
      DeploymentNode n = null;
      lock (nodes)
      {
        foreach (DeploymentNode l in nodes)
        {
          // Matches ignoring case, so ids differing only in case find the same node; the first hit
          // wins.
          if (l.NodeId.Equals(nodeid, StringComparison.CurrentCultureIgnoreCase))
          {
            n = l;
            break;
          }
        }
      }
      return n;
    }
    public void RemoveNode(string nodeid)
    {
      lock (nodes)
      {
        foreach (DeploymentNode d in nodes)
        {
          // Unlike GetNode, this match is case-sensitive.
          if (d.NodeId.Equals(nodeid))
          {
            nodes.Remove(d);
            // Leaving the loop right after Remove stops the foreach before it advances an
            // enumerator that the removal has invalidated; only the first match is removed.
            break;
          }
        }
      }
    }

   

    #endregion

    #region public overrides
    public override Object Clone()
    {
      // Nodes go through AddNode, so the clone keeps one node per NodeId, and each copied node
      // gets StorageId 0 from DeploymentNode.Clone; the cache isn't copied.
      GenericPackage p = new GenericPackage();
      base.ClonePackageBase(p);
      p.data = ((RSetObject)data).Clone() as Welronix.RSet.RSet;
      lock (nodes)
      {
        foreach (DeploymentNode n in nodes)
        {
          p.AddNode((DeploymentNode)n.Clone());
        }
      }
      p.GenericPackageType = GenericPackageType;
      return p;
    }

    public void Update(GenericPackage p)
    {
      // Nodes are left alone here; the overload with out lists also merges them.
      base.Update(p);
      lock (data)
      {
        data.Clear();
        if (p.data.Count > 0)
        {
          // Replaces this data set's entries with those of p.
          data.AddRange(p.data.ToArray());
        }
      }
      GenericPackageType = p.GenericPackageType;
    }

    public void Update(GenericPackage p, out List<DeploymentNode> notFoundNodes, out List<DeploymentNode> newNodes)
    {
      Update(p);
      // Merges with test false, so after the call this package's node list holds the same nodes as
      // p's.
      this.MergeNodes(p.NodeList, out notFoundNodes, out newNodes, false);
    }

    /// <summary>
    /// Works as a set difference using DeploymentNode.Equals (id, path and type, case-sensitive).
    /// With current {A,B} and list {B,C}, newNodes is {C}, notFoundNodes is {A}, and the result is
    /// true. A node whose path changed under the same id counts as both removed and new. With test
    /// true, only the out lists and the result are produced, and the node list stays as it is.
    /// </summary>
    public bool MergeNodes(List<DeploymentNode> list, out List<DeploymentNode> notFoundNodes, out List<DeploymentNode> newNodes, bool test)
    {
      bool changed = false;
      notFoundNodes = new List<DeploymentNode>();
      newNodes = new List<DeploymentNode>();
      lock (nodes)
      {
        foreach (DeploymentNode n in list)
        {
          if (!nodes.Contains(n))
          {
            newNodes.Add(n);
            changed = true;
          }
        }
        foreach (DeploymentNode n in nodes)
        {
          if (!list.Contains(n))
          {
            notFoundNodes.Add(n);
            changed = true;
          }
        }
        if (!test)
        {
          foreach (DeploymentNode dn in notFoundNodes)
          {
            nodes.Remove(dn);
          }
          foreach (DeploymentNode n in newNodes)
          {
            // Added directly, without AddNode's NodeId check.
            nodes.Add(n);
          }
        }
      }
      return changed;
    }

    #endregion
  }

}
