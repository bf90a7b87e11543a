using System;
using System.Xml;

using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote {
    /// <summary>
    /// Call-timing counters. Times are in ticks as given by the caller, and the average is derived
    /// from tot and invokes.
    /// </summary>
    public class InvokeStatistics : ICloneable, IXmlReadWrite {
        public static string XMLNODENAME = "invokestat";
        public InvokeStatistics() { }

        /// <summary>
        /// Constructor reading from XML.
        /// </summary>        
        public InvokeStatistics(XmlNode node) {
            // Throws if the node name is not XMLNODENAME.
            if (!this.XmlRead(node)) {
                throw new Exception("Failed to read XmlNode!");
            }
        }

        private Counter invokes = new Counter("invokes", 0);
        private SafeLong min = new SafeLong(0);
        private SafeLong max = new SafeLong(0);
        private SafeLong tot = new SafeLong(0);

        /// <summary>
        /// Clear the invoke statistics
        /// </summary>
        public void Clear() {
            invokes.Value = 0;
            min.Value = 0;
            max.Value = 0;
            tot.Value = 0;
        }

        /// <summary>
        /// Add a new timing measurement
        /// </summary>
        public void AddTime(long tspan) {
            // The count and the total are updated as separate steps, so a concurrent reader may
            // see one updated without the other.
            invokes.Increment();
            tot.Append(tspan);

            // A min of 0 means no measurement yet. A measurement of 0 is therefore replaced by the
            // next one.
            if (min.Value == 0 || tspan < min.Value) {
                min.Value = tspan;
            }
            if (tspan > max.Value) {
                max.Value = tspan;
            }
        }

        /// <summary>
        /// Number of invokes
        /// </summary>
        public long Invokes {
            get { return invokes.Value; }
        }

        /// <summary>
        /// Minimum time (in ticks) used for one invoke
        /// </summary>
        public long Min {
            get { return min.Value; }
        }

        /// <summary>
        /// Maximum time (in ticks) used for one invoke
        /// </summary>
        public long Max {
            get { return max.Value; }
        }

        /// <summary>
        /// Average time (in ticks) used for one invoke
        /// </summary>
        public long Med {
            // The average is truncated toward zero. For example, tot 900 over 4 invokes gives 225,
            // and 10 over 4 gives 2. With no invokes the result is 0, not a division by zero.
            get { return invokes.Value > 0 ? (long)((double)tot.Value / (double)invokes.Value) : 0; }
        }

        /// <summary>
        /// Total time used(in ticks), also known as Accumulated time
        /// </summary>
        public long Tot {
            get { return tot.Value; }
        }

        /// <summary>
        /// New counters are created and filled with the values, so the clone and the original
        /// update independently.
        /// </summary>
        public object Clone() {
            InvokeStatistics res = new InvokeStatistics();
            res.invokes.Value = this.invokes.Value;
            res.min.Value = this.min.Value;
            res.max.Value = this.max.Value;
            res.tot.Value = this.tot.Value;
            return res;
        }

        public string XmlNodeName {
            get { return XMLNODENAME; }
        }

        /// <summary>
        /// Write xml
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
            XmlElement node = doc.CreateElement(XMLNODENAME);

            // Values are written with the current culture's ToString, and XmlRead parses them with
            // long.Parse under the same culture.
            XmlHelper.AppendAttribute(doc, node, "invokes", invokes.Value.ToString());
            XmlHelper.AppendAttribute(doc, node, "min", min.Value.ToString());
            XmlHelper.AppendAttribute(doc, node, "max", max.Value.ToString());
            XmlHelper.AppendAttribute(doc, node, "tot", tot.Value.ToString());

            return node;
        }

        /// <summary>
        /// Read xml
        /// </summary>
        public bool XmlRead(XmlNode node) {
            if (node.Name.Equals(XMLNODENAME)) {
                // A missing attribute becomes -1. A non-numeric value makes long.Parse throw
                // FormatException.
                invokes.Value = long.Parse(XmlHelper.GetAttribute(node, "invokes", "-1"));
                min.Value = long.Parse(XmlHelper.GetAttribute(node, "min", "-1"));
                max.Value = long.Parse(XmlHelper.GetAttribute(node, "max", "-1"));
                tot.Value = long.Parse(XmlHelper.GetAttribute(node, "tot", "-1"));
                return true;
            }
            // Returns false without changing anything when the node has another name.
            return false;
        }
    }
}
