/*
 * Groups everything known about one product (its group license, licensed users, restrictions
 * schema and permissions) and converts that bundle to and from a JSON object. Each part starts as
 * an empty instance. Parse replaces a part only when its key holds a JSON object, and ToJsonObject
 * writes all five keys by asking each part for its own JSON.
 */
using Newtonsoft.Json.Linq;
using Welronix.Remote.Google.AndroidEMM.Products;
using Welronix.Remote.Google.AndroidEMM.GroupLicenses;
using Welronix.Remote.Google.AndroidEMM.GroupLicenseUsers;

namespace Welronix.Remote.Google.AndroidEMM
{
    public class AndroidEMMProductDetails
    {
        public Product Product { get; internal set; } = new Product();
        public GroupLicense License { get; set; } = new GroupLicense();
        public GroupLicenseUsersList LicensedUsers { get; set; } = new GroupLicenseUsersList();
        public AppRestrictionsSchema Configuration { get; private set; } = new AppRestrictionsSchema();
        public ProductPermissions Permissions { get; private set; } = new ProductPermissions();

        public AndroidEMMProductDetails() { }

        internal AndroidEMMProductDetails(Product product, GroupLicense groupLicense, GroupLicenseUsersList usersList, AppRestrictionsSchema appRestrictionsSchema, ProductPermissions productPermissions) : this()
        {
            Product = product;
            License = groupLicense;
            LicensedUsers = usersList;
            Configuration = appRestrictionsSchema;
            Permissions = productPermissions;
        }

        /// <summary>
        /// Property initializers still run even though this constructor does not chain to this(),
        /// so any part that Parse skips keeps its empty default.
        /// </summary>
        internal AndroidEMMProductDetails(JObject jobject)
        {
            Parse(jobject);
        }

        internal void Parse(JObject jobject)
        {
            JToken jToken = jobject["product"];
            // A key holding an array, a scalar or null is ignored rather than causing a failure.
            if (jToken != null && jToken is JObject)
                this.Product = new Product((JObject)jToken);

            jToken = jobject["license"];
            if (jToken != null && jToken is JObject)
                this.License = new GroupLicense((JObject)jToken);

            // The key is spelled licencedUsers both here and in ToJsonObject, so reading and
            // writing stay consistent with each other.
            jToken = jobject["licencedUsers"];
            if (jToken != null && jToken is JObject)
                this.LicensedUsers = new GroupLicenseUsersList((JObject)jToken);

            jToken = jobject["configuration"];
            if (jToken != null && jToken is JObject)
                this.Configuration = new AppRestrictionsSchema((JObject)jToken);

            jToken = jobject["permissions"];
            if (jToken != null && jToken is JObject)
                this.Permissions = new ProductPermissions((JObject)jToken);
        }

        /// <summary>
        /// Every part must be non-null here. A null assigned through the License or LicensedUsers
        /// setters, or passed to the internal constructor, makes this method throw.
        /// </summary>
        public JObject ToJsonObject()
        {
            return new JObject
            {
                { "product", Product.ToJsonObject() },
                { "license", License.ToJsonObject() },
                { "licencedUsers", LicensedUsers.ToJsonObject() },
                { "configuration", Configuration.ToJsonObject() },
                { "permissions", Permissions.ToJsonObject() }
            };
        }
    }
}
