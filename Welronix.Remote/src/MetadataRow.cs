/*
 * Represents one metadata entry tied to a parent metadata id, carrying a key, a string value, an
 * index flag, a deletion mark and a store type. Rows are built directly or read from a
 * "metadatarow" XML element, and XmlWrite and XmlRead form a round trip in which the value travels
 * as CDATA or as escaped text and the deletion mark is written only when set. Equals and
 * GetHashCode compare by parent id, key and value, so rows match whatever their own id is, and
 * Clone makes an independent copy of every field.
 */
using System;
using System.Xml;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    /// <summary>
    /// One key/value entry; remove marks it for deletion without dropping it from its set.
    /// </summary>
    public class MetadataRow : IXmlReadWrite, ICloneable
    {
        #region member variables
        /// <summary>
        /// Element name that XmlWrite writes and that XmlRead requires; the comparison in XmlRead
        /// is case-sensitive.
        /// </summary>
        public static string XMLNODENAME = "metadatarow";

        SafeLong id = new SafeLong(0);
        SafeLong metadataId = new SafeLong(0);
        string key;
        string value;
        bool index = false;
        bool remove = false;

        /// <summary>
        /// Stays at the enum's zero value unless set; the XML stores it as its integer value under
        /// "st".
        /// </summary>
        MetadataRowStoreType storeType;
        #endregion

        #region constructor
        /// <summary>
        /// Leaves key and value null, both ids zero and both flags false, for callers that fill in
        /// properties afterwards and for Clone.
        /// </summary>
        public MetadataRow()
        {
        }

        public MetadataRow(long metadataId, string key, string value)
            : this(metadataId, key, value, false)
        {
        }

        public MetadataRow(long metadataId, string key, string value, bool index)
        {
            this.metadataId.Value = metadataId;
            this.key = key;
            Value = value;
            this.index = index;
        }

        public MetadataRow(XmlNode node)
        {
            if (!XmlRead(node)) throw new Exception("Failed to read XmlNode!");
        }
        #endregion

        #region properties
        /// <summary>
        /// For example, a 256-character value is large and a 255-character one is not.
        /// </summary>
        public bool IsLarge { get { return IsValueLarge(value); } }

        public static bool IsValueLarge(string v)
        {
            // Values over 255 characters count as large; null or empty never does.
            return StringUtil.HasContent(v) && v.Length > 255;
        }

        public MetadataRowStoreType StoreType { get { return storeType; } set { storeType = value; } }

        public override string ToString()
        {
            return string.Format("{0}={1} (id={2} mid={3} idx={4}{5})", key, value, id.ToString(), metadataId.ToString(), index.ToString(), remove ? " REMOVE" : "");
        }

        public override bool Equals(object obj)
        {
            bool ret = false;
            // Only another row can be equal; a null key or value compares as a value.
            MetadataRow row = obj as MetadataRow;
            // Equality ignores id, and the hash uses the same fields as equality.
            if (row != null && metadataId.Value == row.metadataId.Value && string.Equals(key, row.key) && string.Equals(value, row.value)) ret = true;
            return ret;
        }

        public override int GetHashCode()
        {
            // Because the parts are summed, a row with key and value swapped hashes the same; that
            // is only a collision, since Equals still tells the two rows apart.
            return metadataId.Value.GetHashCode() + (key == null ? 0 : key.GetHashCode()) + (value == null ? 0 : value.GetHashCode());
        }

        public long Id { get { return id.Value; } set { id.Value = value; } }

        public long MetadataId { get { return metadataId.Value; } set { metadataId.Value = value; } }

        public string Key { get { return key; } set { key = value; } }

        public string Value { get { return value; } set { this.value = value; } }

        public bool Index { get { return index; } set { index = value; } }

        public bool Remove { get { return remove; } set { remove = value; } }
        #endregion
        #region xmlserializer
        public string XmlNodeName { get { return XMLNODENAME; } }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "id", id.Value.ToString());
            XmlHelper.AppendAttribute(doc, node, "mid", metadataId.ToString());
            XmlHelper.AppendAttribute(doc, node, "key", key);
            XmlHelper.AppendAttribute(doc, node, "idx", index.ToString());
            XmlHelper.AppendAttribute(doc, node, "st", ((int)storeType).ToString());
            // Unmarked rows omit the attribute, and the false default in XmlRead restores that
            // state.
            if (remove) XmlHelper.AppendAttribute(doc, node, "remove", "True");

            // A null or empty value writes no child, so both come back as "" after reading; a row
            // whose value was null therefore no longer equals the original after a round trip.
            if (StringUtil.HasContent(value))
            {
                // A value already holding a CDATA start is stored as escaped text, since it cannot
                // sit inside another CDATA section.
                if (value.Contains("<!["))
                {
                    node.InnerText = value;
                }
                else
                {
                    node.AppendChild(doc.CreateCDataSection(value));
                }
            }
            return node;
        }

        /// <summary>
        /// Returns false without touching any field when the element name differs. Otherwise every
        /// field is overwritten, with false passed as the default for missing idx and remove
        /// attributes and zero as the default for a missing st.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            bool ret = false;
            if (node.Name.Equals(XMLNODENAME))
            {
                id.Parse(XmlHelper.GetAttribute(node, "id"));
                metadataId.Parse(XmlHelper.GetAttribute(node, "mid"));
                key = XmlHelper.GetAttribute(node, "key");
                index = XmlHelper.GetAttributeAsBool(node, "idx", false);
                remove = XmlHelper.GetAttributeAsBool(node, "remove", false);
                storeType = (MetadataRowStoreType)XmlHelper.GetAttributeAsInt(node, "st", 0);
                ret = true;
                // InnerText reads either form back; an absent value reads as "", not null.
                value = node.InnerText;
            }
            return ret;
        }
        #endregion
        #region ICloneable
        /// <summary>
        /// Each id is copied into the new row's own SafeLong holders instead of sharing this row's,
        /// so setting Id or MetadataId on the clone leaves the original unchanged.
        /// </summary>
        public object Clone()
        {
            MetadataRow row = new MetadataRow();
            row.id.Value = id.Value;
            row.metadataId.Value = metadataId.Value;
            row.key = key;
            row.index = index;
            row.value = value;
            row.remove = remove;
            row.storeType = storeType;
            return row;
        }
        #endregion
    }
}
