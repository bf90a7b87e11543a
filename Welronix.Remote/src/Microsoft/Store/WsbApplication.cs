/*
 * Wraps WSB inventory, product, localized and seat data as a StoreApp. It answers the base class's
 * properties from those parts and saves and restores them as XML. Members backed by inventory read
 * the private inventory entry. Names, description and artwork come from the localized details,
 * while platform, architecture, OS range and SKU come from the product details. XmlWrite nests
 * each part under the base node, and XmlRead routes each child element back to the part whose node
 * name matches it. The parts must therefore exist before reading, and the parameterless
 * constructor supplies empty ones for that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Welronix.Remote.App;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbApplication : StoreApp
    {
        /// <summary>
        /// Inventory entry behind the seat counts, license type, distribution policy, status and
        /// last-modified time. It is also the source of LastPublished, the license counts and
        /// LicenseKind.
        /// </summary>
        private WsbInventoryEntryDetails _inventory;

        #region Xml data

        /// <summary>
        /// Element name returned by XmlNodeName. XmlRead accepts only a node with exactly this
        /// name.
        /// </summary>
        protected internal const string XMLNODENAME = "wsbapplication";

        #endregion

        /// <summary>
        /// Product details that supply package family name, supported platforms and SKU id.
        /// Platform, Architecture and SkuId dereference it without a null check.
        /// </summary>
        public WsbProductDetails Product { get; internal set; }

        /// <summary>
        /// Localized details that supply publisher, display name, description and images.
        /// </summary>
        public WsbLocalizedProductDetails Localized { get; internal set; }

        /// <summary>
        /// Seat list written under a 'wsbseats' element. XmlRead adds to this list rather than
        /// replacing it, so it must be non-null before reading.
        /// </summary>
        public List<WsbSeatDetails> Seats { get; internal set; }

        #region Constructors

        /// <summary>
        /// Stores the parts as given and fixes the base origin to the Windows Store. No argument is
        /// checked for null here.
        /// </summary>
        protected internal WsbApplication(WsbInventoryEntryDetails inventory, WsbProductDetails product, WsbLocalizedProductDetails localized, List<WsbSeatDetails> seats)
            : base(StoreOrigin.WindowsStore)
        {
            this._inventory = inventory;
            this.Product = product;
            this.Localized = localized;
            this.Seats = seats;
        }

        /// <summary>
        /// Starts from empty parts and an empty seat list. XmlRead asks each part for its node
        /// name, so these empty parts let it fill them from a saved document.
        /// </summary>
        public WsbApplication()
            : this(new WsbInventoryEntryDetails(), new WsbProductDetails(), new WsbLocalizedProductDetails(), new List<WsbSeatDetails>())
        {
        }

        #endregion

        #region WSB specific properties

        /// <summary>
        /// This member and the others in this region pass straight through to the inventory entry.
        /// They therefore reflect whatever JSON or XML was last read into it.
        /// </summary>
        public WsbProductKey ProductKey
        {
            get
            {
                return (this._inventory.ProductKey);
            }
        }

        public Int64 SeatCapacity
        {
            get
            {
                return (this._inventory.SeatCapacity);
            }
        }

        public Int64 AvailableSeats
        {
            get
            {
                return (this._inventory.AvailableSeats);
            }
        }

        public DateTime LastModified
        {
            get
            {
                return (this._inventory.LastModified);
            }
        }

        public WsbLicenseType LicenseType
        {
            get
            {
                return (this._inventory.LicenseType);
            }
        }

        public WsbInventoryDistributionPolicy DistributionPolicy
        {
            get
            {
                return (this._inventory.DistributionPolicy);
            }
        }

        public WsbInventoryStatus Status
        {
            get
            {
                return (this._inventory.Status);
            }
        }

        #endregion

        #region Overrides of StoreApp

        /// <summary>
        /// Name of the store publisher as provided by WSB
        /// </summary>
        public override string Publisher
        {
            get
            {
                return (this.Localized.Publisher.Name);
            }
        }

        /// <summary>
        /// The "Name" of the store app as provided by WSB
        /// </summary>
        public override string Name
        {
            get
            {
                return (this.Localized.DisplayName);
            }
        }

        /// <summary>
        /// Description of the store app as provided by WSB
        /// </summary>
        public override string Description
        {
            get
            {
                return (this.Localized.Description);
            }
        }

        #region Technical information

        /// <summary>
        /// Bundle identifier for the Windows Store App, taken from the package family name of the product.
        /// </summary>
        /// <remarks>The canonical identifier of an App is its Product Key and this will never be empty.</remarks>
        public override string BundleId
        {
            get
            {
                String bundleId = "";
                // A null Product yields an empty string rather than null.
                if (this.Product != null)
                {
                    bundleId = this.Product.PackageFamilyName;
                }
                return (bundleId);
            }
        }

        /// <summary>
        /// Platform(s) the application runs on
        /// </summary>
        public override AppPlatform Platform
        {
            get
            {
                // Starts from None, so an empty SupportedPlatforms list returns None, and each
                // entry ORs in exactly one flag.
                var platform = AppPlatform.None;
                foreach (var supported in this.Product.SupportedPlatforms)
                {
                    var platformName = supported.PlatformName;
                    // Names are compared exactly and case-sensitively. For example, entries
                    // "Windows.Desktop" and "Windows.Universal" give WinDesktop | WinUniversal,
                    // and any name not listed here adds Other.
                    if (platformName.Equals("Windows.Mobile") || platformName.Equals("Windows.WindowsPhone8x"))
                    {
                        platform |= AppPlatform.WinMobile;
                    }
                    else if (platformName.Equals("Windows.Desktop") || platformName.Equals("Windows.Windows8x"))
                    {
                        platform |= AppPlatform.WinDesktop;
                    }
                    else if (platformName.Equals("Windows.Universal"))
                    {
                        platform |= AppPlatform.WinUniversal;
                    }
                    else
                    {
                        platform |= AppPlatform.Other;
                    }
                }
                return (platform);
            }
        }

        /// <summary>
        /// Architecture(s) the application runs on
        /// </summary>
        public override AppArchitecture Architecture
        {
            get
            {
                // Unions the architecture flags of every supported platform. A platform flagged
                // both Arm and x64 contributes both flags, and an empty list returns None.
                var architecture = AppArchitecture.None;
                foreach (var supported in this.Product.SupportedPlatforms)
                {
                    if ((supported.Architectures & WsbProductArchitectures.Neutral) > 0)
                    {
                        architecture |= AppArchitecture.Neutral;
                    }
                    if ((supported.Architectures & WsbProductArchitectures.Arm) > 0)
                    {
                        architecture |= AppArchitecture.Arm;
                    }
                    if ((supported.Architectures & WsbProductArchitectures.x64) > 0)
                    {
                        architecture |= AppArchitecture.x64;
                    }
                    if ((supported.Architectures & WsbProductArchitectures.x86) > 0)
                    {
                        architecture |= AppArchitecture.x86;
                    }
                }
                return (architecture);
            }
        }

        /// <summary>
        /// Product key of the store app as provided by WSB
        /// Also known as SKU-Id and can be used as the canonical ID of an App in the context of the Windows Store
        /// </summary>
        public override String SkuId
        {
            get
            {
                // Reads the SKU id from the product's own key, not from the inventory entry's key
                // that the ProductKey property exposes.
                return (this.Product.ProductKey.SkuId);
            }
        }

        /// <summary>
        /// Minimum OS version required for app to run (if enforced by OS)
        /// </summary>
        public override String MinOsVersion
        {
            get
            {
                String osVersion = null;
                // Falls back to the base value when Product is null or lists no platforms.
                // Otherwise it takes the lowest MinVersion over all platforms.
                if ((this.Product != null) && (this.Product.SupportedPlatforms.Length > 0))
                {
                    // Return the lowest platform version as the minimum OS version still required for app to run
                    osVersion = (this.Product.SupportedPlatforms.Min(sp => sp.MinVersion)).ToString();
                }
                return (osVersion ?? base.MinOsVersion);
            }
        }

        /// <summary>
        /// Maximum OS version required for app to run (if enforced by OS)
        /// </summary>
        public override String MaxOsVersion
        {
            get
            {
                String osVersion = null;
                // Takes the highest MaxTestedVersion over all platforms, which may come from a
                // different platform than the minimum. It falls back to the base value the same
                // way MinOsVersion does.
                if ((this.Product != null) && (this.Product.SupportedPlatforms.Length > 0))
                {
                    // Return the highest tested platform version as the maximum OS version for app to run
                    osVersion = (this.Product.SupportedPlatforms.Max(sp => sp.MaxTestedVersion)).ToString();
                }
                return (osVersion ?? base.MaxOsVersion);
            }
        }

        #endregion -- End of Technical information

        #region Artwork

        /// <summary>
        /// URL for image asset with largest resolution (if any)
        /// </summary>
        public override String ArtworkUrl
        {
            get
            {
                String imageUrl = null;
                // Picks the image with the largest pixel area; for example, 100x50 (5000) beats
                // 60x60 (3600). OrderByDescending is stable, so among equal areas the earlier
                // image wins. The base value is used when Localized is null or has no images.
                if ((this.Localized != null) && (this.Localized.Images.Length > 0))
                {
                    imageUrl = (this.Localized.Images.OrderByDescending(i => i.Height * i.Width)).First().Location;
                }
                return (imageUrl ?? base.ArtworkUrl);
            }
        }

        #endregion -- End of Artwork

        #region Publishing data

        /// <summary>
        /// UTC date and time when App was last published
        /// </summary>
        public override DateTime LastPublished
        {
            get
            {
                // Uses the inventory's last-modified time, so it always equals LastModified.
                return (this._inventory.LastModified);
            }
        }

        #endregion -- End of Publishing data

        #region License data

        /// <summary>
        /// Total number of licenses (seats) for the App
        /// </summary>
        public override Int32 TotalLicenseCount
        {
            get
            {
                // SeatCapacity is Int64 and is cast to Int32 here; AvailableLicenseCount does the
                // same with AvailableSeats.
                return ((Int32)this._inventory.SeatCapacity);
            }
        }

        public override Int32 AvailableLicenseCount
        {
            get
            {
                return ((Int32)this._inventory.AvailableSeats);
            }
        }

        public override StoreLicenseKind LicenseKind
        {
            get
            {
                // Every app is marked Required. An Open distribution policy adds Free, so a
                // Restricted app is Required only.
                StoreLicenseKind licenseKind = StoreLicenseKind.Required;
                if (this._inventory.DistributionPolicy == WsbInventoryDistributionPolicy.Open)
                {
                    licenseKind |= StoreLicenseKind.Free;
                }
                return (licenseKind);
            }
        }

        #endregion End of License data

        #endregion -- End of Overrides

        #region XML serialization

        public override String XmlNodeName
        {
            get
            {
                return (WsbApplication.XMLNODENAME);
            }
        }

        public override XmlNode XmlWrite(XmlDocument doc, Xml.XmlWriteType wt)
        {
            // The base class builds the app node. If it returns null, nothing is appended and null
            // is returned.
            XmlNode appNode = base.XmlWrite(doc, wt);
            if (appNode != null)
            {
                // Children are written in the order inventory, product, localized, seats. XmlRead
                // matches them by name, so reading does not depend on this order.
                if (this._inventory != null)
                {
                    appNode.AppendChild((this._inventory.XmlWrite(doc, wt)));
                }
                if (this.Product != null)
                {
                    appNode.AppendChild(this.Product.XmlWrite(doc, wt));
                }
                if (this.Localized != null)
                {
                    appNode.AppendChild(this.Localized.XmlWrite(doc, wt));
                }
                if (this.Seats != null)
                {
                    // Seats are wrapped in a 'wsbseats' element, the name XmlRead looks for. An
                    // empty list still writes an empty wrapper.
                    XmlNode seatsNode = doc.CreateElement("wsbseats");
                    this.Seats.ForEach(s => seatsNode.AppendChild(s.XmlWrite(doc, wt)));
                    appNode.AppendChild(seatsNode);
                }
            }
            return (appNode);
        }

        public override Boolean XmlRead(XmlNode node)
        {
            // A node with the wrong name, or a matching node with no children, returns false and
            // changes nothing.
            if (node.Name.Equals(this.XmlNodeName) && node.HasChildNodes)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    String nodeType = childNode.Name;
                    // Each child is matched against the node name of the existing part, so
                    // _inventory, Product and Localized must be non-null at this point.
                    if (nodeType.Equals(this._inventory.XmlNodeName))
                    {
                        _inventory.XmlRead(childNode);
                    }
                    else if (nodeType.Equals(this.Product.XmlNodeName))
                    {
                        Product.XmlRead(childNode);
                    }
                    else if (nodeType.Equals(this.Localized.XmlNodeName))
                    {
                        Localized.XmlRead(childNode);
                    }
                    else if (nodeType.Equals("wsbseats") && childNode.HasChildNodes)
                    {
                        // Each seat element is read into a new WsbSeatDetails and kept only if its
                        // XmlRead reports success. Kept seats are added after any seats already in
                        // the list.
                        foreach (XmlNode seatNode in childNode.ChildNodes)
                        {
                            WsbSeatDetails seat = new WsbSeatDetails();
                            if (seat.XmlRead(seatNode))
                            {
                                Seats.Add(seat);
                            }
                        }
                    }
                    else
                    {
                        // Any child not claimed above goes to the base class, including a
                        // 'wsbseats' element with no children.
                        base.XmlRead(childNode);
                    }
                }
                // Returns true once the node name matched, whatever the individual child reads
                // reported.
                return (true);
            }
            return (false);
        }

        #endregion XML Serialization
    }
}
