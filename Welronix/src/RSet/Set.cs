using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Welronix.Xml;

namespace Welronix.RSet
{
	/// <summary>
	/// An ordered map of keys to RSetObjects. In XML each key is an element (its name encoded
	/// with XmlConvert) holding the value's element: &lt;set&gt;&lt;key&gt;&lt;int&gt;1&lt;/int&gt;&lt;/key&gt;&lt;/set&gt;. In JSON a
	/// value is an object naming its type, {"key":{"int":1}}; a Set is an object of its keys and an
	/// Array a list of values.
	/// </summary>
	public class Set : RSetObject, IEnumerable<KeyValuePair<string, RSetObject>>
	{
		public const string Name = "set";

		private readonly List<string> keys = new List<string>();
		private readonly Dictionary<string, RSetObject> values = new Dictionary<string, RSetObject>();

		public Set() { }

		/// <summary>
		/// Adds the key, or replaces its value when it is already there (keeping its place).
		/// </summary>
		public void Add(string key, RSetObject value)
		{
			if (!this.values.ContainsKey(key))
				this.keys.Add(key);
			this.values[key] = value;
		}

		public int Count
		{
			get { return this.keys.Count; }
		}

		/// <summary>
		/// The keys in the order they were added.
		/// </summary>
		public List<string> Keys
		{
			get { return this.keys; }
		}

		public bool HasKey(string key)
		{
			return key != null && this.values.ContainsKey(key);
		}

		private RSetObject Get(string key)
		{
			RSetObject obj;
			return this.values.TryGetValue(key, out obj) ? obj : null;
		}

		/// <summary>
		/// Follows a path of keys separated by '/' through nested Sets; null when a key is missing.
		/// </summary>
		public RSetObject FindExact(string path)
		{
			return Walk(path, false);
		}

		/// <summary>
		/// Like FindExact, but a segment "[n]" picks item n (from 0) of an Array, as in
		/// "bookmarks/[1]/bookmark".
		/// </summary>
		public RSetObject Find(string path)
		{
			return Walk(path, true);
		}

		private RSetObject Walk(string path, bool indexArrays)
		{
			if (string.IsNullOrEmpty(path))
				return null;

			RSetObject current = this;
			foreach (string part in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Set set = current as Set;
				Array array = current as Array;
				int index;

				if (set != null)
					current = set.Get(part);
				else if (indexArrays && array != null && part.StartsWith("[") && part.EndsWith("]")
					&& int.TryParse(part.Substring(1, part.Length - 2), out index) && index >= 0 && index < array.Count)
					current = array.ElementAtOrDefault(index);
				else
					current = null;

				if (current == null)
					return null;
			}
			return current;
		}

		/// <summary>
		/// The set's key/value pairs as JSON members ("key":value,...) without braces. With root
		/// set, the members of the Set held by the first key are written instead: RSet writes that
		/// key itself as the name of the group.
		/// </summary>
		public string ToJson(bool root)
		{
			if (root && this.keys.Count > 0 && this.values[this.keys[0]] is Set)
				return ((Set)this.values[this.keys[0]]).ToJson(false);

			StringBuilder json = new StringBuilder();
			foreach (string key in this.keys)
			{
				if (json.Length > 0)
					json.Append(',');
				json.Append('"').Append(Json.Escape(key)).Append("\":").Append(ValueToJson(this.values[key]));
			}
			return json.ToString();
		}

		private static string ValueToJson(RSetObject obj)
		{
			if (obj is Set)
				return "{" + ((Set)obj).ToJson(false) + "}";

			if (obj is Array)
			{
				StringBuilder json = new StringBuilder("[");
				foreach (RSetObject item in (Array)obj)
				{
					if (json.Length > 1)
						json.Append(',');
					json.Append(ValueToJson(item));
				}
				return json.Append(']').ToString();
			}

			return "{\"" + obj.XmlNodeName + "\":" + Json.ToJsonValue(obj) + "}";
		}

		public override string XmlNodeName
		{
			get { return Set.Name; }
		}

		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			XmlNode node = doc.CreateElement(Set.Name);
			foreach (string key in this.keys)
			{
				XmlNode entry = doc.CreateElement(XmlConvert.EncodeLocalName(key));
				entry.AppendChild(this.values[key].XmlWrite(doc, wt));
				node.AppendChild(entry);
			}
			return node;
		}

		/// <summary>
		/// Reads a set element, or a single key element (RSet keeps the first key element of each
		/// of its Sets).
		/// </summary>
		public override bool XmlRead(XmlNode node)
		{
			if (!node.Name.Equals(Set.Name))
				return ReadEntry(node);

			foreach (XmlNode entry in node.ChildNodes)
			{
				if (entry.NodeType == XmlNodeType.Element && !ReadEntry(entry))
					return false;
			}
			return true;
		}

		private bool ReadEntry(XmlNode entry)
		{
			XmlNode valueNode = entry.FirstChild;
			while (valueNode != null && valueNode.NodeType != XmlNodeType.Element)
				valueNode = valueNode.NextSibling;

			RSetObject obj = valueNode == null ? null : RSetObject.Create(valueNode.Name);
			if (obj == null || !obj.XmlRead(valueNode))
				return false;

			this.Add(XmlConvert.DecodeName(entry.Name), obj);
			return true;
		}

		public override object Clone()
		{
			Set set = new Set();
			foreach (string key in this.keys)
				set.Add(key, (RSetObject)this.values[key].Clone());
			return set;
		}

		public IEnumerator<KeyValuePair<string, RSetObject>> GetEnumerator()
		{
			foreach (string key in this.keys)
				yield return new KeyValuePair<string, RSetObject>(key, this.values[key]);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
