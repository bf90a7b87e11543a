/*
 * Represents one page of products from a list reply, plus the token for the next page. Parse
 * checks the kind, reads the token from tokenPagination and builds a Product for each array
 * element. Merge appends a later page, so repeated calls gather every page into one object, and
 * MoreToFollow tells whether another page remains.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Products
{
    public class ProductsList : AndroidEMMKind
    {
        public Product[] Products { get; private set; } = new Product[] { };
        /// <summary>
        /// Empty when the reply had no tokenPagination object or no nextPageToken inside it.
        /// </summary>
        internal string PageToken { get; private set; } = "";
        /// <summary>
        /// True exactly when a non-empty token is stored.
        /// </summary>
        public bool MoreToFollow => !string.IsNullOrEmpty(this.PageToken);

        protected internal ProductsList()
        {
        }
        internal ProductsList(Product[] products) : this()
        {
            this.Products = products;
        }
        public ProductsList(string json) : this(JObject.Parse(json))
        { }
        private ProductsList(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }
        /// <summary>
        /// Appends the other list's products after the current ones and takes over its token. For
        /// example, 2 products merged with a page of 3 gives 5, and MoreToFollow then reflects the
        /// newer page.
        /// </summary>
        public void Merge(ProductsList productsList)
        {
            System.Collections.Generic.List<Product> l = new System.Collections.Generic.List<Product>(this.Products);
            foreach (Product item in productsList.Products)
            {
                l.Add(item);
            }
            
            this.Products = l.ToArray();
            this.PageToken = productsList.PageToken;
        }

        private void Parse(JObject jsonObject)
        {
            //kind
            JToken value = jsonObject["kind"];
            if (value != null && ((string)value).Equals(this.Kind))
            {
                //page token
                value = jsonObject["tokenPagination"];
                // A missing nextPageToken casts to a null string, which the ?? turns into an empty
                // string.
                if (value != null && value is JObject) this.PageToken = (string)((JObject)value)["nextPageToken"] ?? "";

                //get list
                value = jsonObject["product"];
                if (value != null && value is JArray)
                {
                    JArray productsList = (JArray)value;
                    System.Collections.Generic.List<Product> l = new System.Collections.Generic.List<Product>();
                    // Each element is cast to JObject and must carry the product kind, or the cast
                    // or the Product constructor throws.
                    foreach (JObject jsonProduct in productsList)
                    {
                        l.Add(new Product(jsonProduct));
                    }
                    this.Products = l.ToArray();
                }
            }
            else throw new AndroidEMMException("Provided JSON is not a products list response resource");
        }

        //interface methods
        protected internal override string Kind => "androidenterprise#productsListResponse";

        /// <summary>
        /// Only kind and product are written, so the page token is not part of this JSON, and a
        /// list parsed from it reports MoreToFollow as false.
        /// </summary>
        public override string ToJson()
        {
            JObject json = new JObject();
            json.Add("kind", Kind);
            JArray products = new JArray();
            foreach (Product item in Products)
            {
                products.Add(JObject.Parse(item.ToJson()));
            }
            json.Add("product", products);
            return json.ToString(Formatting.None);
        }
    }
}
