/*
 * Keeps a cluster's servers, services and lost-domain table in three dictionaries and moves that
 * state to and from XML. Each dictionary is guarded by a lock on itself. The Set methods replace a
 * table wholesale and lower Heartbeat to the smallest positive heartbeat they see. Update merges
 * in another ClusterInfo either fully, or by refreshing only the servers already known. XmlWrite
 * and XmlRead carry a write type: Broadcast sends the lost-domain checksum without its entries
 * and, on read, updates existing servers instead of replacing the table. ClusterServiceInfo adds
 * to ClusterBaseInfo a set of named long counters that travel with the service in either XML
 * shape.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Linq;

using Welronix.Xml;
using Welronix.Collection;
using Welronix.Checksum;
using Welronix.Util;

namespace Welronix.Remote.Cluster
{
    /// <summary>
    /// Heartbeat starts at 0, which marks that no heartbeat is known yet, and LostDomainsChecksum
    /// is 0 while the lost-domain table is empty.
    /// </summary>
    public class ClusterInfo : IXmlReadWrite
    {
        // XML node name
        public static string XMLNODENAME = "cluster";
        public string Name { get; private set; }
        public int Heartbeat { set; get; }
        /// <summary>
        /// Set by SetLostDomains from the lost-domain names and statuses, or read from the
        /// lostdomains checksum attribute.
        /// </summary>
        public ulong LostDomainsChecksum { get; private set; }

        /// <summary>
        /// Keyed by server Id, so a later entry with the same Id replaces an earlier one.
        /// </summary>
        private Dictionary<long, ClusterServerInfo> servers = new Dictionary<long, ClusterServerInfo>();
        /// <summary>
        /// Keyed by GetServiceKey, so one Id can hold several services that differ only by
        /// ClientType.
        /// </summary>
        private Dictionary<string, ClusterServiceInfo> services = new Dictionary<string, ClusterServiceInfo>();
        /// <summary>
        /// Keyed by DomainInfo.Name.
        /// </summary>
        private Dictionary<string, DomainInfo> lostDomains = new Dictionary<string, DomainInfo>();

        public ClusterInfo(string name) {
            this.Name = name;
            this.Heartbeat = 0;
            this.LostDomainsChecksum = 0;
        }

        /// <summary>
        /// The result of XmlRead is ignored here. If the node is not named cluster, Name stays null
        /// and all tables stay empty.
        /// </summary>
        public ClusterInfo(XmlNode node) {
            XmlRead(node);
        }
        #region overrides

        public override string ToString() {
           return String.Format("{0}", StringUtil.NotNull(this.Name));
        }

        #endregion overrides

        #region lost domains methods

        /// <summary>
        /// sets lost domain info - the FQDN is the dictionary key
        /// </summary>
        public void SetLostDomains(List<DomainInfo> list) {
            lock (lostDomains)
            {
                lostDomains.Clear();

                // set our checksum based on key values
                // which will be an indicator if our local table
                // is out of sync - eg: we, the tracker may not know of
                // those lost domains on a given cluster
                StringBuilder sb = new StringBuilder();
                // The hashed string joins name#status pairs with #. For example, a.com with status
                // S1 and b.com with S2 give a.com#S1#b.com#S2. A repeated name keeps only its last
                // entry in the table but appears twice in the string.
                foreach (DomainInfo di in list) {
                    lostDomains[di.Name] = di;
                    sb.AppendFormat("{0}{1}#{2}", sb.Length > 0 ? "#" : "", di.Name, di.Status);
                }
                // set the checksum
                this.LostDomainsChecksum = (lostDomains.Count > 0 ? Sha256.GetUInt64HashCode(sb.ToString()) : 0);
            }
        }

        /// <summary>
        /// reads a list of lost domains from the client side
        /// </summary>
        public List<DomainInfo> ListLostDomains() {
            lock (lostDomains) {
                // Returns a copy taken under the lock, so the caller can iterate it while the
                // table is later replaced.
                return lostDomains.Values.ToList<DomainInfo>();
            }
        }

        #endregion lost domains methods

        #region server related methods

        /// <summary>
        /// sets servers which inturn set their domains
        /// </summary>
        public void SetServers(List<ClusterServerInfo> list) {
            // Heartbeat is not reset first, so the result is the minimum of the current value and
            // every positive server heartbeat.
            lock (servers) {
                servers.Clear();
                foreach (ClusterServerInfo csi in list) {
                    servers[csi.Id] = csi;
                }
                foreach (ClusterServerInfo csi in list)
                {
                    // A zero Heartbeat takes the next value as it is, even 0; otherwise only a
                    // smaller positive value replaces it. Example: a current value of 30 with
                    // servers at 10, 0 and 20 ends at 10.
                    if (this.Heartbeat == 0 || (csi.Heartbeat > 0 && csi.Heartbeat < this.Heartbeat))
                    {
                        this.Heartbeat = csi.Heartbeat;
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same replace-then-lower-Heartbeat rule as SetServers, but keys entries by
        /// GetServiceKey.
        /// </summary>
        public void SetServices(List<ClusterServiceInfo> list) {
            lock (services) {
                services.Clear();
                foreach (ClusterServiceInfo csi in list) {
                    services[GetServiceKey(csi)] = csi;
                }
                foreach (ClusterServiceInfo csi in list)
                {
                    if (this.Heartbeat == 0 || (csi.Heartbeat > 0 && csi.Heartbeat < this.Heartbeat))
                    {
                        this.Heartbeat = csi.Heartbeat;
                    }
                }
            }
        }

        public List<ClusterServiceInfo> ListServiceInfo()
        {
            lock (services)
            {
                return services.Values.ToList<ClusterServiceInfo>();
            }
        }

        /// <summary>
        /// Id 7 gives 7# followed by the ClientType text.
        /// </summary>
        private string GetServiceKey(ClusterBaseInfo ci)
        {
            return ci.Id + "#" + ci.ClientType;
        }

        /// <summary>
        /// Updates a particular server with domains and flags - loggedin
        /// does not update last login time or last logout time
        /// </summary>
        private void UpdateServer(ClusterServerInfo csi, bool updateDomains)
        {
            lock (servers)
            {
                ClusterServerInfo s;          
                if (servers.TryGetValue(csi.Id, out s))
                {
                    s.Update(csi, updateDomains);
                }
            }
        }

        /// <summary>
        /// gets a server out of the cluster using a host or domain name
        /// if the param is null, it returns null
        /// </summary>
        public ClusterServerInfo GetServer(String domainName)
        {
            ClusterServerInfo csi = null;
            lock (servers)
            {
                foreach (ClusterServerInfo s in servers.Values)
                {
                    if (s.HasDomain(domainName))
                    {
                        csi = s;
                        break;
                    }
                }
            }
            return csi;
        }

        /// <summary>
        /// Returns null when the Id is unknown.
        /// </summary>
        public ClusterServerInfo GetServer(long id)
        {
            ClusterServerInfo s = null;
            lock (servers) {
                servers.TryGetValue(id, out s);
            }
            return s;
        }

        /// <summary>
        /// Joins each server's DomainsChecksum with #, so two servers with 11 and 42 give 11#42,
        /// and no servers give an empty string. The order follows dictionary enumeration.
        /// </summary>
        public string GetDomainsChecksumString() {
            StringBuilder sb = new StringBuilder();
            lock (servers) {
                foreach (ClusterServerInfo s in servers.Values)
                {
                    if (sb.Length > 0) sb.Append("#");
                    sb.Append(s.DomainsChecksum.ToString());
                }
            }
            return sb.Length > 0 ? sb.ToString() : "";
        }

        /// <summary>
        /// returns a list of server info
        /// </summary>
        public List<ClusterServerInfo> ListServerInfo() {
            lock (servers) {
                return servers.Values.ToList<ClusterServerInfo>();
            }
        }

        /// <summary>
        /// Flattens the domains of all servers into one new list; servers that return null or an
        /// empty list add nothing.
        /// </summary>
        public List<DomainInfo> ListDomainInfo() {
            List<DomainInfo> lret = new List<DomainInfo>();
            lock (servers) {
                foreach (ClusterServerInfo s in servers.Values) {
                    List<DomainInfo> ldi = s.ListDomainInfo();
                    if (ldi != null && ldi.Count > 0) lret.AddRange(ldi);
                }
            }
            return lret;
        }
        #endregion server methods

        #region IXmlReadWrite Members

        public string XmlNodeName { get { return XMLNODENAME; } }

        /// <summary>
        /// Writes name, heartbeat and the write type as attributes so XmlRead can pick the matching
        /// read path. Servers, services and lost domains follow as child elements, each written
        /// under its own lock.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, Welronix.Xml.XmlWriteType wt) {
            XmlElement thisNode = doc.CreateElement(ClusterInfo.XMLNODENAME);
            XmlHelper.AppendAttribute(doc, thisNode, "name", this.Name);
            XmlHelper.AppendAttribute(doc, thisNode, "heartbeat", Heartbeat.ToString());
            XmlHelper.AppendAttribute(doc, thisNode, "wt", wt.ToString());

            lock (servers) {
                XmlNode serversNode = XmlHelper.AppendElement(doc, thisNode, "servers");
                foreach (ClusterServerInfo csi in servers.Values) {
                    serversNode.AppendChild(csi.XmlWrite(doc, wt));
                }
            }

            lock (services) {
                XmlNode svcsNode = XmlHelper.AppendElement(doc, thisNode, "services");
                foreach (ClusterServiceInfo csi in services.Values) {
                    svcsNode.AppendChild(csi.XmlWrite(doc, wt));
                }
            }

            lock (lostDomains) {
                XmlNode lostNode = XmlHelper.AppendElement(doc, thisNode, "lostdomains");
                XmlHelper.AppendAttribute(doc, lostNode, "checksum", LostDomainsChecksum.ToString());
                // A broadcast carries only the checksum; the lost-domain entries are written for
                // the other write types.
                if (wt != XmlWriteType.Broadcast) {
                    foreach (DomainInfo di in lostDomains.Values) {
                        lostNode.AppendChild(di.XmlWrite(doc, wt));
                    }
                }
            }

            return thisNode;
        }

        public bool XmlRead(XmlNode node) {
            // The node name is matched in any letter case, and a missing wt attribute is treated
            // as Complete.
            if (node.Name.ToLower().Equals(ClusterInfo.XMLNODENAME)) {
                this.Name = StringUtil.NotNull(XmlHelper.GetAttribute(node, "name"));
                this.Heartbeat = XmlHelper.GetAttributeAsInt(node, "heartbeat", 0);
                XmlWriteType wt = XmlHelper.GetAttributeAsEnum<XmlWriteType>(node, "wt", XmlWriteType.Complete);

                // catch any server fields that have been updated in the xml
                // ad update them in this ClusterInfo object
                lock (servers) {
                    XmlElement serversChild = XmlHelper.GetElement(node, "servers");
                    // Any write type other than Broadcast replaces the whole server table with the
                    // servers found in the XML.
                    if (wt != XmlWriteType.Broadcast) servers.Clear();
                    foreach (XmlNode n in serversChild.ChildNodes) {
                        // first create a server object from the data
                        ClusterServerInfo csi = new ClusterServerInfo(n);
                        // now update our servers using the data
                        if (wt != XmlWriteType.Broadcast)
                        {
                            // adds/replaces servers in the cluster
                            servers[csi.Id] = csi;
                        }
                        else
                        {
                            ClusterServerInfo s;
                            // In broadcast mode a server that is not already known is dropped. In
                            // this branch wt is Broadcast, so Update receives false for its domain
                            // flag.
                            if (servers.TryGetValue(csi.Id, out s))
                            {
                                // Update must stay inside lock !
                                s.Update(csi, wt == XmlWriteType.Complete);
                            }
                        }
                    }
                }
                lock (services) {
                    XmlNode child = XmlHelper.GetElement(node, "services");
                    // Services are replaced whenever the element is present, whatever the write
                    // type.
                    if (child != null) {
                        services.Clear();
                        foreach (XmlNode n in child.ChildNodes) {
                            ClusterServiceInfo csi = new ClusterServiceInfo(n);
                            services[this.GetServiceKey(csi)] = csi;
                        }
                    }
                }
                lock (lostDomains) {
                    // the whole lostdomains set can be missing on non complete
                    XmlNode lostChild = XmlHelper.GetElement(node, "lostdomains");
                    if (lostChild != null) {
                        // The checksum is taken even from a broadcast, so it can differ from the
                        // kept entries until a non-broadcast read replaces them.
                        LostDomainsChecksum = XmlHelper.GetAttributeAsULong(lostChild, "checksum", 0);
                        if (wt != XmlWriteType.Broadcast) {
                            lostDomains.Clear();
                            foreach (XmlNode n in lostChild.ChildNodes) {
                                DomainInfo di = new DomainInfo(n);
                                lostDomains[di.Name] = di;
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }

        // given a cluster info client, update our cluster
        // with this cluster info's data
        // if full, sets the domain info too
        // otherwise, just updates the server fields
        public void Update(ClusterInfo ci, bool full) {
            this.Name = ci.Name;
            this.Heartbeat = ci.Heartbeat;

            // sets services for this cluster
            this.SetServices(ci.ListServiceInfo());

            // A partial update refreshes only the servers already known here, passing false for
            // updateDomains, and leaves the lost-domain table untouched.
            if (full) {
                // sets all servers and sets their lost domains
                this.SetServers(ci.ListServerInfo());

                // sets loststatus for the lost domains table in the cluster object
                this.SetLostDomains(ci.ListLostDomains());

            } else {
                foreach (ClusterServerInfo csi in ci.ListServerInfo()) {
                    this.UpdateServer(csi, full);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Adds a table of named long counters to ClusterBaseInfo, guarded by the inherited classLock.
    /// </summary>
    public class ClusterServiceInfo : ClusterBaseInfo
    {
        private Dictionary<string, long> stats = new Dictionary<string, long>();
        public static string XMLNODENAME = "service";

        /// <summary>
        /// Fields get defaults first. A node named service is then read in the complete form, and
        /// any other name in the broadcast form.
        /// </summary>
        public ClusterServiceInfo(XmlNode node) {
            this.Heartbeat = 0;
            this.Port = 0;
            this.LastUpdate = DateTime.Now;
            this.Version = "";
            this.StartTime = DateTime.MinValue;
            this.PerfAvailableMem = 0;
            this.PerfTotMem = 0;
            this.PerfNumThreads = 0;
            this.PerfProcTime = 0;
            // node could be called service or server, depending on xml write type
            if (node.Name.Equals(ClusterServiceInfo.XMLNODENAME)) {
                XmlRead(node);
            } else {
                XmlReadBroadcast(node);
            }
        }

        /// <summary>
        /// In the broadcast form each stats child is named by its key and holds the value as text.
        /// Int64.Parse throws on text that is not a whole number. A missing stats element keeps the
        /// current counters.
        /// </summary>
        public override void XmlReadBroadcast(XmlNode node) {
            base.XmlReadBroadcast(node);
            lock (classLock) {
                XmlNode child = XmlHelper.GetElement(node, "stats");
                if (child != null) {
                    stats.Clear();
                    foreach (XmlNode n in child.ChildNodes) {
                        stats[n.Name] = Int64.Parse(n.InnerText);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a snapshot copy taken under the lock.
        /// </summary>
        public List<KeyValuePair<string, long>> ListStats() {
            lock (classLock) {
                return new List<KeyValuePair<string, long>>(stats);
            }
        }

        public void AddStat(string key, long val) {
            lock (classLock) {
                stats[key] = val;
            }
        }

        /// <summary>
        /// A missing key yields 0, the same result as a stored 0.
        /// </summary>
        public long GetStat(string key) {
            long lret = 0;
            lock (classLock) {
                long found;
                if (stats.TryGetValue(key, out found)) {
                    lret = found;
                }
            }
            return lret;
        }

        /// <summary>
        /// The counters are replaced, not merged, with those of the other object.
        /// </summary>
        public void Update(ClusterServiceInfo ci) {
            base.Update(ci);
            // the rest update stats
            lock (classLock) {
                stats.Clear();
                foreach (KeyValuePair<string, long> sv in ci.stats) {
                    stats.Add(sv.Key, sv.Value);
                }
            }
        }

        public override string XmlNodeName { get { return ClusterServiceInfo.XMLNODENAME; } }

        /// <summary>
        /// Each counter is written as a Pair element, which the complete-form XmlRead reads back.
        /// The broadcast reader instead expects elements named after the keys.
        /// </summary>
        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
            XmlNode thisNode = base.XmlWrite(doc, wt);
            lock (classLock) {
                XmlNode statsNode = XmlHelper.AppendElement(doc, thisNode, "stats");
                foreach (KeyValuePair<string, long> kp in stats) {
                    statsNode.AppendChild(((PairBase)new Pair<string, long>(kp.Key, kp.Value)).XmlWrite(doc, wt));
                }
            }
            return thisNode;
        }

        public override bool XmlRead(XmlNode node) {
            if (base.XmlRead(node)) {
                lock (classLock) {
                    XmlNode child = XmlHelper.GetElement(node, "stats");
                    if (child != null) {
                        stats.Clear();
                        foreach (XmlNode n in child.ChildNodes) {
                            // Children that are not Pair elements are skipped.
                            if (n.Name.Equals(PairBase.XMLNODENAME)) {
                                Pair<string, long> p = new Pair<string, long>(n);
                                stats[p.First] = p.Second;
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }
    }
}
