/*
 * Describes one view of statistics data: its view type, domain, path, creation time, period and
 * resolution, plus a list of Statistics entries. The same state round-trips through XmlWrite and
 * XmlRead, where the entries sit under a "data" child element. Clone copies it field by field and
 * clones each entry. Name is not stored; it is derived from the view type.
 */
using System;
using System.Xml;
using System.Collections.Generic;

using Welronix.Xml;
using Welronix.Remote.Statistics;

namespace Welronix.Remote.Data
{
    public class DataView : IDataView, IXmlReadWrite, ICloneable
    {
        public static string XMLNODENAME = "DataView";

        private DataViewType vt;
        private string domain;
        private string path;
        /// <summary>
        /// Windows file time from DateTime.Now.ToFileTime, counted in 100-nanosecond ticks. The
        /// constructors that don't read XML stamp it at construction, and XmlRead replaces it with
        /// the stored value.
        /// </summary>
        private long created;
        private ViewPeriod period;
        private ViewResolution resolution;
        /// <summary>
        /// Created empty and never replaced, so the Data getter hands out this same list and
        /// callers add or remove entries on it directly.
        /// </summary>
        private List<Statistics.Statistics> data = new List<Statistics.Statistics>();


        public DataView()
        {
            created = DateTime.Now.ToFileTime();
        }

        /// <summary>
        /// Throws when XmlRead rejects the node, which happens when its name is not exactly
        /// "DataView".
        /// </summary>
        public DataView(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        /// <summary>
        /// Period and resolution are set here, and XmlWrite stores both.
        /// </summary>
        public DataView(string domain, DataViewType vt, string path,
            ViewPeriod period, ViewResolution resolution)
        {
            this.domain = domain;
            this.vt = vt;
            this.path = path;
            this.period = period;
            this.resolution = resolution;
            created = DateTime.Now.ToFileTime();
        }

        public string Name { get { return vt.ToString(); } }

        public DataViewType ViewType
        {
            get { return vt; }
            set { vt = value; }
        }

        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        public long Created
        {
            get { return created; }
            set { created = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public ViewPeriod Period
        {
            get { return period; }
            set { period = value; }
        }

        public ViewResolution Resolution
        {
            get { return resolution; }
            set { resolution = value; }
        }

        public List<Statistics.Statistics> Data
        {
            get { return data; }
        }


        public string XmlNodeName { get { return XMLNODENAME; } }

        public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement xml = doc.CreateElement(XmlNodeName);
            // created is written as its decimal tick count so that XmlRead can restore it with
            // long.Parse.
            XmlHelper.AppendAttribute(doc, xml, "created", created.ToString());
            XmlHelper.AppendAttribute(doc, xml, "viewtype", vt.ToString());
            XmlHelper.AppendAttribute(doc, xml, "domain", domain);
            XmlHelper.AppendAttribute(doc, xml, "path", path);
            XmlHelper.AppendAttribute(doc, xml, "resolution", resolution.ToString());
            XmlHelper.AppendAttribute(doc, xml, "period", period.ToString());

            XmlNode xmldata = XmlHelper.AppendElement(doc, xml, "data");
            foreach (Statistics.Statistics s in data)
            {
                // Entries are always written in Minimal form, whatever write type the view itself
                // was asked for.
                xmldata.AppendChild(s.XmlWrite(doc, XmlWriteType.Minimal));
            }


            return xml;
        }

        public virtual bool XmlRead(XmlNode node)
        {
            // The name match is case-sensitive: a node named "dataview" returns false and leaves
            // every field unchanged.
            if (node.Name.Equals(XmlNodeName))
            {
                // Enum.Parse throws if the viewtype text is not the name of a DataViewType member.
                vt = (DataViewType)Enum.Parse(typeof(DataViewType),
                    XmlHelper.GetAttribute(node, "viewtype"));
                created = long.Parse(XmlHelper.GetAttribute(node, "created"));
                domain = XmlHelper.GetAttribute(node, "domain");
                path = XmlHelper.GetAttribute(node, "path");
                // Period falls back to ViewPeriod.None and resolution to its default value when
                // absent; the other attributes have no default.
                period = (ViewPeriod)Enum.Parse(typeof(ViewPeriod),
                    XmlHelper.GetAttribute(node, "period", ViewPeriod.None.ToString()));
                resolution = (ViewResolution)Enum.Parse(typeof(ViewResolution),
                    XmlHelper.GetAttribute(node, "resolution", default(ViewResolution).ToString()));

                // Cleared first so that reading into an existing view replaces its entries instead
                // of appending to them.
                data.Clear();
                // Relative XPath: only Statistics elements that are direct children of this node's
                // "data" element are read.
                foreach (XmlNode n in node.SelectNodes("data/" + Statistics.Statistics.XMLNODENAME))
                {
                    data.Add(Statistics.Statistics.Create(n));
                }
                return true;
            }

            return false;
        }

        public object Clone()
        {
            DataView view = new DataView();
            view.vt = vt;
            view.domain = domain;
            view.path = path;
            view.created = created;
            view.period = period;
            view.resolution = resolution;
            if (data.Count > 0)
            {
                // Each entry is cloned, so the copy and the original share no Statistics objects.
                foreach (Statistics.Statistics s in data)
                    view.data.Add(s.Clone() as Statistics.Statistics);
            }
            return view;
        }
    }
}
