/*
 * Base for SyncML elements that read themselves from XML and write themselves to it, with helpers
 * that turn tag names into enum values and append namespaced child elements.
 */
using System;
using System.Xml;

namespace Welronix.SyncML
{
	public abstract class SyncMLObject
	{
		public abstract string Name { get; }

		public abstract SyncMLObject FromXml(XmlNode xmlNode);

		public abstract XmlNode ToXml(XmlNode xmlParent);

		/// <summary>
		/// Throws rather than returning Unknown, so callers only get mapped tags.
		/// </summary>
		protected virtual SyncMLTag TagFromString(string name)
		{
			SyncMLTag t = SyncMLMapper.TagFromString(name);
			if (t == SyncMLTag.Unknown)
			{
				throw new Exception(string.Format("Tag '{0}' couldn't be mapped", name));
			}
			return t;
		}

		protected virtual SyncMLMetaInf MetaInfFromString(string name)
		{
			SyncMLMetaInf m = SyncMLMapper.MetaInfFromString(name);
			if (m == SyncMLMetaInf.Unknown)
			{
				throw new Exception(string.Format("MetaInf tag '{0}' couldn't be mapped", name));
			}
			return m;
		}

		protected virtual XmlNode AppendElement(XmlNode parentNode, string nameSpace, string name)
		{
			return AppendElement(parentNode, nameSpace, name, null);
		}

		/// <summary>
		/// Creates the element in the parent's document and the given namespace; a null value
		/// leaves it empty. Returns the appended node.
		/// </summary>
		protected virtual XmlNode AppendElement(XmlNode parentNode, string nameSpace, string name, string value)
		{
			XmlDocument parentDocument = parentNode.OwnerDocument;
			XmlElement node = parentDocument.CreateElement(name, nameSpace);
			if (value != null)
			{
				node.AppendChild(parentDocument.CreateTextNode(value));
			}
			return parentNode.AppendChild(node);
		}
	}
}
