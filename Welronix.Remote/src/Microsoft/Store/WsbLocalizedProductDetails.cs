/*
 * Keeps a WSB product's localized name, description, language, publisher and images, together with
 * the raw JSON they came from. RenderObject parses that JSON into the properties. XmlWrite saves
 * only the raw text, and XmlRead passes the stored text back through RenderObject, so the XML
 * round trip works by re-parsing the original JSON.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Xml;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbLocalizedProductDetails : IXmlReadWrite
    {
        #region Public properties

        public WsbPublisherDetails Publisher { get; private set; }

        public WsbImage[] Images { get; private set; }

        public String Language { get; private set; }

        public String DisplayName { get; private set; }

        public String Description { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with an empty publisher and a zero-length image array, so Publisher.Name and
        /// Images.Length can be read before any JSON is loaded.
        /// </summary>
        protected internal WsbLocalizedProductDetails()
        {
            this.Publisher = new WsbPublisherDetails();
            this.Images = new WsbImage[0];
        }

        internal WsbLocalizedProductDetails(String json) : this()
        {
            this.RenderObject(json);
        }

        /// <summary>
        /// Original JSON text. It stays null until RenderObject runs, and until then XmlWrite emits
        /// an empty element.
        /// </summary>
        private String raw;
        /// <summary>
        /// Language, display name and description are always overwritten, with empty strings for
        /// missing keys. Publisher and Images are replaced only when the JSON has an object or an
        /// array for them, and otherwise keep their earlier values.
        /// </summary>
        private void RenderObject(String json)
        {
            JObject jsonObject = JObject.Parse(json);
            this.raw = json;
            this.Language = (String)jsonObject["language"] ?? "";
            this.DisplayName = (String)jsonObject["displayName"] ?? "";
            this.Description = (String)jsonObject["description"] ?? "";

            JToken pub = jsonObject["publisher"];
            if (pub != null && (pub is JObject))
            {
                this.Publisher = new WsbPublisherDetails((JObject)pub);
            }

            JToken images = jsonObject["images"];
            if (images != null && (images is JArray))
            {
                JArray imagesArray = (JArray)images;
                List<WsbImage> imageList = new List<WsbImage>();
                // Every element of the images array must be a JSON object, or the cast throws.
                foreach (JToken image in imagesArray)
                {
                    imageList.Add(new WsbImage((JObject)image));
                }
                this.Images = imageList.ToArray();
            }
        }

        #endregion

        #region XML serialization

        private const String XMLNODENAME = "wsblocalized";

        public String XmlNodeName
        {
            get
            {
                return (WsbLocalizedProductDetails.XMLNODENAME);
            }
        }

        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode seatNode = doc.CreateElement(WsbLocalizedProductDetails.XMLNODENAME);
            if (this.raw != null)
            {
                seatNode.AppendChild((XmlNode)doc.CreateTextNode(this.raw));
            }
            return (seatNode);
        }

        public Boolean XmlRead(XmlNode node)
        {
            if (node.Name.Equals(WsbLocalizedProductDetails.XMLNODENAME))
            {
                // An empty element, as written when raw was null, leaves the current values
                // untouched but still counts as a successful read.
                if (!String.IsNullOrEmpty(node.InnerText))
                {
                    this.RenderObject(node.InnerText);
                }
                return (true);
            }
            return (false);
        }

        #endregion XML Serialization
    }
}
