using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Welronix.Checksum;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Cluster
{
    /// <summary>
    /// A server of the cluster as its heartbeat (or the stored XML element "server") describes it,
    /// with the domains it holds (element "domains") and the client's connection to it.
    /// </summary>
    public class ClusterServerInfo : ClusterBaseInfo
    {
        public static string XMLNODENAME = "server";

        private Dictionary<string, DomainInfo> domains = new Dictionary<string, DomainInfo>();

        public ClusterServerInfo(XmlNode node)
        {
            this.LastUpdate = DateTime.Now;
            if (node.Name.Equals(XMLNODENAME))
            {
                this.XmlRead(node);
            }
            else
            {
                this.XmlReadBroadcast(node);
            }
        }

        public override string XmlNodeName { get { return XMLNODENAME; } }

        public ClusterServerInfoStatus Status { get; set; }

        public Connection Connection { get; set; }

        public ConnectionInfo ConnectionInfo { get; set; }

        public ulong DomainsChecksum { get; private set; }

        public bool Valid()
        {
            return this.Id != 0 && this.Name.HasContent() && this.Cluster.HasContent() && this.Host.HasContent();
        }

        public bool HasDomain(string name)
        {
            lock (this.classLock)
            {
                return name != null && this.domains.ContainsKey(name.ToLower());
            }
        }

        public List<DomainInfo> ListDomainInfo()
        {
            lock (this.classLock)
            {
                return this.domains.Values.ToList();
            }
        }

        public void SetDomainStatus(string name, DomainStatus status)
        {
            lock (this.classLock)
            {
                DomainInfo di;
                if (name != null && this.domains.TryGetValue(name.ToLower(), out di))
                {
                    di.Status = status;
                    this.UpdateChecksum();
                }
            }
        }

        public void CopyDomainsFrom(ClusterServerInfo ci, bool clear)
        {
            List<DomainInfo> list = ci.ListDomainInfo();
            lock (this.classLock)
            {
                if (clear)
                {
                    this.domains.Clear();
                }
                foreach (DomainInfo di in list)
                {
                    this.domains[di.Name.ToLower()] = di;
                }
                this.UpdateChecksum();
            }
        }

        public void CopyDomainsTo(Dictionary<string, DomainInfo> target, bool clear)
        {
            lock (this.classLock)
            {
                if (clear)
                {
                    target.Clear();
                }
                foreach (KeyValuePair<string, DomainInfo> kv in this.domains)
                {
                    target[kv.Key] = kv.Value;
                }
            }
        }

        public void Update(ClusterServerInfo ci, bool updateDomains)
        {
            base.Update(ci);
            if (updateDomains)
            {
                this.CopyDomainsFrom(ci, true);
            }
        }

        /// <summary>
        /// Takes a newer heartbeat of the same server; its domains only when asked to.
        /// </summary>
        public void UpdateFromBroadcast(ClusterServerInfo ci, bool updateDomains)
        {
            this.Update(ci, updateDomains);
        }

        public void CloseConnection(string reason)
        {
            Connection c = this.Connection;
            this.Connection = null;
            this.Status = ClusterServerInfoStatus.None;
            if (c != null)
            {
                c.Close(reason);
            }
        }

        public override void XmlReadBroadcast(XmlNode node)
        {
            base.XmlReadBroadcast(node);
            this.ReadDomains(node);
        }

        public override bool XmlRead(XmlNode node)
        {
            if (!base.XmlRead(node))
            {
                return false;
            }
            this.Status = XmlHelper.GetAttributeAsEnum(node, "status", ClusterServerInfoStatus.None);
            this.ReadDomains(node);
            return true;
        }

        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode node = base.XmlWrite(doc, wt);
            XmlHelper.AppendAttribute(doc, node, "status", this.Status.ToString());
            lock (this.classLock)
            {
                XmlNode list = XmlHelper.AppendElement(doc, node, "domains");
                foreach (DomainInfo di in this.domains.Values)
                {
                    list.AppendChild(di.XmlWrite(doc, wt));
                }
            }
            return node;
        }

        private void ReadDomains(XmlNode node)
        {
            lock (this.classLock)
            {
                this.domains.Clear();
                foreach (XmlNode n in node.SelectNodes("domains/" + DomainInfo.XMLNODENAME))
                {
                    DomainInfo di = new DomainInfo(n);
                    this.domains[di.Name.ToLower()] = di;
                }
                this.UpdateChecksum();
            }
        }

        /// <summary>
        /// Hash of each domain's name, status and checksum: a heartbeat whose domains changed
        /// has another value.
        /// </summary>
        private void UpdateChecksum()
        {
            StringBuilder sb = new StringBuilder();
            foreach (DomainInfo di in this.domains.Values.OrderBy(d => d.Name))
            {
                sb.AppendFormat("{0}#{1}#{2};", di.Name, di.Status, di.Checksum);
            }
            this.DomainsChecksum = this.domains.Count > 0 ? Sha256.GetUInt64HashCode(sb.ToString()) : 0;
        }
    }
}
