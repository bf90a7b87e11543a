/*
 * Bundles a server's statistics: a creation time, a license name, one SystemStatistics and a list
 * of InventoryStatistics. It reads and writes them as a single XML element. XmlWrite emits the two
 * attributes and then appends each child's own XML. XmlRead checks the element name, reads the
 * attributes, and rebuilds the children from the child statistics elements by their category. The
 * XmlNode constructor throws when XmlRead rejects the node.
 */
using System;
using System.Collections.Generic;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Xml;
using Welronix.Collection;
using Welronix.Util;
using System.Xml;
using System.Runtime.Serialization;

namespace Welronix.Remote.Statistics
{
	[DataContract]
	public class ServerStatistics : IXmlReadWrite
	{
		public static string XMLNODENAME = "serverstatistics";
		#region Constructors
		public ServerStatistics()
		{

		}

		public ServerStatistics(XmlNode node)
		{
			if (!XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}
		#endregion
		#region Fields
		private long created;
		private string licenseName;
		private SystemStatistics system;
		/// <summary>
		/// Starts as an empty list so XmlWrite and GetDomainInventory can iterate without a null
		/// check unless the setter replaces it with null.
		/// </summary>
		private List<InventoryStatistics> inventory = new List<InventoryStatistics>();
		#endregion
		#region Properties
		[DataMember]
		public List<InventoryStatistics> Inventory
		{
			get
			{
				return inventory;
			}
			set
			{
				inventory = value;
			}
		}

		[DataMember]
		public SystemStatistics System
		{
			get
			{
				return system;
			}
			set
			{
				system = value;
			}
		}

		[DataMember]
		public string LicenseName
		{
			get
			{
				return licenseName;
			}
			set
			{
				licenseName = value;
			}
		}

		[DataMember]
		public long Created
		{
			get
			{
				return created;
			}
			set
			{
				created = value;
			}
		}

		#endregion
		/// <summary>
		/// Convenience method for returning an inventory's group domain if it exists
		/// </summary>
		/// <param name="domainName">domain name to search for</param>
		/// <returns>stat object if found in collection, null if not</returns>
		public InventoryStatistics GetDomainInventory(string domainName)
		{
			InventoryStatistics stat = null;
			foreach (InventoryStatistics s in this.inventory)
			{
				// Compares with current-culture, case-insensitive rules and returns the first
				// match, so with duplicate domains later entries are never returned.
				if (s.Domain.Equals(domainName, StringComparison.CurrentCultureIgnoreCase))
				{
					stat = s;
					break;
				}
			}
			return stat;
		}

		#region XmlReadWrite

		public string XmlNodeName
		{
			get
			{
				return XMLNODENAME;
			}
		}

		public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
		{
			// The system element is written before the inventory elements, and XmlRead dispatches
			// by category rather than by position.
			XmlElement node = doc.CreateElement(ServerStatistics.XMLNODENAME);
			XmlHelper.AppendAttribute(doc, node, "created", this.created.ToString());
			XmlHelper.AppendAttribute(doc, node, "lname", this.licenseName);
			if (this.system != null)
			{
				node.AppendChild(this.system.XmlWrite(doc, wt));
			}
            foreach (InventoryStatistics i in this.inventory)
			{
				node.AppendChild(i.XmlWrite(doc, wt));
			}

			return node;
		}

		public bool XmlRead(XmlNode node)
		{
			// Lower-casing the read name lets an element with different capitals match, since the
			// constant is all lower case.
			if (node.Name.ToLower().Equals(ServerStatistics.XMLNODENAME))
			{
				this.created = XmlHelper.GetAttributeAsLong(node, "created", 0); ;
				this.licenseName = XmlHelper.GetAttribute(node, "lname");
                // Only direct children named like Statistics elements are considered; categories
                // other than inventory and system are ignored.
                XmlNodeList stats = node.SelectNodes(Statistics.XMLNODENAME);
                if (stats != null && stats.Count > 0)
				{
                    foreach (XmlNode n in stats)
                    {
                        if (Statistics.IsCategory(n, "inventory"))
                        {
                            // Inventories are appended to the existing list, so reading into an
                            // instance that already holds entries adds to them.
                            this.inventory.Add(new InventoryStatistics(n));
                        }
                        else if (Statistics.IsCategory(n, "system"))
                        {
                            // If several system elements are present, the last one read replaces
                            // the earlier ones.
                            this.system = new SystemStatistics(n);
                        }
                    }
                }

				return true;
			}
			else
			{
				return false;
			}
		}
		#endregion
	}
}
