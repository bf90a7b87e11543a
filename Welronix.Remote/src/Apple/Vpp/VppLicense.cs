/*
 * Turns one license record from JSON into typed properties and stores it in XML as that same JSON
 * text. The JSON constructors start from the defaults set by the parameterless constructor and
 * then call Parse. Parse keeps the object it read in raw. XmlWrite writes raw as compact text, and
 * XmlRead parses that text back through Parse, so a record survives an XML round trip.
 */
using System;
using System.Xml;
using Newtonsoft.Json.Linq;
using Welronix.Xml;

namespace Welronix.Remote.Apple.Vpp
{
    public class VppLicense : IXmlReadWrite
    {
        protected internal const string XMLNODENAME = "vpplicense";

        /// <summary>
        /// Holds the object Parse last read: the inner object when the input was wrapped in
        /// "license". It stays null on an instance built with the parameterless constructor and
        /// never read, and XmlWrite then writes an empty element.
        /// </summary>
        private JObject raw;

        public long LicenseId { get; private set; }
        public long AdamId { get; private set; }
        public int ProductTypeId { get; private set; }
        public string ProductType { get; private set; }
        public Boolean IsIrrevocable { get; private set; }
        public VppPricingQuality PricingQuality { get; private set; }
        public VppLicenseStatus Status { get; private set; }
        public long UserId { get; private set; }
        public string ClientUserId { get; private set; }
        public string StoreIdHash { get; private set; }
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Sets the values kept by any key missing from the JSON. ProductType has no default and
        /// stays null when "productTypeName" is absent.
        /// </summary>
        protected internal VppLicense()
        {
            UserId = 0;
            StoreIdHash = SerialNumber = ClientUserId = "";
            PricingQuality = VppPricingQuality.Standard;
            Status = VppLicenseStatus.Available;
        }

        public VppLicense(string json) : this(JObject.Parse(json)) { }

        public VppLicense(JObject jsonObject) : this()
        {
            Parse(jsonObject);
        }

        private void Parse(JObject jsonObject)
        {
            JToken jToken;
            JObject licenseEntry;
            // Accepts both a bare license object and one wrapped as {"license": {...}}. After this
            // step every key is read from the inner object.
            if ((licenseEntry = (JObject)jsonObject["license"]) != null)
            {
                jsonObject = licenseEntry;
            }

            // Each property changes only when its key exists. A missing key keeps the constructor
            // default, or the earlier value when XmlRead parses again into an instance that
            // already has values.
            if ((jToken = jsonObject["licenseId"]) != null)
            {
                LicenseId = (long)jToken;
            }

            if ((jToken = jsonObject["adamId"]) != null)
            {
                AdamId = (long)jToken;
            }

            if ((jToken = jsonObject["productTypeId"]) != null)
            {
                ProductTypeId = (int)jToken;
            }

            if ((jToken = jsonObject["productTypeName"]) != null)
            {
                ProductType = (string)jToken;
            }

            if ((jToken = jsonObject["isIrrevocable"]) != null)
            {
                IsIrrevocable = (bool)jToken;
            }

            if ((jToken = jsonObject["pricingParam"]) != null)
            {
                // Only the exact, case-sensitive string "PLUS" gives High. Any other value, such
                // as "plus" or "STDQ", gives Standard.
                if (((string)jToken).Equals("PLUS"))
                {
                    PricingQuality = VppPricingQuality.High;
                }
                else
                {
                    PricingQuality = VppPricingQuality.Standard;
                }
            }

            if ((jToken = jsonObject["userId"]) != null)
            {
                UserId = (long)jToken;
            }

            if ((jToken = jsonObject["clientUserIdStr"]) != null)
            {
                ClientUserId = (string)jToken;
            }

            if ((jToken = jsonObject["itsIdHash"]) != null)
            {
                StoreIdHash = (string)jToken;
            }

            if ((jToken = jsonObject["serialNumber"]) != null)
            {
                SerialNumber = (string)jToken;
            }

            // This must run after userId has been read, because "Associated" is split on UserId.
            // For example, status "Associated" with userId 42 gives AssociatedWithUser, and with
            // no userId (UserId 0) gives AssociatedWithDevice. Any other status string gives
            // Available.
            if ((jToken = jsonObject["status"]) != null)
            {
                if (((string)jToken).Equals("Associated"))
                {
                    if (UserId > 0)
                    {
                        Status = VppLicenseStatus.AssociatedWithUser;
                    }
                    else
                    {
                        Status = VppLicenseStatus.AssociatedWithDevice;
                    }
                }
                else
                {
                    Status = VppLicenseStatus.Available;
                }
            }

            raw = jsonObject;
        }

        public string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        public System.Xml.XmlNode XmlWrite(System.Xml.XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            System.Xml.XmlNode licenseNode = doc.CreateElement(XmlNodeName);

            if (raw == null)
                return licenseNode;

            // Compact single-line JSON, which XmlRead can hand straight to JObject.Parse.
            licenseNode.InnerText = raw.ToString(Newtonsoft.Json.Formatting.None);

            return licenseNode;
        }

        public bool XmlRead(System.Xml.XmlNode node)
        {
            // The name comparison is case-sensitive. On a mismatch the method returns false and
            // leaves the instance unchanged, and VppLicensedApp.XmlRead uses that false to skip
            // foreign child nodes.
            if (!node.Name.Equals(XMLNODENAME))
                return false;

            Parse(JObject.Parse(node.InnerText));
            return true;
        }
    }
}
