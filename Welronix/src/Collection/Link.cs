using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Collection
{
	/// <summary>
	/// One entry of a SortList: a sort value, the data stored under it and the links to its
	/// neighbours.
	/// </summary>
	public class Link<T> : ICloneable, IXmlReadWrite
	{
		public long Value { get; set; }
		public T Data { get; set; }
		public Link<T> Next { get; set; }
		public Link<T> Previous { get; set; }

		public Link()
		{
		}

		public Link(long value, T data)
		{
			Value = value;
			Data = data;
		}

		/// <summary>
		/// Number of links from this one to the end of the chain, this one included.
		/// </summary>
		public long Count
		{
			get
			{
				long count = 0;
				for (Link<T> link = this; link != null; link = link.Next)
					count++;
				return count;
			}
		}

		/// <summary>
		/// Copies this link and every link after it; the data is shared, not copied.
		/// </summary>
		public object Clone()
		{
			Link<T> head = new Link<T>(Value, Data);
			Link<T> tail = head;
			for (Link<T> link = Next; link != null; link = link.Next)
			{
				tail.Next = new Link<T>(link.Value, link.Data) { Previous = tail };
				tail = tail.Next;
			}
			return head;
		}

		public static string XMLNODENAME = "link";

		public string XmlNodeName { get { return XMLNODENAME; } }

		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlNode node = doc.CreateElement(XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "value", Value);
			IXmlReadWrite x = Data as IXmlReadWrite;
			if (x != null)
				node.AppendChild(x.XmlWrite(doc, wt));
			else if (Data != null)
				node.InnerText = Convert.ToString(Data, CultureInfo.InvariantCulture);
			return node;
		}

		public bool XmlRead(XmlNode node)
		{
			if (!node.Name.Equals(XMLNODENAME))
				return false;
			Value = XmlHelper.GetAttributeAsLong(node, "value", 0);
			if (typeof(IXmlReadWrite).IsAssignableFrom(typeof(T)))
			{
				if (node.FirstChild == null)
					return false;
				IXmlReadWrite x = (IXmlReadWrite)Activator.CreateInstance(typeof(T));
				if (!x.XmlRead(node.FirstChild))
					return false;
				Data = (T)x;
			}
			else
				Data = (T)Convert.ChangeType(node.InnerText, typeof(T), CultureInfo.InvariantCulture);
			return true;
		}
	}

	/// <summary>
	/// Walks a SortList from its first link, giving each link's value and data.
	/// </summary>
	public class SortListEnumerator<T> : IEnumerator<KeyValuePair<long, T>>
	{
		private readonly SortList<T> list;
		private Link<T> current;
		private bool started;

		public SortListEnumerator(SortList<T> list)
		{
			this.list = list;
		}

		public KeyValuePair<long, T> Current
		{
			get { return new KeyValuePair<long, T>(current.Value, current.Data); }
		}

		object IEnumerator.Current { get { return Current; } }

		public bool MoveNext()
		{
			current = started ? (current == null ? null : current.Next) : list.First;
			started = true;
			return current != null;
		}

		public void Reset()
		{
			current = null;
			started = false;
		}

		public void Dispose()
		{
		}
	}
}
