using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Welronix.Collection;

namespace Welronix.Xml
{
	/// <summary>
	/// Helpers for building and reading XmlDocument trees. Readers return the given default (or
	/// null for the text forms) when the attribute or element is missing or does not parse.
	/// </summary>
	public static class XmlHelper
	{
		#region Write

		public static void AppendAttribute(this XmlDocument doc, XmlNode node, string name, string value)
		{
			XmlAttribute attribute = doc.CreateAttribute(name);
			attribute.Value = value ?? "";
			node.Attributes.Append(attribute);
		}

		public static void AppendAttribute(this XmlDocument doc, XmlNode node, string name, long value)
		{
			AppendAttribute(doc, node, name, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void AppendAttribute(this XmlDocument doc, XmlNode node, string name, bool value)
		{
			AppendAttribute(doc, node, name, value.ToString());
		}

		/// <summary>
		/// Written in round-trip form, which GetAttributeAsDateTime reads back unchanged.
		/// </summary>
		public static void AppendAttribute(this XmlDocument doc, XmlNode node, string name, DateTime value)
		{
			AppendAttribute(doc, node, name, XmlConvert.ToString(value, XmlDateTimeSerializationMode.RoundtripKind));
		}

		public static XmlElement CreateElement(XmlDocument doc, string name, string innerText)
		{
			XmlElement element = doc.CreateElement(name);
			element.InnerText = innerText ?? "";
			return element;
		}

		public static XmlElement AppendElement(this XmlDocument doc, XmlNode parent, string name)
		{
			XmlElement element = doc.CreateElement(name);
			parent.AppendChild(element);
			return element;
		}

		/// <summary>
		/// Appends element name holding child (imported when it belongs to another document).
		/// </summary>
		public static XmlElement AppendElement2(XmlDocument doc, XmlNode parent, string name, XmlNode child)
		{
			XmlElement element = AppendElement(doc, parent, name);
			if (child != null)
				element.AppendChild(child.OwnerDocument == doc ? child : doc.ImportNode(child, true));
			return element;
		}

		public static XmlElement AppendElementInnerText(this XmlDocument doc, XmlNode parent, string name, string text)
		{
			XmlElement element = AppendElement(doc, parent, name);
			element.InnerText = text ?? "";
			return element;
		}

		public static XmlElement AppendElementCDATA(XmlDocument doc, XmlNode parent, string name, string value)
		{
			XmlElement element = AppendElement(doc, parent, name);
			element.AppendChild(doc.CreateCDataSection(value ?? ""));
			return element;
		}

		public static XmlElement AppendElementInnerXml(XmlDocument doc, XmlNode parent, string name, string xml)
		{
			XmlElement element = AppendElement(doc, parent, name);
			element.InnerXml = xml ?? "";
			return element;
		}

		/// <summary>
		/// Writes &lt;name&gt;&lt;pair name=".." type=".."&gt;value&lt;/pair&gt;...&lt;/name&gt;; the type is the
		/// value's TypeCode so GetValuePairList gives back the same kind of value. With base64 the
		/// value text is stored as Base64 of its UTF-8 bytes.
		/// </summary>
		public static XmlElement AppendValuePairList(XmlDocument doc, XmlNode parent, string name, List<Pair<string, object>> list, bool base64)
		{
			return AppendValuePairArray(doc, parent, name, list == null ? null : list.ToArray(), base64);
		}

		public static XmlElement AppendValuePairArray(this XmlDocument doc, XmlNode parent, string name, Pair<string, object>[] list, bool base64)
		{
			XmlElement element = AppendElement(doc, parent, name);
			if (list == null)
				return element;

			foreach (Pair<string, object> pair in list)
			{
				XmlElement pe = AppendElement(doc, element, "pair");
				AppendAttribute(doc, pe, "name", pair.First);
				if (pair.Second == null)
					continue;

				TypeCode tc = Convert.GetTypeCode(pair.Second);
				if (tc == TypeCode.Object)
					tc = TypeCode.String;
				string text = tc == TypeCode.DateTime
					? XmlConvert.ToString((DateTime)pair.Second, XmlDateTimeSerializationMode.RoundtripKind)
					: Convert.ToString(pair.Second, CultureInfo.InvariantCulture);
				AppendAttribute(doc, pe, "type", tc.ToString());
				pe.InnerText = base64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) : text;
			}
			return element;
		}

		#endregion

		#region Read

		public static string EscapeSpecialChars(string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
		}

		public static string GetAttribute(this XmlNode node, string name)
		{
			XmlAttribute attribute = (node == null || node.Attributes == null) ? null : node.Attributes[name];
			return attribute == null ? null : attribute.Value;
		}

		public static string GetAttribute(this XmlNode node, string name, string def)
		{
			return GetAttribute(node, name) ?? def;
		}

		public static bool GetAttributeAsBool(XmlNode node, string name)
		{
			return GetAttributeAsBool(node, name, false);
		}

		public static bool GetAttributeAsBool(XmlNode node, string name, bool def)
		{
			return ToBool(GetAttribute(node, name), def);
		}

		public static int GetAttributeAsInt(this XmlNode node, string name, int def)
		{
			return ToInt(GetAttribute(node, name), def);
		}

		public static long GetAttributeAsLong(this XmlNode node, string name)
		{
			return GetAttributeAsLong(node, name, 0);
		}

		public static long GetAttributeAsLong(this XmlNode node, string name, long def)
		{
			return ToLong(GetAttribute(node, name), def);
		}

		public static uint GetAttributeAsUInt(XmlNode node, string name, uint def)
		{
			return Welronix.Util.NumericUtil.ParseUInt32(GetAttribute(node, name), def, true);
		}

		public static ulong GetAttributeAsULong(XmlNode node, string name, ulong def)
		{
			ulong value;
			return ulong.TryParse(GetAttribute(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : def;
		}

		public static double GetAttributeAsDouble(XmlNode node, string name, double def)
		{
			return ToDouble(GetAttribute(node, name), def);
		}

		public static DateTime GetAttributeAsDateTime(this XmlNode node, string name, DateTime def)
		{
			string s = GetAttribute(node, name);
			DateTime value;
			if (string.IsNullOrEmpty(s))
				return def;
			try
			{
				return XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind);
			}
			catch (FormatException)
			{
				return DateTime.TryParse(s, out value) ? value : def;
			}
		}

		public static T GetAttributeAsEnum<T>(this XmlNode node, string name, T def) where T : struct
		{
			return ToEnum(GetAttribute(node, name), def);
		}

		/// <summary>
		/// The first child element called name, or null.
		/// </summary>
		public static XmlElement GetElement(this XmlNode node, string name)
		{
			return node == null ? null : node[name];
		}

		public static string GetElementInnerText(this XmlNode node, string name)
		{
			XmlElement element = GetElement(node, name);
			return element == null ? null : element.InnerText;
		}

		public static string GetElementInnerText(this XmlNode node, string name, string def)
		{
			return GetElementInnerText(node, name) ?? def;
		}

		public static bool GetElementInnerTextAsBool(XmlNode node, string name, bool def)
		{
			return ToBool(GetElementInnerText(node, name), def);
		}

		public static int GetElementInnerTextAsInt(this XmlNode node, string name)
		{
			return GetElementInnerTextAsInt(node, name, 0);
		}

		public static int GetElementInnerTextAsInt(this XmlNode node, string name, int def)
		{
			return ToInt(GetElementInnerText(node, name), def);
		}

		public static long GetElementInnerTextAsLong(this XmlNode node, string name, long def)
		{
			return ToLong(GetElementInnerText(node, name), def);
		}

		public static double GetElementInnerTextAsDouble(this XmlNode node, string name, double def)
		{
			return ToDouble(GetElementInnerText(node, name), def);
		}

		public static T GetElementInnerTextAsEnum<T>(this XmlNode node, string name, T def) where T : struct
		{
			return ToEnum(GetElementInnerText(node, name), def);
		}

		public static string GetElementInnerXml(XmlNode node, string name)
		{
			XmlElement element = GetElement(node, name);
			return element == null ? null : element.InnerXml;
		}

		public static string GetElementInnerXml(XmlNode node, string name, string def)
		{
			return GetElementInnerXml(node, name) ?? def;
		}

		/// <summary>
		/// Reads what AppendValuePairList wrote; null when the element is missing.
		/// </summary>
		public static List<Pair<string, object>> GetValuePairList(XmlNode node, string name, bool base64)
		{
			XmlElement element = GetElement(node, name);
			if (element == null)
				return null;

			List<Pair<string, object>> list = new List<Pair<string, object>>();
			foreach (XmlNode pe in element.ChildNodes)
			{
				if (pe.NodeType != XmlNodeType.Element)
					continue;
				object value = null;
				string type = GetAttribute(pe, "type");
				if (type != null)
				{
					string text = base64 ? Encoding.UTF8.GetString(Convert.FromBase64String(pe.InnerText)) : pe.InnerText;
					TypeCode tc = (TypeCode)Enum.Parse(typeof(TypeCode), type);
					value = tc == TypeCode.DateTime
						? XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind)
						: Convert.ChangeType(text, tc, CultureInfo.InvariantCulture);
				}
				list.Add(new Pair<string, object>(GetAttribute(pe, "name"), value));
			}
			return list;
		}

		public static Pair<string, object>[] GetValuePairArray(this XmlNode node, string name, bool base64)
		{
			List<Pair<string, object>> list = GetValuePairList(node, name, base64);
			return list == null ? null : list.ToArray();
		}

		public static XElement ToXElement(this XmlNode node)
		{
			return XElement.Parse(node is XmlDocument ? ((XmlDocument)node).DocumentElement.OuterXml : node.OuterXml);
		}

		#endregion

		#region Conversion

		private static bool ToBool(string s, bool def)
		{
			bool value;
			return bool.TryParse(s, out value) ? value : def;
		}

		private static int ToInt(string s, int def)
		{
			int value;
			return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : def;
		}

		private static long ToLong(string s, long def)
		{
			long value;
			return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : def;
		}

		private static double ToDouble(string s, double def)
		{
			double value;
			return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : def;
		}

		/// <summary>
		/// Accepts a member name (exact case first, then any case) or a number.
		/// </summary>
		private static T ToEnum<T>(string s, T def) where T : struct
		{
			T value;
			if (string.IsNullOrEmpty(s))
				return def;
			if (Enum.TryParse(s.Trim(), false, out value) || Enum.TryParse(s.Trim(), true, out value))
				return value;
			return def;
		}

		#endregion
	}
}
