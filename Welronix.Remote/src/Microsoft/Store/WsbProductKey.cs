/*
 * Identifies a product by product id and SKU id. The values come from a JSON object, from explicit
 * arguments, or from the pid and skuid attributes of a wsbproductkey XML element, and are written
 * back out in that same element form.
 */
using Newtonsoft.Json.Linq;
using Welronix.Xml;
using System;
using System.Xml;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbProductKey : IXmlReadWrite
	{
        public string ProductId { get; internal set; }
        public string SkuId { get; internal set; }

        public const string XMLNODENAME = "wsbproductkey";

        public WsbProductKey()
		{
            ProductId = SkuId = "";
        }

        /// <summary>
        /// Missing or null JSON values become empty strings, whereas the two-string constructor
        /// stores its arguments as given, null included.
        /// </summary>
        internal WsbProductKey(JObject jsonObject) : this()
        {
            ProductId = (string)jsonObject["productId"] ?? "";
            SkuId = (string)jsonObject["skuId"] ?? "";
        }

        public WsbProductKey(string productId, string skuId)
        {
            ProductId = productId;
            SkuId = skuId;
        }

        public string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement xmlProductKey = doc.CreateElement(XMLNODENAME);
            xmlProductKey.SetAttribute("pid", ProductId);
            xmlProductKey.SetAttribute("skuid", SkuId);
            return xmlProductKey;
        }

        public bool XmlRead(XmlNode node)
        {
            if (node != null && node.Name.Equals(XMLNODENAME))
            {
                // Both attributes must exist; a missing one gives a null attribute, and reading
                // its Value then throws a NullReferenceException.
                this.ProductId = node.Attributes["pid"].Value;
                this.SkuId = node.Attributes["skuid"].Value;
                return true;
            }
            return false;
        }
    }
}
