/*
 * Represents the permissions of one product: the product id plus a list of permission ids, each
 * marked accepted or required. Parse reads them from the service's JSON after checking the kind.
 * ToJsonObject rebuilds the same shape from the stored objects for ToJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Products
{
    public class ProductPermissions : AndroidEMMKind
    {
        public string ProductId { get; private set; } = "";
        public ProductPermission[] Permissions { get; private set; } = new ProductPermission[] { };

        //default constructor
        protected internal ProductPermissions()
        {
        }

        //constructors
        public ProductPermissions(string json) : this(JObject.Parse(json))
        { }
        //used internally only
        public ProductPermissions(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        //private methods
        private void Parse(JObject jsonObject)
        {

            //get kind
            JToken value = jsonObject["kind"];
            // A missing or different kind throws AndroidEMMException; productId and permission are
            // each optional.
            if (value != null && ((string)value).Equals(Kind))
            {
                //get productId
                value = jsonObject["productId"];
                if (value != null) this.ProductId = (string)value;

                //get permissions list
                value = jsonObject["permission"];
                // Only an array is read; otherwise Permissions stays the empty array.
                if (value != null && value is JArray)
                {
                    JArray list = (JArray)value;
                    System.Collections.Generic.List<ProductPermission> l = new System.Collections.Generic.List<ProductPermission>();
                    ProductPermissionState tempState = ProductPermissionState.Required;
                    // Each element is cast to JObject, so a non-object entry throws
                    // InvalidCastException; a missing permissionId gives a null id.
                    foreach (JObject item in list)
                    {
                        // Only the strings accepted and required are mapped onto the enum.
                        switch ((string)item["state"]) { case "accepted": tempState = ProductPermissionState.Accepted; break; case "required": tempState = ProductPermissionState.Required; break; }
                        l.Add(new ProductPermission((string)item["permissionId"], tempState));
                    }
                    this.Permissions = l.ToArray();
                }
            }
            else throw new AndroidEMMException("Provided JSON is not a product permissions resource");
        }

        internal JObject ToJsonObject()
        {
            JObject json = new JObject();
            JArray permissions = new JArray();
            string tempState;
            foreach (ProductPermission item in Permissions)
            {
                switch (item.State)
                {
                    case ProductPermissionState.Accepted: tempState = "accepted"; break;
                    case ProductPermissionState.Required: tempState = "required"; break;
                    // Any enum value besides the two mapped ones is written as an empty state
                    // string.
                    default: tempState = ""; break;
                }
                JObject obj = new JObject();
                obj.Add("permissionId", item.PermissionId);
                obj.Add("state", tempState);
                permissions.Add(obj);
            }
            json.Add("kind", Kind);
            json.Add("productId", ProductId);
            // The array goes under permission, the same key Parse reads, so ToJson output can be
            // handed back to the string constructor.
            json.Add("permission", permissions);
            return json;
        }

        //interface methods
        protected internal override string Kind => "androidenterprise#productPermissions";

        public override string ToJson()
        {
            return this.ToJsonObject().ToString(Formatting.None);
        }
    }
}
