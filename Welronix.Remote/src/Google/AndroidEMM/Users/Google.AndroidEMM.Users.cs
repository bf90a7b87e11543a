using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Users
{
    /// <summary>Represents a set of products.</summary>
    public class ProductSet : AndroidEMMKind
    {
        /// <summary>Which products are in the set.</summary>
        public string[] ProductIds { get; private set; } = new string[] { };
        /// <summary>The interpretation of this product set.</summary>
        public ProductSetBehavior Behavior { get; private set; } = ProductSetBehavior.IncludeAll;

        /// <summary>Constructs a product set.</summary>
        /// <param name="productIds">Product IDs in the set.</param>
        /// <param name="behaviour">The interpretation of the set.</param>
        public ProductSet(string[] productIds, ProductSetBehavior behaviour)
            : this()
        {
            // A null array becomes an empty one, so ProductIds is never null and
            // EnsureProductIdInSet and ToJsonObject can enumerate it without a check.
            this.ProductIds = (productIds ?? new String[] { });
            this.Behavior = behaviour;
        }

        /// <summary>
        /// A null list passes null through to the constructor, which then stores an empty array.
        /// </summary>
        public static ProductSet Create(List<string> productIdList, ProductSetBehavior behaviour)
        {
            return new ProductSet(productIdList?.ToArray(), behaviour);
        }

        /// <summary>Constructs an empty product set.</summary>
        public ProductSet() { }

        /// <summary>Construct a product set minimally from a JSON representation.</summary>
        /// <param name="json">JSON (as a string) representing a Products set.</param>
        public ProductSet(string json)
            : this(JObject.Parse(json))
        {
        }

        /// <summary>Construct a product set minimally from a JSON representation.</summary>
        /// <param name="jsonObject">JSON (as an <see cref="JObject" />) representing a product set.</param>
        public ProductSet(JObject jsonObject)
            : this()
        {
            Parse(jsonObject);
        }

        /// <summary>Ensure a product ID is included in this product set.</summary>
        /// <param name="productId">Product ID to ensure presence.</param>
        public void EnsureProductIdInSet(string productId)
        {
            // Both sides are compared in formatted form, so "com.example" and "app:com.example"
            // count as the same product and no duplicate is added.
            var formatedProductId = AndroidEMMUtil.FormatProductId(productId);
            if (!Array.Exists(ProductIds, (pid) => AndroidEMMUtil.FormatProductId(pid).Equals(formatedProductId)))
            {
                /* not exists so create a new one */
                var l = ProductIds.ToList();
                // The unformatted ID is stored; it is formatted only when the set is rendered to
                // JSON.
                l.Add(productId);
                ProductIds = l.ToArray();
            }
        }

        /// <summary>Parse a JSON object containing a product set.</summary>
        /// <param name="jsonObject">JSON (as an <see cref="JObject" />) representing a product set.</param>
        internal void Parse(JObject jsonObject)
        {
            // A missing "kind" or a kind other than the product set kind throws, so a user or key
            // resource can never be read as a product set.
            if (jsonObject["kind"] is JToken kind && ((string)kind).Equals(this.Kind))
            {
                /* product id's */
                if (jsonObject["productId"] is JToken productIds && productIds is JArray)
                {
                    // The array is rebuilt in full, so a present "productId" replaces every ID
                    // already held rather than adding to them.
                    var productIdsList = new List<string>();
                    foreach (var productId in (JArray)productIds)
                    {
                        productIdsList.Add((string)productId);
                    }

                    this.ProductIds = productIdsList.ToArray();
                }

                /* product set behavior */
                if (jsonObject["productSetBehavior"] is JToken productSetBehavior)
                {
                    // An unrecognised behaviour string matches no case and leaves Behavior as it
                    // was, which for a fresh object is IncludeAll.
                    switch ((string)productSetBehavior)
                    {
                        case "allApproved":
                            this.Behavior = ProductSetBehavior.AllApproved;
                            break;
                        case "includeAll":
                            this.Behavior = ProductSetBehavior.IncludeAll;
                            break;
                        case "unknown":
                            this.Behavior = ProductSetBehavior.Unknown;
                            break;
                        case "whitelist":
                            this.Behavior = ProductSetBehavior.Whitelist;
                            break;
                    }
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a product set resource");
            }
        }

        /// <summary>Construct a JSON object corresponding this product set that can be sent as request body to insert and update.</summary>
        /// <returns>A JSON object representing this Product set ready to be sent to AndroidEMM service.</returns>
        public JObject ToJsonObject()
        {
            JObject jsonObject = new JObject();
            jsonObject.Add("kind", this.Kind);

            /* product id's */
            JArray productIdsJsonArray = new JArray();
            foreach (var productId in ProductIds)
            {
                // Each ID is formatted on output, so IDs given in short form such as "com.example"
                // still reach the service in the formatted form.
                productIdsJsonArray.Add(AndroidEMMUtil.FormatProductId(productId));
            }
            jsonObject.Add("productId", productIdsJsonArray);

            /* product set behavior */
            string productSetBehavior;
            switch (this.Behavior)
            {
                case ProductSetBehavior.AllApproved:
                    productSetBehavior = "allApproved";
                    break;
                case ProductSetBehavior.IncludeAll:
                    productSetBehavior = "includeAll";
                    break;
                case ProductSetBehavior.Unknown:
                    productSetBehavior = "unknown";
                    break;
                case ProductSetBehavior.Whitelist:
                    productSetBehavior = "whitelist";
                    break;
                default:
                    // An enum value outside the known cases is sent as an empty string rather than
                    // being left out.
                    productSetBehavior = "";
                    break;
            }
            jsonObject.Add("productSetBehavior", productSetBehavior);

            /* return constructed object */
            return jsonObject;
        }

        /// <summary> Resource identifier used in Google's AndroidEMM API for denoting product set resources.</summary>
        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#productSet";
            }
        }

        /// <summary>Get a JSON string representing the product set, ready to be sent to the AndroidEMM service.</summary>
        /// <returns>A JSON string representing this product set.</returns>
        public override string ToJson()
        {
            return ToJsonObject().ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
