/*
 * Represents one app product from the service. Parse checks the kind, copies known fields into
 * typed properties, and maps the distribution channel and pricing strings onto enums. The whole
 * parsed JSON object is also kept, and ToJsonObject and ToJson return it unchanged, so fields this
 * class doesn't model survive a round trip. A default-constructed product has no stored JSON and
 * serialises to just its kind.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Products
{
    public class Product : AndroidEMMKind
    {
        public string ProductId { get; private set; } = "";
        public string Title { get; private set; } = "";
        public string AuthorName { get; private set; } = "";
        public string IconUrl { get; private set; } = "";
        public string SmallIconUrl { get; private set; } = "";
        public string DetailsUrl { get; private set; } = "";
        public string WorkDetailsUrl { get; private set; } = "";
        public AppVersion[] Versions { get; private set; } = new AppVersion[] { };
        /// <summary>
        /// This default applies both to a default-constructed product and to parsed JSON whose
        /// distributionChannel is missing or isn't one of the three mapped strings.
        /// </summary>
        public DistributionChannel Distribution { get; private set; } = DistributionChannel.PublicGoogleHosted;
        public bool RequiresContainerApp { get; private set; } = false;
        /// <summary>
        /// Stays at the enum's default value when productPricing is absent; a present but
        /// unrecognised string maps to Unknown.
        /// </summary>
        public ProductPricing Pricing { get; private set; }
        /// <summary>
        /// The JObject from the last successful parse, which ToJsonObject returns as is; it stays
        /// null until Parse runs.
        /// </summary>
        private JObject raw;


        protected internal Product()
        {
        }

        public Product(string json) : this(JObject.Parse(json))
        { }
        internal Product(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        private void Parse(JObject jsonObject)
        {

            //get kind
            JToken value = jsonObject["kind"];
            if (value != null && ((string)value).Equals(this.Kind))
            {
                //get properties
                value = jsonObject["productId"];
                if (value != null) this.ProductId = (string)value;
                value = jsonObject["title"];
                if (value != null) this.Title = (string)value;
                value = jsonObject["authorName"];
                if (value != null) this.AuthorName = (string)value;
                value = jsonObject["iconUrl"];
                if (value != null) this.IconUrl = (string)value;
                value = jsonObject["smallIconUrl"];
                if (value != null) this.SmallIconUrl = (string)value;
                value = jsonObject["detailsUrl"];
                if (value != null) this.DetailsUrl = (string)value;
                value = jsonObject["workDetailsUrl"];
                if (value != null) this.WorkDetailsUrl = (string)value;
                value = jsonObject["requiresContainerApp"];
                if (value != null) this.RequiresContainerApp = (bool)value;

                value = jsonObject["appVersion"];
                // A missing or non-array appVersion leaves Versions empty. Each element is cast to
                // JObject, and an absent versionString or versionCode comes through as null.
                if (value != null && value is JArray)
                {
                    JArray versionsList = (JArray)value;
                    System.Collections.Generic.List<AppVersion> l = new System.Collections.Generic.List<AppVersion>();
                    foreach (JObject jsonVersion in versionsList)
                    {
                        l.Add(new AppVersion(
                            (string)jsonVersion["versionString"],
                            (string)jsonVersion["versionCode"])
                            );
                    }
                    this.Versions = l.ToArray();
                }

                value = jsonObject["distributionChannel"];
                if (value != null)
                {
                    switch ((string)value)
                    {
                        case "privateGoogleHosted": this.Distribution = DistributionChannel.PrivateGoogleHosted; break;
                        case "privateSelfHosted": this.Distribution = DistributionChannel.PrivateSelfHosted; break;
                        case "publicGoogleHosted": this.Distribution = DistributionChannel.PublicGoogleHosted; break;
                    }
                }

                value = jsonObject["productPricing"];
                if (value != null)
                {
                    switch ((string)value)
                    {
                        case "free": Pricing = ProductPricing.Free; break;
                        case "freeWithInAppPurchase": Pricing = ProductPricing.FreeWithInAppPurchase; break;
                        case "paid": Pricing = ProductPricing.Paid; break;
                        default: Pricing = ProductPricing.Unknown; break;
                    }
                }

                // Stores a reference to the given JObject itself, not a copy.
                raw = jsonObject;
            }
            else throw new AndroidEMMException("Provided JSON is not a product resource");
        }

        internal JObject ToJsonObject()
        {
            // Returns the stored instance itself, so changes a caller makes to the result also
            // show up in later ToJson output.
            if (raw is JObject jobj)
                return jobj;
            else
            {
                JObject json = new JObject();
                json.Add("kind", Kind);
                return json;
            }
        }

        //interface methods
        protected internal override string Kind => "androidenterprise#product";

        public override string ToJson()
        {
            return this.ToJsonObject().ToString(Formatting.None) ?? "";
        }
    }
}
