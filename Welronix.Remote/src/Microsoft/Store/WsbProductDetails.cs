/*
 * Parses a product details JSON response into typed properties and keeps the raw JSON so the
 * object can be written to and restored from XML. The JSON constructor and XmlRead both go through
 * RenderObject. RenderObject requires productKey, defaults the scalar strings to empty and fills
 * the three arrays only when their keys hold arrays. XmlWrite stores the raw text as the content
 * of a wsbproduct element, and XmlRead parses that text again, so the XML form carries the JSON
 * that was last rendered.
 */
using Welronix.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Microsoft.Store
{
	public class WsbProductDetails : IXmlReadWrite
	{
        /// <summary>
        /// The JSON most recently rendered. It is null for an object made by the parameterless
        /// constructor, and then XmlWrite emits an empty element.
        /// </summary>
        private string raw = null;
        private const string XMLNODENAME = "wsbproduct";

        public WsbProductKey ProductKey { get; private set; }
        public WsbAlternateIdentifier[] AlternateIdentifiers { get; private set; }
        public WsbProductPlatform[] SupportedPlatforms { get; private set; }
        public string ProductType { get; private set; }
        public string PublisherId { get; private set; }
        public string Category { get; private set; }
        public string PackageFamilyName { get; private set; }
        public string ApplicationType { get; private set; }
        public string[] SupportedLanguages { get; private set; }

        /// <summary>
        /// Arrays start empty so the properties are non-null even when RenderObject finds no
        /// matching keys.
        /// </summary>
        protected internal WsbProductDetails()
		{
            ProductKey = new WsbProductKey();
            AlternateIdentifiers = new WsbAlternateIdentifier[0];
            SupportedPlatforms = new WsbProductPlatform[0];
            SupportedLanguages = new string[0];
        }

		internal WsbProductDetails(string json)
            : this()
        {
            RenderObject(json);
        }

        /// <summary>
        /// raw is stored only after parsing succeeds, so malformed JSON leaves the previous raw
        /// value in place.
        /// </summary>
        private void RenderObject(string json)
        {
            JObject jsonObject = JObject.Parse(json);

            this.raw = json;
            
            #region SCHEMA
            /*
                "productKey" : 
                {
                    "productId" : "string",
                    "skuId" : "string"
                },
                "productType" : "10",
                "publisherId" : "string",
                "category" : "string",
                "packageFamilyName" : "string",
                "applicationType" : "string",
                "supportedLanguages" : ["string", "string"],
                "alternateIds" : 
                [
                    {
                        "type" : "pfn",
                        "value" : "string"
                    }
                ],
                "supportedPlatforms" : 
                [
                    {
                        "platformName" : "Windows.Universal",
                        "architectures" : [ "x86" ],
                        "minVersion" : 
                        {
                            "revision" : 0,
                            "build" : 10240,
                            "major" : 10,
                            "minor" : 0
                        },
                        "maxTestedVersion" : 
                        {
                            "revision" : 0,
                            "build" : 10240,
                            "major" : 10,
                            "minor" : 0
                        }
                    }
                ]
            */
            #endregion

            #region ProductKey
            JToken node = jsonObject["productKey"], child = node;
            // A missing or non-object productKey throws a WsbException, and by that point raw
            // already holds the new JSON.
            if (node != null && child is JObject)
            {
                ProductKey = new WsbProductKey((JObject)child);
            }
            else
            {
                throw new WsbException("Mandatory product key missing in IventoryEntryDetails");
            }
            #endregion

            #region ProductType
            ProductType = (string)jsonObject["productType"] ?? "";
            #endregion

            #region PublisherId
            PublisherId = (string)jsonObject["publisherId"] ?? "";
            #endregion

            #region Category
            Category = (string)jsonObject["category"] ?? "";
            #endregion

            #region PackageFamilyName
            PackageFamilyName = (string)jsonObject["packageFamilyName"] ?? "";
            #endregion

            #region ApplicationType
            ApplicationType = (string)jsonObject["applicationType"] ?? "";
            #endregion

            #region SupportedLanguages
            node = jsonObject["supportedLanguages"]; child = node;
            // A missing or non-array key leaves the current value. On an XmlRead into an existing
            // object, that value is the one previously rendered, not an empty array.
            if (node != null && child is JArray)
            {
                JArray jsonArray = (JArray)child;
                // Each element converts to a string; a JSON null element becomes a null entry.
                SupportedLanguages = jsonArray.Select(t => (string)t).ToArray();
            }
            #endregion

            #region AlternateIdentifiers
            node = jsonObject["alternateIds"]; child = node;
            if (node != null && child is JArray)
            {
                JArray jsonArray = (JArray)child;
                List<WsbAlternateIdentifier> resultList = new List<WsbAlternateIdentifier>();
                foreach (JToken token in jsonArray)
                {
                    // Each element must be a JSON object; any other token makes the cast throw
                    // InvalidCastException.
                    resultList.Add(new WsbAlternateIdentifier((JObject)token));
                }
                this.AlternateIdentifiers = resultList.ToArray();
            }
            #endregion

            #region SupportedPlatforms
            node = jsonObject["supportedPlatforms"]; child = node;
            if (node != null && child is JArray)
            {
                JArray jsonArray = (JArray)child;
                List<WsbProductPlatform> resultList = new List<WsbProductPlatform>();
                foreach (JToken token in jsonArray)
                {
                    resultList.Add(new WsbProductPlatform((JObject)token));
                }
                this.SupportedPlatforms = resultList.ToArray();
            }
            #endregion
        }

        public string XmlNodeName
        {
            get
            {
                return WsbProductDetails.XMLNODENAME;
            }
        }

        /// <summary>
        /// The JSON goes in as a text node, so the XML writer escapes characters such as &lt; and
        /// &amp;, and InnerText returns the original JSON on the way back.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode node = doc.CreateElement(WsbProductDetails.XMLNODENAME);
            if (this.raw != null)
            {
                node.AppendChild(doc.CreateTextNode(this.raw));
            }
            return node;
        }

        public bool XmlRead(XmlNode node)
        {
            // The name match is case-sensitive. A different element returns false without touching
            // the object, while a matching one whose text is not valid JSON or lacks productKey
            // throws.
            if (node.Name.Equals(WsbProductDetails.XMLNODENAME))
            {
                RenderObject(node.InnerText);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
