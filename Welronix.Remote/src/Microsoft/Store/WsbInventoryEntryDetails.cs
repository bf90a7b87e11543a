/*
 * Holds one WSB inventory entry: product key, seat counts, last-modified time, license type,
 * distribution policy and status. It is parsed from JSON and saved to or restored from XML. The
 * JSON constructors map the service's strings onto enums and require a product key. XmlWrite
 * stores the scalars as attributes and the product key as the element's child, which XmlRead reads
 * back from FirstChild. Setters are private, so after construction only XmlRead changes the
 * values.
 */
using System;
using System.Xml;
using Newtonsoft.Json.Linq;
using Welronix.Xml;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbInventoryEntryDetails : IXmlReadWrite
    {
        #region Xml data

        /// <summary>
        /// Name of the element XmlWrite creates and the only name XmlRead accepts.
        /// </summary>
        private const String XMLNODENAME = "wsbinventory";

        #endregion

        #region Public properties

        public WsbProductKey ProductKey { get; private set; }

        public Int64 SeatCapacity { get; private set; }

        public Int64 AvailableSeats { get; private set; }

        public DateTime LastModified { get; private set; }

        public WsbLicenseType LicenseType { get; private set; }

        public WsbInventoryDistributionPolicy DistributionPolicy { get; private set; }

        public WsbInventoryStatus Status { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Copies every property of ied into the new instance.
        /// </summary>
        protected WsbInventoryEntryDetails(WsbInventoryEntryDetails ied)
        {
            this.ProductKey = ied.ProductKey;
            this.SeatCapacity = ied.SeatCapacity;
            this.AvailableSeats = ied.AvailableSeats;
            this.LastModified = ied.LastModified;
            this.LicenseType = ied.LicenseType;
            this.DistributionPolicy = ied.DistributionPolicy;
            this.Status = ied.Status;
        }

        /// <summary>
        /// Creates a product key up front so that XmlRead and XmlWrite always have one to call
        /// into. The other values keep their type defaults until read.
        /// </summary>
        protected internal WsbInventoryEntryDetails()
        {
            this.ProductKey = new WsbProductKey();
        }

        internal WsbInventoryEntryDetails(String json) : this(JObject.Parse(json))
        {
        }

        /// <summary>
        /// Parses one JSON inventory entry. Absent optional keys leave the defaults set by the
        /// parameterless constructor.
        /// </summary>
        internal WsbInventoryEntryDetails(JObject jsonObject) : this()
        {
            JToken json = jsonObject["productKey"];
            // A productKey that is absent or not an object throws WsbException, so none of the
            // remaining keys is read.
            if (json != null && (json is JObject))
            {
                this.ProductKey = new WsbProductKey((JObject)json);
            }
            else
            {
                // Supposedly something is wrong, should have a product key
                throw (new WsbException("Mandatory product key missing in IventoryEntryDetails"));
            }

            json = jsonObject["seatCapacity"];
            if (json != null)
            {
                this.SeatCapacity = (Int64)json;
            }

            json = jsonObject["availableSeats"];
            if (json != null)
            {
                this.AvailableSeats = (Int64)json;
            }

            json = jsonObject["lastModified"];
            if (json != null)
            {
                this.LastModified = (DateTime)json;
            }

            // Only the exact string "online" gives Online. Any other present value, including
            // "Online" with a capital letter, gives Offline.
            json = jsonObject["licenseType"];
            if (json != null)
            {
                if ((String)json == "online")
                {
                    this.LicenseType = WsbLicenseType.Online;
                }
                else
                {
                    this.LicenseType = WsbLicenseType.Offline;
                }
            }

            // Only "open" gives Open; every other value gives Restricted, which
            // WsbApplication.LicenseKind reports as Required without Free.
            json = jsonObject["distributionPolicy"];
            if (json != null)
            {
                if ((String)json == "open")
                {
                    this.DistributionPolicy = WsbInventoryDistributionPolicy.Open;
                }
                else
                {
                    this.DistributionPolicy = WsbInventoryDistributionPolicy.Restricted;
                }
            }

            // Only "active" gives Active; any other value gives Removed.
            json = jsonObject["status"];
            if (json != null)
            {
                if ((String)json == "active")
                {
                    this.Status = WsbInventoryStatus.Active;
                }
                else
                {
                    this.Status = WsbInventoryStatus.Removed;
                }
            }
        }

        #endregion

        #region XML Serialization

        public String XmlNodeName
        {
            get
            {
                return (WsbInventoryEntryDetails.XMLNODENAME);
            }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement iedNode = doc.CreateElement(WsbInventoryEntryDetails.XMLNODENAME);
            iedNode.SetAttribute("seatCapacity", Convert.ToString(this.SeatCapacity));
            iedNode.SetAttribute("availableSeats", Convert.ToString(this.AvailableSeats));
            iedNode.SetAttribute("lastModified", Convert.ToString(this.LastModified.Ticks));  // Write DateTime as ticks to keep milliseconds
            // Enums are written by member name, and Enum.Parse in XmlRead turns those names back
            // into the same values.
            iedNode.SetAttribute("licenseType", this.LicenseType.ToString());
            iedNode.SetAttribute("distributionPolicy", this.DistributionPolicy.ToString());
            iedNode.SetAttribute("status", this.Status.ToString());
            // Place product key as a child node
            iedNode.AppendChild(this.ProductKey.XmlWrite(doc, wt));
            return (iedNode);
        }

        public Boolean XmlRead(XmlNode node)
        {
            if (node.Name.Equals(WsbInventoryEntryDetails.XMLNODENAME))
            {
                // The cast requires an element node. A missing attribute reads as an empty string,
                // which Convert.ToInt64 and Enum.Parse reject with an exception. The product key
                // is then read from FirstChild, which relies on XmlWrite making it the element's
                // only child.
                XmlElement element = (XmlElement)node;
                this.SeatCapacity = Convert.ToInt64(element.GetAttribute("seatCapacity"));
                this.AvailableSeats = Convert.ToInt64(element.GetAttribute("availableSeats"));
                // Rebuilds the time from the ticks written by XmlWrite, keeping milliseconds. The
                // result has DateTimeKind.Unspecified whatever kind was written.
                this.LastModified = new DateTime(Convert.ToInt64(element.GetAttribute("lastModified")));
                this.LicenseType = (WsbLicenseType)Enum.Parse(typeof(WsbLicenseType), element.GetAttribute("licenseType"));
                this.DistributionPolicy = (WsbInventoryDistributionPolicy)Enum.Parse(typeof(WsbInventoryDistributionPolicy), element.GetAttribute("distributionPolicy"));
                this.Status = (WsbInventoryStatus)Enum.Parse(typeof(WsbInventoryStatus), element.GetAttribute("status"));
                // Read product key
                this.ProductKey.XmlRead(node.FirstChild);
                // Returns true once the name matched, without checking what the product key's
                // XmlRead reported.
                return (true);
            }
            return (false);
        }

        #endregion
    }
}
