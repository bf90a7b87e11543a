/*
 * Models installable apps that round-trip through XML. GenericApp holds the fields every app
 * shares and maps XML element names to them. StoreApp adds store listing, pricing and license
 * fields, and passes any element name it does not know to GenericApp, which returns false for
 * names it does not know either. XmlWrite runs the same chain in reverse: the subclass appends its
 * elements to the node the base builds. The static Parse methods pick a concrete class from the
 * node name and fill it through XmlRead.
 */
using System;
using System.Xml;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.App {
	public abstract class GenericApp : IXmlReadWrite {
		public virtual AppOrigin Origin { get; protected set; }
		public virtual AppPlatform Platform { get; protected set; }
		public virtual AppArchitecture Architecture { get; protected set; } = AppArchitecture.Neutral; 
		public virtual string Name { get; protected set; }
		public virtual string Description { get; protected set; }
		public virtual string Publisher { get; protected set; }
		public virtual string BundleId { get; protected set; }
		public virtual string Version { get; protected set; }

		/// <summary>
		/// Handles one element per call, chosen by the node's name. The bool tells a caller whether
		/// the name was recognised, so derived classes can chain here and unknown elements fall to
		/// the default case.
		/// </summary>
		public virtual bool XmlRead(XmlNode node) {
			string innerText = node.InnerText;
			string name = node.Name;
			switch (name) {
				case "name":
					this.Name = innerText;
					break;
				case "description":
					this.Description = innerText;
					break;
				case "publisher":
					this.Publisher = innerText;
					break;
				case "bundleid":
					this.BundleId = innerText;
					break;
				case "origin":
					int originInt;
					AppOrigin tmpOrigin;
					// Enum values are accepted only as integer text, which matches what XmlWrite
					// emits. For example "2" passes both parses, while a member name such as
					// "Store" fails int.TryParse and leaves Origin unchanged.
					if (int.TryParse(innerText, out originInt) && Enum.TryParse(innerText, out tmpOrigin)) {
						this.Origin = tmpOrigin;
					}
					break;
				case "platform":
					int platformInt;
					AppPlatform tmpPlat;
					if (int.TryParse(innerText, out platformInt) && Enum.TryParse(innerText, out tmpPlat)) {
						this.Platform = tmpPlat;
					}
					break;
				case "architecture":
					int archInt;
					AppArchitecture tmpArch;
					if (int.TryParse(innerText, out archInt) && Enum.TryParse(innerText, out tmpArch)) {
						this.Architecture = tmpArch;
					}
					break;
				case "version":
					Version = innerText;
					break;
				default:
					return false;
			}
			return true;
		}

		public virtual XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
			// XmlNodeName comes from the concrete class, so each subclass names its own root
			// element.
			XmlNode appNode = doc.CreateElement(this.XmlNodeName);

			XmlHelper.AppendElementInnerText(doc, appNode, "name", Name);
			XmlHelper.AppendElementInnerText(doc, appNode, "description", Description);
			XmlHelper.AppendElementInnerText(doc, appNode, "publisher", Publisher);
			XmlHelper.AppendElementInnerText(doc, appNode, "bundleid", BundleId);
			XmlHelper.AppendElementInnerText(doc, appNode, "version", Version);
			// Enums are written as their numeric values so the integer-only checks in XmlRead can
			// read them back.
			XmlHelper.AppendElementInnerText(doc, appNode, "origin", Convert.ToString((int)Origin));
			XmlHelper.AppendElementInnerText(doc, appNode, "platform", Convert.ToString((int)Platform));
			XmlHelper.AppendElementInnerText(doc, appNode, "architecture", Convert.ToString((int)Architecture));

			return appNode;
		}

		/// <summary>
		/// Only two node names are recognised, and anything else throws before XmlRead is
		/// attempted. The chosen object then receives the whole node, and a false result from its
		/// XmlRead also throws.
		/// </summary>
		public static GenericApp Parse(XmlNode xmlNode) {
			GenericApp app = null;
			if (xmlNode.Name.Equals("vpplicensedapp")) {
				app = new Welronix.Remote.Apple.Vpp.VppLicensedApp();
			} else if (xmlNode.Name.Equals("wsbapplication")) {
				app = new Welronix.Remote.Microsoft.Store.WsbApplication();
			} else {
				throw new Exception(string.Format("Can not to parse xml into a generic app object. Unrecognized node name: '{0}'.", xmlNode.Name));
			}

			if (!app.XmlRead(xmlNode)) {
				throw new Exception(string.Format("Failed to create object with name '{0}' from xml", xmlNode.Name));
			}

			return app;
		}

		/// <summary>
		/// Parses nodes in list order. The first node that fails throws, and no partial list is
		/// returned.
		/// </summary>
		public static List<GenericApp> Parse(XmlNodeList xmlNodeList) {
			List<GenericApp> appList = new List<GenericApp>(xmlNodeList.Count);
			foreach (XmlNode node in xmlNodeList) {
				appList.Add(Parse(node));
			}
			return appList;
		}

		public abstract string XmlNodeName { get; }

		protected GenericApp() {
			// Making sure the abstract class can't be instantiated.
		}
	}

	public abstract class StoreApp : GenericApp {
		/// <summary>
		/// Origin always reads as Store for every store app, even after an "origin" element is
		/// read, because this getter ignores the stored value.
		/// </summary>
		public override AppOrigin Origin { get { return AppOrigin.Store; } }

		public virtual StoreOrigin Store { get; protected set; }
		public virtual string Country { get; set; }
		public virtual string ServiceId { get; set; }
		public virtual string SkuId { get; set; }
		public virtual string MinOsVersion { get; protected set; }
		public virtual string MaxOsVersion { get; protected set; }
		public virtual string ArtworkUrl { get; protected set; }
		public virtual DateTime FirstPublished { get; protected set; }
		public virtual DateTime LastPublished { get; protected set; }
		public virtual float Price { get; protected set; }
		public virtual string Currency { get; protected set; }
		public virtual int TotalLicenseCount { get; protected set; }
		public virtual int AvailableLicenseCount { get; protected set; }
		public virtual StoreLicenseKind LicenseKind { get; protected set; }

		/// <summary>
		/// Consumes the store-specific element names and defers every other name to
		/// GenericApp.XmlRead, so a name unknown to both classes still yields false.
		/// </summary>
		public override bool XmlRead(XmlNode node) {
			string innerText = node.InnerText;
			string name = node.Name;
			switch (name) {
				case "store":
					int storeInt;
					StoreOrigin tmpStore;
					if (int.TryParse(innerText, out storeInt) && Enum.TryParse(innerText, out tmpStore)) {
						this.Store = tmpStore;
					}
					break;
				case "country":
					Country = innerText;
					break;
				case "skuid":
					SkuId = innerText;
					break;
				case "storeserviceid":
					ServiceId = innerText;
					break;
				case "minosversion":
					MinOsVersion = innerText;
					break;
				case "maxosversion":
					MaxOsVersion = innerText;
					break;
				case "artworkurl":
					ArtworkUrl = innerText;
					break;
				case "firstpublished":
					// Dates are stored as DateTime tick counts. long.Parse throws on non-numeric
					// text, unlike the TryParse used for the other numbers. For example, "0" gives
					// DateTime.MinValue.
					FirstPublished = new DateTime(long.Parse(innerText));
					break;
				case "lastpublished":
					LastPublished = new DateTime(long.Parse(innerText));
					break;
				case "price":
					float priceFloat;
					// The invariant culture keeps "4.99" reading as four point nine nine whatever
					// the machine's locale. Text that does not parse leaves the previous price in
					// place.
					if (float.TryParse(innerText, NumberStyles.Any, CultureInfo.InvariantCulture, out priceFloat)) {
						Price = priceFloat;
					}
					break;
				case "currency":
					Currency = innerText;
					break;
				case "totallicensecount":
					int totalInt;
					if (int.TryParse(innerText, out totalInt)) {
						TotalLicenseCount = totalInt;
					}
					break;
				case "availablelicensecount":
					int availInt;
					if (int.TryParse(innerText, out availInt)) {
						AvailableLicenseCount = availInt;
					}
					break;
				case "licensekind":
					StoreLicenseKind kind;
					// Unlike the other enums, license kind is accepted by name or by number.
					// XmlWrite below stores it with Convert.ToString, which gives the member name.
					if (Enum.TryParse(innerText, out kind)) {
						LicenseKind = kind;
					}
					break;
				default:
					return base.XmlRead(node);
			}

			return true;
		}

		public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt) {
			// Starts from the base node so the store elements follow the common ones under one
			// root. The null check skips them if the base produced no node.
			XmlNode rel = base.XmlWrite(doc, wt);
			if (rel != null) {
				XmlHelper.AppendElementInnerText(doc, rel, "store", Convert.ToString((int)Store));
				XmlHelper.AppendElementInnerText(doc, rel, "country", Country);
				XmlHelper.AppendElementInnerText(doc, rel, "skuid", SkuId);
				XmlHelper.AppendElementInnerText(doc, rel, "storeserviceid", ServiceId);
				XmlHelper.AppendElementInnerText(doc, rel, "minosversion", MinOsVersion);
				XmlHelper.AppendElementInnerText(doc, rel, "maxosversion", MaxOsVersion);
				XmlHelper.AppendElementInnerText(doc, rel, "artworkurl", ArtworkUrl);
				// Ticks round-trip exactly with the DateTime(long) reads in XmlRead.
				XmlHelper.AppendElementInnerText(doc, rel, "firstpublished", FirstPublished.Ticks.ToString());
				XmlHelper.AppendElementInnerText(doc, rel, "lastpublished", LastPublished.Ticks.ToString());
				XmlHelper.AppendElementInnerText(doc, rel, "price", Convert.ToString(this.Price, CultureInfo.InvariantCulture));
				XmlHelper.AppendElementInnerText(doc, rel, "currency", Currency);
				XmlHelper.AppendElementInnerText(doc, rel, "availablelicensecount", Convert.ToString(AvailableLicenseCount));
				XmlHelper.AppendElementInnerText(doc, rel, "totallicensecount", Convert.ToString(TotalLicenseCount));
				XmlHelper.AppendElementInnerText(doc, rel, "licensekind", Convert.ToString(LicenseKind));
			}
			return rel;
		}

		private StoreApp() {
			// Making sure the abstract class can't be instantiated.
		}

		/// <summary>
		/// Derived classes must name their store. It is set here and changes later only when a
		/// "store" element is read.
		/// </summary>
		protected StoreApp(StoreOrigin store)
		: this() {
			this.Store = store;
		}
	}
}
