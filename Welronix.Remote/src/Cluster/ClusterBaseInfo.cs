/*
 * Holds one cluster node's identity, network endpoints and performance figures, and classLock
 * guards every change to them. These values are filled from either of two XML layouts.
 * XmlReadBroadcast parses the broadcast layout: ClusterHelper.GetClusterName checks the header,
 * and the values sit in child elements. XmlWrite and XmlRead produce and consume a stored layout,
 * with identity in root attributes and values under network, system and operations. Update copies
 * the changing fields from another instance describing the same node. Subclasses supply
 * XmlNodeName, which names the stored root element and appears in ToString.
 */
using Welronix.Common;
using Welronix.Remote.Cluster;
using Welronix.Util;
using Welronix.Xml;
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;

namespace Welronix.Remote.Cluster
{
  public abstract class ClusterBaseInfo : IXmlReadWrite
  {
    /// <summary>
    /// Operation rate per operation name, keyed by the XML element name it was read from. It is
    /// replaced as a whole on each read or Update and reaches callers only as a copy through
    /// ListOperationsPerSecond.
    /// </summary>
    protected Dictionary<string, double> opPerSecond = new Dictionary<string, double>();

    /// <summary>
    /// Taken by both read methods, XmlWrite, Update and ListOperationsPerSecond. The property
    /// getters do not take it, so a caller reading several properties can see values from two
    /// different updates.
    /// </summary>
    protected object classLock = new object();

    /// <summary>
    /// Must be all lowercase for XmlRead to accept a node, because XmlRead lowercases the element
    /// name before comparing.
    /// </summary>
    public abstract string XmlNodeName {
      get;
    }

    /// <summary>
    /// Set only by the two read methods; Update leaves it, ClientType, Name and Cluster untouched.
    /// </summary>
    public long Id { get; private set; }

    public Session.ClientType ClientType { get; private set; }

    public string Name { get; protected set; }

    public string Cluster { get; protected set; }

    public int Heartbeat { get; protected set; }

    public string Version { get; protected set; }

    /// <summary>
    /// Carried in XML as a Windows file time. A value of 0 turns into the file-time epoch in local
    /// time through FromFileTime.
    /// </summary>
    public System.DateTime StartTime { get; protected set; }

    public string Host { get; protected set; }

    public int Port { get; protected set; }

    public string ExternalHost { get; protected set; }

    public int ExternalPort { get; protected set; }

    /// <summary>
    /// Cpu utilization (1 sec interval), max is 1 per core
    /// </summary>
    public double PerfProcTime { get; protected set; }

    /// <summary>
    /// Free memory: Bytes
    /// </summary>
    public long PerfAvailableMem { get; protected set; }

    /// <summary>
    /// Total installed memory: Bytes
    /// </summary>
    public long PerfTotMem { get; protected set; }

    /// <summary>
    /// Number of threads on process
    /// </summary>
    public double PerfNumThreads { get; protected set; }

    /// <summary>
    /// Local time of the last broadcast read or Update; XmlRead instead restores it from the stored
    /// updated attribute.
    /// </summary>
    public System.DateTime LastUpdate { get; protected set; }

    /// <summary>
    /// Yields name-N@cluster[host:port] with N the XmlNodeName. For example, name w1, cluster c,
    /// host h and port 80 give w1-N@c[h:80].
    /// </summary>
    public override string ToString() {
      return
        String.Format(
          "{0}-{4}@{1}[{2}:{3}]",
          StringUtil.NotNull(this.Name),
          StringUtil.NotNull(this.Cluster),
          StringUtil.NotNull(this.Host),
          this.Port,
          XmlNodeName);
    }

    /// <summary>
    /// Reads the broadcast layout. Header attributes come through ClusterHelper.GetClusterName,
    /// then id, heartbeat, version and starttime as child elements, endpoints under host and
    /// performance figures under system.
    /// </summary>
    public virtual void XmlReadBroadcast(XmlNode node) {
      lock (classLock) {
        ClusterMessageType cmt;
        Welronix.Remote.Session.ClientType ct;
        String iname;
        // Returns null when the cmt or ct attribute does not parse or the root is not "welronix",
        // which the check below turns into an exception.
        this.Cluster = ClusterHelper.GetClusterName(node, out cmt, out ct, out iname);
        if (!this.Cluster.HasContent()) {
          throw new Exception("Failed reading cluster on broadcast");
        }
        ClientType = ct;
        Name = iname;

        Id = node.GetElementInnerTextAsLong("id", 0);
        Heartbeat = node.GetElementInnerTextAsInt("heartbeat", 0);
        Version = node.GetElementInnerText("version", "");
        StartTime = System.DateTime.FromFileTime(node.GetElementInnerTextAsLong("starttime", 0));

        XmlNode hoste = node.GetElement("host");
        Host = hoste.GetElementInnerText("address", "");
        Port = hoste.GetElementInnerTextAsInt("port", 0);
        ExternalHost = hoste.GetElementInnerText("exaddress", "");
        ExternalPort = hoste.GetElementInnerTextAsInt("export", 0);

        // When system is absent, the performance values and the previous operation rates are kept
        // from earlier reads, not reset.
        XmlNode perf = node.GetElement("system");
        if (perf != null) {
          PerfProcTime = perf.GetElementInnerTextAsDouble("proctime", 0.0);
          PerfAvailableMem = perf.GetElementInnerTextAsLong("freemem", 0);
          PerfTotMem = perf.GetElementInnerTextAsLong("totalmem", 0);
          PerfNumThreads = perf.GetElementInnerTextAsInt("threads", 0);

          XmlNode ops = perf.GetElement("operations");
          // Cleared before refilling so operations missing from this broadcast disappear; a
          // repeated element name keeps its last value.
          opPerSecond.Clear();
          if (ops != null && ops.HasChildNodes) {
            foreach (XmlNode op in ops.ChildNodes) {
              // Invariant culture matches what XmlWrite emits for rates, so 12.5 reads as 12.5 in
              // any locale. Text that is not a number throws FormatException out of this method
              // after the fields above have already been overwritten.
              opPerSecond[op.Name] = double.Parse(op.InnerText, CultureInfo.InvariantCulture);
            }
          }
        }

        LastUpdate = DateTime.Now;
      }
    }

    /// <summary>
    /// Returns a snapshot list, so callers can enumerate it while another thread refreshes the
    /// rates.
    /// </summary>
    public List<KeyValuePair<string, double>> ListOperationsPerSecond() {
      lock (classLock) {
        return opPerSecond.ToList();
      }
    }

    /// <summary>
    /// Percent of memory in use, truncated to an int. A total of 8000 and available 2000 give (8000
    /// - 2000) / 8000 * 100 = 75. A total of zero or less yields 0 instead of dividing by zero.
    /// </summary>
    public int PerfMemUtilization {
      get {
        try {
          return this.PerfTotMem > 0 ? (int)(((double)this.PerfTotMem - this.PerfAvailableMem) / (double)this.PerfTotMem * 100.0) : 0;
        }
        catch (System.Exception) {
          return 0;
        }
      }
    }

    /// <summary>
    /// Copies version, start time, endpoints, heartbeat and performance values from ci, and stamps
    /// LastUpdate with the local time instead of copying it. It holds this instance's lock while
    /// ListOperationsPerSecond takes ci's lock, so ci's rates arrive as one consistent copy.
    /// </summary>
    public void Update(ClusterBaseInfo ci) {
      lock (classLock) {
        Version = ci.Version;
        StartTime = ci.StartTime;
        Host = ci.Host;
        Port = ci.Port;
        ExternalHost = ci.ExternalHost;
        ExternalPort = ci.ExternalPort;
        Heartbeat = ci.Heartbeat;
        PerfProcTime = ci.PerfProcTime;
        PerfAvailableMem = ci.PerfAvailableMem;
        PerfTotMem = ci.PerfTotMem;
        PerfNumThreads = ci.PerfNumThreads;

        // Add cannot meet a duplicate key here, because the source list comes from a dictionary
        // and the target was just cleared.
        opPerSecond.Clear();
        foreach (KeyValuePair<string, double> op in ci.ListOperationsPerSecond()) {
          opPerSecond.Add(op.Key, op.Value);
        }

        LastUpdate = DateTime.Now;
      }
    }

    #region IXmlReadWrite implementation
    /// <summary>
    /// Writes the stored layout. Identity and timestamps go in root attributes, host and exhost
    /// text with port attributes under network, and heartbeat and performance under system. A
    /// root-level operations element gets one child per operation. XmlRead expects exactly this
    /// shape.
    /// </summary>
    public virtual System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, XmlWriteType wt) {
      System.Xml.XmlElement root = doc.CreateElement(XmlNodeName);
      lock (classLock) {
        XmlHelper.AppendAttribute(doc, root, "id", this.Id.ToString());
        XmlHelper.AppendAttribute(doc, root, "ct", this.ClientType.ToString());
        XmlHelper.AppendAttribute(doc, root, "name", this.Name);
        XmlHelper.AppendAttribute(doc, root, "cluster", this.Cluster);
        XmlHelper.AppendAttribute(doc, root, "version", this.Version);
        XmlHelper.AppendAttribute(doc, root, "starttime", StartTime.ToFileTime().ToString());
        XmlHelper.AppendAttribute(doc, root, "updated", LastUpdate.ToFileTime().ToString());

        XmlNode hostnode = XmlHelper.AppendElement(doc, root, "network");
        XmlNode haddnode = XmlHelper.AppendElementInnerText(doc, hostnode, "host", StringUtil.NotNull(this.Host));
        XmlHelper.AppendAttribute(doc, haddnode, "port", this.Port.ToString());

        XmlNode ehaddnode = XmlHelper.AppendElementInnerText(doc, hostnode, "exhost", StringUtil.NotNull(this.ExternalHost));
        XmlHelper.AppendAttribute(doc, ehaddnode, "port", this.ExternalPort.ToString());

        XmlNode systemnode = XmlHelper.AppendElement(doc, root, "system");
        XmlHelper.AppendElementInnerText(doc, systemnode, "heartbeat", this.Heartbeat.ToString());
        XmlHelper.AppendElementInnerText(doc, systemnode, "proctime", this.PerfProcTime.ToString());
        XmlHelper.AppendElementInnerText(doc, systemnode, "freemem", this.PerfAvailableMem.ToString());
        XmlHelper.AppendElementInnerText(doc, systemnode, "totalmem", this.PerfTotMem.ToString());
        XmlHelper.AppendElementInnerText(doc, systemnode, "threads", this.PerfNumThreads.ToString());

        XmlNode operationsnode = XmlHelper.AppendElement(doc, root, "operations");
        // Operation names become element names as they stand, so they must be valid XML names.
        // Values use invariant culture to round-trip through double.Parse in the read methods.
        foreach (KeyValuePair<string, double> op in opPerSecond) {
          XmlHelper.AppendElementInnerText(doc, operationsnode, op.Key, op.Value.ToString(CultureInfo.InvariantCulture));
        }
      }

      return root;
    }

    public virtual bool XmlRead(System.Xml.XmlNode node) {
      // Returns false without touching any field when the lowercased element name differs from
      // XmlNodeName.
      if (node.Name.ToLower().Equals(XmlNodeName)) {
        lock (classLock) {
          Id = node.GetAttributeAsLong("id", 0);
          ClientType = node.GetAttributeAsEnum<Welronix.Remote.Session.ClientType>("ct", Remote.Session.ClientType.Unknown);
          Name = StringUtil.NotNull(node.GetAttribute("name"));
          Cluster = StringUtil.NotNull(node.GetAttribute("cluster"));
          Version = StringUtil.NotNull(node.GetAttribute("version"));
          StartTime = System.DateTime.FromFileTime(node.GetAttributeAsLong("starttime", 0));
          LastUpdate = System.DateTime.FromFileTime(node.GetAttributeAsLong("updated", 0));

          // network may be absent, but when present, both its host and exhost children are
          // dereferenced.
          XmlNode hostnode = node.GetElement("network");
          if (hostnode != null) {
            XmlNode haddnode = hostnode.GetElement("host");
            Host = StringUtil.NotNull(haddnode.InnerText);
            Port = haddnode.GetAttributeAsInt("port", 0);

            XmlNode ehaddnode = hostnode.GetElement("exhost");
            ExternalHost = ehaddnode.InnerText;
            ExternalPort = ehaddnode.GetAttributeAsInt("port", 0);
          }

          XmlNode systemnode = node.GetElement("system");
          if (systemnode != null) {
            Heartbeat = systemnode.GetElementInnerTextAsInt("heartbeat", 0);
            PerfProcTime = systemnode.GetElementInnerTextAsDouble("proctime", 0.0);
            PerfAvailableMem = systemnode.GetElementInnerTextAsLong("freemem", 0);
            PerfTotMem = systemnode.GetElementInnerTextAsLong("totalmem", 0);
            PerfNumThreads = systemnode.GetElementInnerTextAsInt("threads", 0);

            // Rates are cleared only when system exists. The operations element is then looked up
            // on the root node, where XmlWrite places it.
            opPerSecond.Clear();

            XmlNode opsnode = node.GetElement("operations");
            if (opsnode != null && opsnode.HasChildNodes) {
              foreach (XmlNode opnode in opsnode.ChildNodes) {
                opPerSecond[opnode.Name] = double.Parse(opnode.InnerText, CultureInfo.InvariantCulture);
              }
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
