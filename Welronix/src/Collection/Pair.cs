using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Welronix.Xml;

namespace Welronix.Collection
{
	/// <summary>
	/// Non-generic base of Pair, so pairs of any types can be written through one reference.
	/// </summary>
	[Serializable]
	public abstract class PairBase : IXmlReadWrite
	{
		public static string XMLNODENAME = "pair";

		public virtual string XmlNodeName { get { return XMLNODENAME; } }
		public abstract XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt);
		public abstract bool XmlRead(XmlNode node);

		/// <summary>
		/// Simple values are kept as attribute text, IXmlReadWrite values as a child element.
		/// </summary>
		protected static void WriteValue(XmlDocument doc, XmlNode node, string name, object value, XmlWriteType wt)
		{
			IXmlReadWrite x = value as IXmlReadWrite;
			if (x != null)
				XmlHelper.AppendElement(doc, node, name).AppendChild(x.XmlWrite(doc, wt));
			else if (value != null)
				XmlHelper.AppendAttribute(doc, node, name, Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		protected static T ReadValue<T>(XmlNode node, string name)
		{
			Type t = typeof(T);
			if (typeof(IXmlReadWrite).IsAssignableFrom(t))
			{
				XmlElement e = XmlHelper.GetElement(node, name);
				if (e == null || e.FirstChild == null)
					return default(T);
				IXmlReadWrite x = (IXmlReadWrite)Activator.CreateInstance(t);
				x.XmlRead(e.FirstChild);
				return (T)x;
			}
			string s = XmlHelper.GetAttribute(node, name);
			if (s == null)
				return default(T);
			t = Nullable.GetUnderlyingType(t) ?? t;
			if (t.IsEnum)
				return (T)Enum.Parse(t, s);
			return (T)Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
		}
	}

	[Serializable]
	public class Pair<A, B> : PairBase
	{
		public A First { get; set; }
		public B Second { get; set; }

		public Pair()
		{
		}

		public Pair(A first, B second)
		{
			First = first;
			Second = second;
		}

		public Pair(XmlNode node)
		{
			XmlRead(node);
		}

		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlNode node = doc.CreateElement(XmlNodeName);
			WriteValue(doc, node, "first", First, wt);
			WriteValue(doc, node, "second", Second, wt);
			return node;
		}

		public override bool XmlRead(XmlNode node)
		{
			if (!node.Name.Equals(XmlNodeName))
				return false;
			First = ReadValue<A>(node, "first");
			Second = ReadValue<B>(node, "second");
			return true;
		}

		public override bool Equals(object obj)
		{
			Pair<A, B> p = obj as Pair<A, B>;
			return p != null && EqualityComparer<A>.Default.Equals(First, p.First) && EqualityComparer<B>.Default.Equals(Second, p.Second);
		}

		public override int GetHashCode()
		{
			return (First == null ? 0 : First.GetHashCode()) * 31 + (Second == null ? 0 : Second.GetHashCode());
		}

		public override string ToString()
		{
			return "(" + First + ", " + Second + ")";
		}
	}

	[Serializable]
	public class Tuple<A, B, C>
	{
		public A First { get; set; }
		public B Second { get; set; }
		public C Third { get; set; }

		public Tuple(A first, B second, C third)
		{
			First = first;
			Second = second;
			Third = third;
		}
	}

	[Serializable]
	public class Tuple5<A, B, C, D, E>
	{
		public A First { get; set; }
		public B Second { get; set; }
		public C Third { get; set; }
		public D Fourth { get; set; }
		public E Fifth { get; set; }

		public Tuple5(A first, B second, C third, D fourth, E fifth)
		{
			First = first;
			Second = second;
			Third = third;
			Fourth = fourth;
			Fifth = fifth;
		}
	}
}
