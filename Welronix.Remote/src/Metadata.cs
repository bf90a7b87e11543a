/*
 * Keeps a named set of string key/value rows tied to a parent id and a domain id, and converts it
 * to and from XML, a 64-bit checksum and a cache key. Every typed getter and setter stores its
 * value as text and goes through GetValue or AddRow, so all writes share one path. Property
 * setters and row changes raise a needsUpdate flag that only the NeedsUpdate setter lowers.
 * RemoveRow and RemoveRows only mark rows, which stay readable and serialized until
 * ClearRemovedRows purges them. Methods lock on the row dictionary while they touch it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Welronix.Checksum;
using Welronix.Collection;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote
{
    public class Metadata : IXmlReadWrite
    {
        /// <summary>
        /// Element name that XmlWrite emits and that XmlRead requires, compared case-sensitively.
        /// </summary>
        public static string XMLNODENAME = "metadata";

        private SafeLong id = new SafeLong(0);
        private SafeLong domainId = new SafeLong(0);
        private string parentId;
        private string name;
        /// <summary>
        /// Rows keyed by their Key; the key is unique, so a second AddRow with the same key updates
        /// the existing row instead of adding another.
        /// </summary>
        private Dictionary<string, MetadataRow> rows = new Dictionary<string, MetadataRow>();

        #region state properties    
        /// <summary>
        /// Raised by setters and row changes; nothing in this class lowers it except an explicit
        /// NeedsUpdate = false.
        /// </summary>
        private bool needsUpdate = false;
        private LoadState loadState;
        #endregion

        #region constructor
        public Metadata()
        {
        }

        public Metadata(string parentId, string name)
        {
            this.parentId = parentId;
            this.name = name;
        }

        public Metadata(string parentId, string name, long domainId)
            : this(parentId, name)
        {
            // Writes the field directly rather than through DomainId, so a newly built instance
            // starts with needsUpdate still false.
            this.domainId.Value = domainId;
        }

        public Metadata(XmlNode node)
        {
            // XmlRead fails only when the element name is not "metadata", so that is the case this
            // constructor rejects.
            if (!XmlRead(node)) throw new Exception("Failed to read XmlNode!");
        }
        #endregion

        #region properties
        public string CacheKey
        {
            get
            {
                // For parentId "p1" and name "cfg" the key is "p1_cfg"; if either part has no
                // content the result is null rather than a partial key.
                if (StringUtil.HasContent(parentId) && StringUtil.HasContent(name)) return string.Format("{0}_{1}", parentId, name);
                else return null;
            }
        }

        public override string ToString()
        {
            return name + "[" + parentId + "]";
        }

        public bool NeedsUpdate { get { return needsUpdate; } set { needsUpdate = value; } }

        public LoadState LoadState { get { return loadState; } set { loadState = value; } }

        public long Id
        {
            get
            {
                return id.Value;
            }
            set
            {
                id.Value = value;
                // The flag is raised even when the new value equals the old one.
                needsUpdate = true;
            }
        }

        public long DomainId
        {
            get
            {
                return domainId.Value;
            }
            set
            {
                domainId.Value = value;
                needsUpdate = true;
            }
        }

        public string ParentId
        {
            get
            {
                return parentId;
            }
            set
            {
                parentId = value;
                needsUpdate = true;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                needsUpdate = true;
            }
        }
        #endregion

        #region helper function
        /// <summary>
        /// Merges rows from source: live rows are added or updated through AddRow, and rows marked
        /// Remove in source mark the matching row here only when remove is true. The result is true
        /// if anything was added or updated or if a removal was requested, even for a key this
        /// instance lacks.
        /// </summary>
        public bool UpdateMetadata(Metadata source, bool remove)
        {
            bool ret = false;
            // This local shadows the field, so it holds source's live rows while this.rows is the
            // dictionary being changed.
            MetadataRow[] rows = source.GetRows(false);
            if (rows != null)
            {
                for (int i = 0; i < rows.Length; i++)
                {
                    if (rows[i].Remove)
                    {
                        if (remove)
                        {
                            if (HasRow(rows[i].Key))
                            {
                                lock (this.rows)
                                {
                                    // Only marks the row; unlike RemoveRow, this path does not
                                    // raise needsUpdate.
                                    this.rows[rows[i].Key].Remove = true;
                                }
                            }
                            ret = true;
                        }
                    }
                    else
                    {
                        if (AddRow(rows[i])) ret = true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// add row
        /// </summary>
        public bool AddRow(string key, string value)
        {
            // Builds a fresh row carrying this metadata's id, then uses the shared
            // update-or-insert path.
            return AddRow(new MetadataRow(id.Value, key, value));
        }

        /// <summary>
        /// add row
        /// </summary>
        public bool AddRow(MetadataRow row)
        {
            bool ret = false;
            // Writes the id onto the row the caller passed in, not just onto the stored copy.
            row.MetadataId = id.Value;

            lock (rows)
            {
                if (rows.ContainsKey(row.Key))
                {
                    // needsUpdate is raised only when StringUtil.IsEqual reports a different
                    // value; Index is copied either way without raising the flag.
                    if (!StringUtil.IsEqual(rows[row.Key].Value, row.Value, true)) needsUpdate = true;

                    MetadataRow mrow = rows[row.Key];
                    mrow.Value = row.Value;
                    mrow.Index = row.Index;
                    ret = true;
                }
                else
                {
                    // A clone is stored so later edits the caller makes to its own row do not
                    // reach this dictionary.
                    MetadataRow mrow = row.Clone() as MetadataRow;
                    mrow.MetadataId = Id;
                    rows.Add(row.Key, mrow);
                    ret = needsUpdate = true;
                }
                // Any add or update clears a pending removal mark, so setting a marked key revives
                // it.
                rows[row.Key].Remove = false;
            }
            // Both branches set ret to true, so a call that gets this far returns true.
            return ret;
        }

        public void AddRows(MetadataRow[] rlist)
        {
            if (rlist != null && rlist.Length > 0)
            {
                for (int i = 0; i < rlist.Length; i++)
                {
                    // Only Key and Value are passed on, so other properties of the given rows are
                    // not carried over.
                    AddRow(rlist[i].Key, rlist[i].Value);
                }
            }
        }

        public ulong GetChecksum()
        {
            StringBuilder sb = new StringBuilder();
            // For name "cfg", parentId "p1", domainId 3 and id 7 the prefix is "cfg#p1#3#7", and a
            // row a=1 appends "#a=1".
            sb.AppendFormat("{0}#{1}#{2}#{3}", StringUtil.NotNull(name), StringUtil.NotNull(parentId), domainId.Value, id.Value);

            lock (rows)
            {
                // Rows are appended in dictionary enumeration order, and rows marked for removal
                // are included.
                foreach (MetadataRow r in rows.Values)
                {
                    sb.AppendFormat("#{0}={1}", StringUtil.NotNull(r.Key), StringUtil.NotNull(r.Value));
                }
            }
            return Sha256.GetUInt64HashCode(sb.ToString());
        }

        public void ClearRows()
        {
            lock (rows)
            {
                // Deletes at once, with no removal marks left behind.
                rows.Clear();
                needsUpdate = true;
            }
        }

        public void ClearRemovedRows()
        {
            lock (rows)
            {
                bool hit = true;

                // A Dictionary cannot be changed while it is being enumerated, so the loop deletes
                // one marked row, breaks out, and rescans until a full pass finds none.
                while (hit)
                {
                    hit = false;
                    foreach (KeyValuePair<string, MetadataRow> p in rows)
                    {
                        if (p.Value.Remove)
                        {
                            rows.Remove(p.Key);
                            hit = true;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// remove row
        /// </summary>
        public void RemoveRow(string key)
        {
            RemoveRow(key, false);
        }

        /// <summary>
        /// remove row
        /// </summary>
        public void RemoveRow(string key, bool remove)
        {
            lock (rows)
            {
                MetadataRow r;

                // A missing key is ignored and leaves needsUpdate untouched.
                if (rows.TryGetValue(key, out r))
                {
                    // remove true deletes the row now; false only marks it for ClearRemovedRows.
                    if (remove) rows.Remove(key);
                    else r.Remove = true;
                    needsUpdate = true;
                }
            }
        }

        /// <summary>
        /// remove rows
        /// </summary>
        public void RemoveRows(string key, MatchType mt)
        {
            lock (rows)
            {
                foreach (KeyValuePair<string, MetadataRow> p in rows)
                {
                    // Only a property of each row is changed, not the dictionary, so marking
                    // inside the foreach is allowed.
                    if (Match.Test(p.Key, key, mt))
                    {
                        p.Value.Remove = true;
                        needsUpdate = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// Reading a missing key gives null; assigning goes through AddRow and raises needsUpdate
        /// on insert or change.
        /// </summary>
        public string this[string key] { get { return GetValue(key); } set { SetValue(key, value); } }

        /// <summary>
        /// get value with key
        /// </summary>
        public string GetValue(string key)
        {
            string ret = null;
            MetadataRow row = GetRow(key);

            // A row marked for removal is still found here and returns its value.
            if (row != null)
            {
                // A present row always passes through StringUtil.NotNull, while only a missing key
                // yields null, so callers can tell the two apart.
                ret = StringUtil.NotNull(row.Value);
            }
            return ret;
        }

        /// <summary>
        /// get value with key, default if missing.
        /// </summary>
        public string GetValue(string key, string defaultValue)
        {
            return GetValue(key, defaultValue, false);
        }

        /// <summary>
        /// get value with key, default if missing.
        /// </summary>
        public string GetValue(string key, string defaultValue, bool setDefaultValue)
        {
            string ret = GetValue(key);
            if (ret == null)
            {
                ret = defaultValue;
                if (setDefaultValue)
                {
                    // Stores the default so later reads find it, which also raises needsUpdate.
                    AddRow(key, defaultValue);
                }
            }
            return ret;
        }

        /// <summary>
        /// get bool with key, default if missing.
        /// </summary>
        public bool GetBool(string key, bool defaultValue)
        {
            return GetBool(key, defaultValue, false);
        }

        /// <summary>
        /// get bool with key, default if missing.
        /// </summary>
        public bool GetBool(string key, bool defaultValue, bool setDefaultValue)
        {
            string val = GetValue(key);
            if (val == null)
            {
                // bool.ToString gives "True" or "False", which Boolean.TryParse accepts.
                val = defaultValue.ToString();
                if (setDefaultValue)
                {
                    SetValue(key, val);
                }
            }
            bool ret;
            // An unparsable stored value such as "yes" makes TryParse leave ret false, so the
            // result is false, not the default.
            Boolean.TryParse(val, out ret);
            return ret;
        }

        /// <summary>
        /// get int with key, default if missing.
        /// </summary>
        public int GetInt(string key, int defaultValue)
        {
            return GetInt(key, defaultValue, false);
        }

        /// <summary>
        /// get int with key, default if missing.
        /// </summary>
        public int GetInt(string key, int defaultValue, bool setDefaultValue)
        {
            // The long result is cast to int; in an unchecked context a stored "4294967297"
            // becomes 1.
            return (int)GetLong(key, (long)defaultValue, setDefaultValue);
        }

        /// <summary>
        /// get long with key, default if missing.
        /// </summary>
        public long GetLong(string key, long defaultValue)
        {
            return GetLong(key, defaultValue, false);
        }

        /// <summary>
        /// get long with key, default if missing.
        /// </summary>
        public long GetLong(string key, long defaultValue, bool setDefaultValue)
        {
            string val = GetValue(key);
            if (val == null)
            {
                val = defaultValue.ToString();
                if (setDefaultValue)
                {
                    SetValue(key, val);
                }
            }
            long ret;
            // An unparsable stored value yields 0 rather than defaultValue.
            Int64.TryParse(val, out ret);
            return ret;
        }

        /// <summary>
        /// get string list with key.
        /// </summary>
        public string[] GetListValue(string key)
        {
            string[] r = null;
            string v = GetValue(key);

            if (v != null)
            {
                // Items are joined with '#', so an item containing '#' splits into several; a
                // stored "" gives one empty item, not an empty array.
                r = v.Split('#');
            }
            return r;
        }

        /// <summary>
        /// get string list with key
        /// </summary>
        public string[] GetListValue(string key, string[] defaultValue, bool setDefaultValue)
        {
            string[] r = GetListValue(key);

            if (r == null)
            {
                r = defaultValue;
                if (setDefaultValue)
                {
                    SetListValue(key, defaultValue);
                }
            }
            return r;
        }

        /// <summary>
        /// SetLong(number)
        /// </summary>
        public void SetLong(string key, long value)
        {
            SetValue(key, value.ToString());
        }

        /// <summary>
        /// SetInt(number)
        /// </summary>
        public void SetInt(string key, int value)
        {
            SetValue(key, value.ToString());
        }

        /// <summary>
        /// SetBool(true/false)
        /// </summary>
        public void SetBool(string key, bool value)
        {
            SetValue(key, value.ToString());
        }

        /// <summary>
        /// set value with key.
        /// </summary>
        public void SetValue(string key, string value)
        {
            AddRow(key, value);
        }

        public void SetListValue(string key, string[] value)
        {
            // A null or empty array is stored as "", which reads back as a one-item list holding
            // "".
            string val = "";

            if (value != null && value.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string s in value)
                {
                    // A separator is added only once the builder has text, so leading empty items
                    // vanish: ["", "x"] is stored as "x".
                    if (sb.Length > 0) sb.Append("#");
                    sb.Append(s);
                }
                val = sb.ToString();
            }
            AddRow(key, val);
        }

        public void AddListValue(string key, string value)
        {
            string[] newlist;
            string[] oldlist = GetListValue(key, null, false);

            if (oldlist != null)
            {
                // Appends after the existing items; a missing key starts a one-item list instead.
                newlist = new string[oldlist.Length + 1];
                oldlist.CopyTo(newlist, 0);
                newlist[oldlist.Length] = value;
            }
            else
            {
                newlist = new string[] { value };
            }
            SetListValue(key, newlist);
        }

        public void RemoveListValue(string key, string value)
        {
            string[] oldlist = GetListValue(key, null, false);

            if (oldlist != null)
            {
                List<string> list = new List<string>(oldlist);
                // Only the first match, compared case-insensitively under the current culture, is
                // removed; breaking right after the Remove avoids continuing to enumerate a list
                // that has changed.
                foreach (string s in list)
                {
                    if (s.Equals(value, StringComparison.CurrentCultureIgnoreCase))
                    {
                        list.Remove(s);
                        if (list.Count > 0) SetListValue(key, list.ToArray());
                        else SetValue(key, "");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// return metadatarow
        /// </summary>
        public MetadataRow GetRow(string key)
        {
            MetadataRow ret = null;
            lock (rows)
            {
                // Returns the live stored row, so changes made through it skip AddRow and never
                // raise needsUpdate.
                rows.TryGetValue(key, out ret);
            }
            return ret;
        }

        public bool HasRows()
        {
            bool ret = false;
            lock (rows)
            {
                ret = rows.Count > 0;
            }
            return ret;
        }

        public bool HasRow(string key)
        {
            bool ret;
            lock (rows)
            {
                ret = rows.ContainsKey(key);
            }
            return ret;
        }

        public bool HasRowContent(string key)
        {
            MetadataRow row = GetRow(key);
            // A present row with a null or empty value counts as having no content.
            return row != null && StringUtil.HasContent(row.Value);
        }

        /// <summary>
        /// return all metadatarows
        /// </summary>
        public MetadataRow[] GetRows(bool clone)
        {
            MetadataRow[] ret = null;
            lock (rows)
            {
                // An empty dictionary gives null, not an empty array; clone false hands out the
                // live rows.
                if (rows.Count > 0)
                {
                    int i = 0;
                    ret = new MetadataRow[rows.Count];
                    foreach (MetadataRow row in rows.Values)
                    {
                        if (clone)
                        {
                            ret[i] = (MetadataRow)row.Clone();                            
                        }
                        else
                        {
                            ret[i] = row;                            
                        }
                        i++;
                    }
                }
            }
            return ret;
        }

        public MetadataRow[] GetRows(string key, MatchType mt, bool clone)
        {
            List<MetadataRow> list = new List<MetadataRow>();

            lock (rows)
            {
                if (rows.Count > 0)
                {
                    foreach (MetadataRow row in rows.Values)
                    {
                        if (Match.Test(row.Key, key, mt))
                        {
                            if (clone)
                            {
                                list.Add((MetadataRow)row.Clone());
                            }
                            else
                            {
                                list.Add(row);
                            }
                        }
                    }
                }
            }
            // Matching rows include those marked for removal; no match gives null.
            return list.Count > 0 ? list.ToArray() : null;
        }
        #endregion

        #region xmlserializer    
        public string XmlNodeName { get { return XMLNODENAME; } }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement node = doc.CreateElement(XMLNODENAME);
            // Identity goes into attributes: id, did for the domain, pid for the parent and name.
            XmlHelper.AppendAttribute(doc, node, "id", id.ToString());
            XmlHelper.AppendAttribute(doc, node, "did", domainId.ToString());
            XmlHelper.AppendAttribute(doc, node, "pid", parentId);
            XmlHelper.AppendAttribute(doc, node, "name", name);

            lock (rows)
            {
                foreach (MetadataRow row in rows.Values)
                {
                    // Every stored row is written, including rows marked for removal.
                    node.AppendChild(row.XmlWrite(doc, wt));                    
                }
            }
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.Equals(XMLNODENAME))
            {
                // A missing id or did attribute is parsed as "0".
                id.Parse(XmlHelper.GetAttribute(node, "id", "0"));
                domainId.Parse(XmlHelper.GetAttribute(node, "did", "0"));
                parentId = XmlHelper.GetAttribute(node, "pid");
                name = XmlHelper.GetAttribute(node, "name");

                lock (rows)
                {
                    // Existing rows are discarded; every child node, of any kind, is read as a
                    // row.
                    rows.Clear();
                    foreach (XmlNode cnode in node.ChildNodes)
                    {
                        MetadataRow row = new MetadataRow(cnode);
                        // Dictionary.Add throws on a duplicate key, so XML with two rows of the
                        // same key fails partway through reading.
                        rows.Add(row.Key, row);
                    }
                }
                return true;
            }
            return false;
        }
        #endregion

        #region ICloneable
        public object Clone()
        {
            // The copy gets its own id and domain holders and deep-cloned rows; needsUpdate and
            // loadState are not copied and keep their defaults.
            Metadata c = new Metadata();
            c.id.Value = id.Value;
            c.domainId.Value = domainId.Value;
            c.parentId = parentId;
            c.name = name;

            lock (rows)
            {
                foreach (MetadataRow r in rows.Values)
                {                    
                    MetadataRow mr = (MetadataRow)r.Clone();
                    c.rows.Add(mr.Key, mr);
                }
            }
            return c;
        }
        #endregion
    }
}
