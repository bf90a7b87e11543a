using System;
using System.Collections.Generic;
using System.Xml;
using Welronix.Xml;
using Welronix.Log;

namespace Welronix.Collection
{
	/// <summary>
	/// Zusatzfunktion die verkettete Liste bietet, bei einer int64 Liste werden automatisch alle Elemente aufsteigend sortiert, beim Kopieren bzw. Klonen der Liste werden die Elemente jedoch nur per Referenz übergeben
	/// </summary>
    public class SortList<T> : ICloneable, IXmlReadWrite, System.Collections.Generic.IEnumerable<KeyValuePair<long, T>>
    {
        /// <summary>
        /// Version rises on every change to the name or the links, so a reader can see that the
        /// list changed between two reads.
        /// </summary>
        public SortList() { version = 0; }
        public SortList(string name) : this() { this.name = name; }
        /// <summary>
        /// Builds the list from XML; if the node is not named "sortlist", the list stays empty.
        /// </summary>
        public SortList(XmlNode node) : this() { XmlRead(node); }

        private long version;
        public long Version { get { return version; } }
        
        private string name = "";
        public string Name { get { return name; } set { name = value; version++; } }

        /// <summary>
        /// Links are kept in ascending order of Value; first holds the smallest key and last the
        /// largest, and both are null when the list is empty.
        /// </summary>
        Link<T> first;
        Link<T> last;

        /// <summary>
        /// Überprüft ob die Liste Einträge beinhaltet
        /// </summary>
        /// <returns>true wenn die Liste keine Einträge enthält</returns>
        public bool IsEmpty()
        {
            return (first == null);
        }

		/// <summary>
		/// Gibt Verweiß auf den ersten Eintrag der Liste zurück
		/// </summary>
        public Link<T> First
        {
            get
            {
                return first;
            }
        }

		/// <summary>
		/// Gibt Verweiß auf den letzten Eintrag der Liste zurück
		/// </summary>
        public Link<T> Last
        {
            get
            {
                return last;
            }
        }

        /// <summary>
        /// Löscht die gespeicherten Elemente
        /// </summary>
        public void Clear()
        {
            version++;
            first = last = null;
        }

        /// <summary>
        /// Gibt Anzahl der gespeicherten Elemente zurück
        /// </summary>
        public long Count
        {
            get
            {
				if (first != null)
					return first.Count;
				return 0;
            }
        }

		/// <summary>
		/// Berechnet den medianen Wert der Liste
		/// </summary>
		public long Median
		{
			get
			{
				// -1 is returned for an empty list.
				long value = -1;
				long count = Count;
				if (count > 0)
				{
					// For 5 links the median is index 2. For 4 links it is the mean of indexes 1
					// and 2, e.g. 10 and 21 give 15.5, which is truncated to 15. Each index lookup
					// walks the list from first.
					long median = count / 2;
					if ((count % 2) != 0)
						value = this[median].Value;
					else
						value = (long)(((double)this[median].Value + (double)this[median - 1].Value) / 2);
				}
				return value;
			}
		}

        /// <summary>
        /// Kopiert die Liste wobei die Elemente jedoch nur mit Kopien ihrer Referenzen enthalten sind
        /// </summary>
        public object Clone()
        {
            SortList<T> clone = new SortList<T>();
            clone.name = name;
            if (first != null)
                clone.first = (Link<T>)first.Clone();
            if (last != null)
            {
                clone.last = clone.first;
                while (clone.last.Next != null)
                    clone.last = clone.last.Next;
            }
            // The clone starts with the same Version as the source.
            clone.version = version;
            return clone;
        }

        /// <summary>
        /// Überprüft ob Elemente mit dem übergebenen gleichen Inhalt vorhanden sind, wird mit der Equals Methode des Referenz Types geprüft
        /// </summary>
        /// <param name="data">Referenz auf die zu vergleichenden Daten</param>
        /// <returns>true wenn mindestens ein Element mit gleichen Inhalt vorhanden ist</returns>
        public bool HasValue(T data)
        {
            bool valueExists = false;
            Link<T> iter = first;
            while (iter != null)
            {
                // Equals is called on the stored data, so every stored Data must be non-null or a
                // NullReferenceException follows.
                if (iter.Data.Equals(data))
                {
                    valueExists = true;
                    break;
                }
                iter = iter.Next;
            }
            return valueExists;
        }

        /// <summary>
        /// Gibt Referenz des Links mit dem übergebenen Identifier zurück
        /// </summary>
        public Link<T> Get(long id)
        {
            Link<T> searchLink = null;
            Link<T> iter = first;
            while (iter != null)
            {
                // Keys may repeat. The scan runs in ascending order, so among equal keys the
                // earliest inserted is returned.
                if (iter.Value == id)
                {
                    searchLink = iter;
                    break;
                }
                iter = iter.Next;
            }
            return searchLink;
        }

		/// <summary>
		/// Gibt Referenz des Links am übergebenen Index der Liste zurück
		/// </summary>
		/// <param name="index">Aktueller Index der Liste</param>
		/// <returns>Link am Index</returns>
		public Link<T> this[long index]
		{
			get
			{
				int i = 0;
				Link<T> iter = first;
				// Each call walks from first, so the cost grows with index. A negative index, or
				// one at or beyond Count, yields null.
				while (iter != null && i < (index + 1))
				{
					if (i == index)
						return iter;
					iter = iter.Next;
					i++;
				}
				return null;
			}
		}

        /// <summary>
        /// Gibt Referenz des ersten Links der gleich oder größer ist als der angegebene Identifier zurück
        /// </summary>
        public Link<T> GetMin(long id)
        {
            Link<T> searchLink = null;
            Link<T> iter = first;
            while (iter != null)
            {
                // Because keys ascend, this is the smallest key not below id; e.g. keys 3, 5, 9
                // and id 4 give 5. The result is null if all keys are smaller.
                if (iter.Value >= id)
                {
                    searchLink = iter;
                    break;
                }
                iter = iter.Next;
            }
            return searchLink;
        }

        /// <summary>
        /// Gibt Referenz des letzten Links der gleich oder kleiner ist als der angegebene Identifier zurück
        /// </summary>
        public Link<T> GetMax(long id)
        {
            Link<T> searchLink = null;
            // Scans backwards from last, giving the largest key not above id; e.g. keys 3, 5, 9
            // and id 7 give 5.
            Link<T> iter = last;
            while (iter != null)
            {
                if (iter.Value <= id)
                {
                    searchLink = iter;
                    break;
                }
                iter = iter.Previous;
            }
            return searchLink;
        }

        /// <summary>
        /// Gibt Referenz des ersten Links der die gleichen gespeicherten Daten besitzt, wird mit der Equals Methode des Referenz Types geprüft
        /// </summary>
        /// <param name="data">Referenz auf die zu suchenden Daten</param>
        public Link<T> Get(T data)
        {
            Link<T> searchLink = null;
            Link<T> iter = first;
            while (iter != null)
            {
                if (iter.Data.Equals(data))
                {
                    searchLink = iter;
                    break;
                }
                iter = iter.Next;
            }
            return searchLink;
        }

        /// <summary>
        /// Ersetzt alle Links die den angegebenen Wert besitzen
        /// </summary>
        /// <param name="oldData">Der zu ersetzende vorhandene Wert</param>
        /// <param name="newData">Der einzufügende Wert</param>
        /// <returns>Anzahl der ersetzten Einträge</returns>
        public int UpdateValue(T oldData, T newData)
        {
            int updatedValues = 0;
            Link<T> iter = first;
            while (iter != null)
            {
                if (iter.Data.Equals(oldData))
                {
                    // Matches are replaced in place, so keys and order stay unchanged.
                    iter.Data = newData;
                    updatedValues++;
                }
                version++;
                iter = iter.Next;
            }
            return updatedValues;
        }

        public bool UpdateValue(T data, long newValue)
        {
            Link<T> iter = first;
            while (iter != null)
            {
                if (iter.Data.Equals(data))
                {
                    // A new key needs a remove and a reinsert to keep the ascending order, and the
                    // data gets a new Link.
                    Remove(iter);
                    Insert(newValue, data);
                    version++;
                    // Only the first match is moved. Returning here also matters because Remove
                    // has cleared iter.Next.
                    return true;
                }
                iter = iter.Next;
            }
            return false;
        }

        public void Insert(long key, T data)
        {
            Insert(new Link<T>(key, data));
        }

        /// <summary>
        /// Fügt einen Link bzw. ein Element sortiert nach seinem Wert in die Liste ein
        /// </summary>
        public void Insert(Link<T> newLink)
        {
            Link<T> before = null;
            Link<T> after = first;
            if (after != null)
            {
                // A key at or above the largest one is appended without a walk, so inserts in
                // ascending key order take constant time.
                if (newLink.Value >= last.Value)
                {
                    before = last;
                    after = null;
                }
                else
                {
                    while (after != null)
                    {
                        // Using >= places the new link after every link with an equal key, so
                        // equal keys keep their insertion order.
                        if (newLink.Value >= after.Value)
                        {
                            before = after;
                            after = after.Next;
                        }
                        else
                            break;
                    }
                }
            }

            if (before == null)
                first = newLink;
            else
                before.Next = newLink;
            // newLink's own Next and Previous are overwritten, so it must not belong to another
            // list.
            newLink.Next = after;
            newLink.Previous = before;
            if (after == null)
                last = newLink;
            else
                after.Previous = newLink;

            version++;
        }

        /// <summary>
        /// There is no ordering check here; the caller must choose link so that the ascending order
        /// holds.
        /// </summary>
        protected void InsertBefore(Link<T> link, Link<T> newLink)
        {
            if (link.Previous == null)
                first = newLink;
            else
                link.Previous.Next = newLink;
            newLink.Next = link;
            newLink.Previous = link.Previous;
            link.Previous = newLink;
            if (newLink.Next == null)
                last = newLink;

            version++;
        }

        /// <summary>
        /// Löscht den ersten gefundenen Link mit dem übergebenen Identifier
        /// </summary>
        /// <param name="id">Eindeutige Id</param>
        /// <returns>Den Link mit der übergebenen ID</returns>
        public Link<T> Remove(long id)
        {
            Link<T> link = Get(id);
            if (link != null)
                Remove(link);
            return link;
        }

        /// <summary>
        /// Löscht den ersten gefundenen Link mit den gleichen gespeicherten Daten, wird mit der Equals Methode des Referenz Types geprüft
        /// </summary>
        /// <param name="obj">Referenz auf die zu suchenden Daten</param>
        /// <returns>Der gepspeicherte Link</returns>
        public Link<T> Remove(T obj)
        {
            Link<T> removeLink = null;
            Link<T> iter = first;
            while (iter != null)
            {
                if (iter.Data.Equals(obj))
                {
                    removeLink = iter;
                    // The break is needed because Remove clears iter.Next.
                    Remove(iter);
                    break;
                }
                iter = iter.Next;
            }
            return removeLink;
        }

        /// <summary>
        /// Löscht die übergebenen Link
        /// </summary>
        /// <param name="link">Link der gelöscht werden soll</param>
        public void Remove(Link<T> link)
        {
            // link must belong to this list, since first and last are updated from its neighbours
            // without any check.
            if (link.Previous == null)
                first = link.Next;
            else
                link.Previous.Next = link.Next;
            if (link.Next == null)
                last = link.Previous;
            else
                link.Next.Previous = link.Previous;
            // Clearing the pointers lets the removed link be inserted again without bringing its
            // old neighbours along.
            link.Next = null;
            link.Previous = null;

            version++;
        }

        /// <summary>
        /// Löscht den ersten Link der Liste
        /// </summary>
        /// <returns>Der gelöschte erste Link</returns>
        public Link<T> RemoveFirst()
        {
            // Returns null when the list is empty.
            Link<T> deleteLink = null;
            if (first != null)
            {
                deleteLink = first;
                first = first.Next;
                if (first == null)
                    last = null;
                else
                {
                    if (first.Next == null)
                        last = first;
                    first.Previous = null;
                }

                version++;
            }
            return deleteLink;
        }

        public T[] ToArray()
        {
            return ToArray(false);
        }

        public T[] ToArray(bool desc)
        {
            // An empty list gives null, not an empty array.
            T[] retValue = null;
            long count = Count;
            if (count > 0)
            {
                retValue = new T[count];
                Link<T> link = desc ? last : first;
                int i = 0;
                while (link != null)
                {
                    retValue[i] = link.Data;
                    link = desc ? link.Previous : link.Next;
                    i++;
                }
            }
            return retValue;
        }

        public Dictionary<T, long> ToDictionary()
        {
            return ToDictionary(long.MaxValue, true);
        }

        public Dictionary<T, long> ToDictionary(long maxItems, bool descendant)
        {
            Dictionary<T, long> retValue = new Dictionary<T, long>();
            if (Count > 0 && maxItems > 0)
            {
                // descendant true starts at first and moves to larger keys, so maxItems 3 gives
                // the three smallest keys; false starts at last.
                Link<T> link = descendant ? first : last;
                long i = 0;
                while (link != null && i < maxItems)
                {
                    // Dictionary.Add throws ArgumentException if two links hold equal data.
                    retValue.Add(link.Data, link.Value);
                    link = descendant ? link.Next : link.Previous;
                    i++;
                }
            }
            return retValue;
        }

        public List<T> ToList()
        {
            return ToList(long.MaxValue, true);
        }

        public List<T> ToList(long maxItems, bool descendant)
        {
            return ToList(maxItems, descendant, false);
        }

        public List<T> ToList(long maxItems, bool descendant, bool clone)
        {
            List<T> retValue = new List<T>();
            if (Count > 0 && maxItems > 0)
            {
                Link<T> link = descendant ? first : last;
                long i = 0;
                while (link != null && i < maxItems)
                {
                    T t;
                    // Cloning depends on the static type T implementing ICloneable; otherwise the
                    // references are copied even when clone is true.
                    if (clone && typeof(ICloneable).IsAssignableFrom(typeof(T)))
                        t = (T)((ICloneable)link.Data).Clone();
                    else
                        t = link.Data;

                    retValue.Add(t);
                    link = descendant ? link.Next : link.Previous;
                    i++;
                }
            }
            return retValue;
        }

        public static string XMLNODENAME = "sortlist";

        public string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode node = doc.CreateElement(XMLNODENAME);
            XmlHelper.AppendAttribute(doc, node, "name", name);

            Link<T> link = first;
            while (link != null)
            {
                // A link that fails to write is logged and left out, so the XML can hold fewer
                // entries than the list.
                try
                {
                    node.AppendChild(link.XmlWrite(doc, wt));
                }
                catch (Exception e)
                {
                    Logger.LogDBMonConsole("EXCEPTION while writing Link -> " + e.ToString());
                }
                link = link.Next;
            }
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node.Name.Equals(XMLNODENAME))
            {
                // The list is cleared only after the name has matched; a node with another name
                // leaves the contents untouched.
                this.Clear();
                name = XmlHelper.GetAttribute(node, "name");
                if (node.HasChildNodes)
                {
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        Link<T> link = new Link<T>();
                        // Children go through Insert, so the result is sorted whatever order the
                        // XML had. Children whose XmlRead fails are skipped.
                        if (link.XmlRead(childNode))
                            Insert(link);
                    }
                }
                // Version rises even when no child was read.
                version++;
                return true;
            }
            return false;
        }

        public System.Collections.Generic.IEnumerator<KeyValuePair<long, T>> GetEnumerator()
        {
            return new SortListEnumerator<T>(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
