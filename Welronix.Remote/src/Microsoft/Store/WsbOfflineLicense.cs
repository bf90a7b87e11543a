/*
 * Holds an offline license parsed from a Store for Business JSON response: the product key, which
 * is required, plus the license bytes and three identifier strings. Each of these defaults to
 * empty when its key is missing or null.
 */
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbOfflineLicense
    {
        public WsbProductKey ProductKey { get; private set; }
        public byte[] LicenseBlob { get; private set; }
        public string LicenseInstanceId { get; private set; }
        public string RequestorId { get; private set; }
        public string ContentId { get; private set; }

        private WsbOfflineLicense()
        {
            this.LicenseBlob = new byte[0];
        }

        /// <summary>
        /// JObject.Parse throws on malformed JSON, and that exception is not wrapped here.
        /// </summary>
        internal WsbOfflineLicense(string json)
            : this(JObject.Parse(json))
        {
        }

        internal WsbOfflineLicense(JObject jsonObject) : this()
        {
            #region SCHEMA
            /*
                "productKey" : 
                {
                    "productId" : "string",
                    "skuId" : "string"
                },
                "licenseBlob" : "base64string",
                "licenseInstanceId" : "string",
                "requestorId" : "string"
                "contentId" : "string"
            */
            #endregion

            JToken node = jsonObject["productKey"], child = node;
            // productKey must be a JSON object; a missing key or any other token type throws a
            // WsbException.
            if (node != null && child is JObject)
            {
                ProductKey = new WsbProductKey((JObject)child);
            }
            else
            {
                throw new WsbException("Mandatory product key missing in IventoryEntryDetails");
            }

            // Json.NET's byte[] conversion decodes the base64 string; a missing or null value
            // becomes an empty array rather than null.
            LicenseBlob = (byte[])jsonObject["licenseBlob"] ?? new byte[0];
            LicenseInstanceId = (string)jsonObject["licenseInstanceId"] ?? "";
            RequestorId = (string)jsonObject["requestorId"] ?? "";
            ContentId = (string)jsonObject["contentId"] ?? "";
        }
    }
}
