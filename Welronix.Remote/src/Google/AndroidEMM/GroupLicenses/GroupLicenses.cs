using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welronix.Remote.Google.AndroidEMM.Products;

namespace Welronix.Remote.Google.AndroidEMM.GroupLicenses
{
    /// <summary>
    /// AndroidEnterprise.groupLicenses Resource Class
    /// </summary>
    public class AndroidEMMGroupLicenses : AndroidEMMResource
    {
        /// <summary>
        /// Instances come only from the session-owning factory, which supplies the session used for
        /// the account-type check.
        /// </summary>
        internal AndroidEMMGroupLicenses(AndroidEMMSession session) : base(session) { }

        /// <summary>
        /// Returns details of an enterprise's group license for a product.
        /// </summary>
        public GroupLicense Get(string enterpriseId, string groupLicenseId)
        {
            // Group licenses can be read only through an enterprise service account.
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(groupLicenseId))
            {
                throw new ArgumentException("A group license id must be provided");
            }
            // The group license id is the product id, so it is normalised by FormatProductId in
            // the same way as product ids elsewhere.
            return new GroupLicense(new AndroidEMMRequest(this.Session)
                { EnterpriseId = enterpriseId, ResourceParameters = $"groupLicenses/{AndroidEMMUtil.FormatProductId(groupLicenseId)}" }.
                GetResponse());
        }

        /// <summary>
        /// An async version of <see cref="Get(string, string)"/>
        /// </summary>
        public async Task<GroupLicense> GetAsync(string enterpriseId, string groupLicenseId)
        {
            // Argument and session checks still throw immediately. Only failures of the request
            // and of parsing are absorbed below.
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(groupLicenseId))
            {
                throw new ArgumentException("A group license id must be provided");
            }

            var request = new AndroidEMMRequest(this.Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"groupLicenses/{AndroidEMMUtil.FormatProductId(groupLicenseId)}"
            };

            // Any exception from the request or from parsing, including a "kind" mismatch, is
            // turned into an empty GroupLicense instead of a faulted task. Callers must test
            // IsValid to tell "not found or failed" apart from a real license.
            try
            {
                return new GroupLicense(await request.GetResponseAsync());
            }
            catch (Exception)
            {
                // The empty license has an empty ProductId, so IsValid is false.
                // GroupLicensesList(GroupLicense[]) relies on that to recognise this placeholder.
                return new GroupLicense();
            }
        }

        /// <summary>
        /// Retrieves IDs of all products for which the enterprise has a group license.
        /// </summary>
        public GroupLicensesList List(string enterpriseId)
        {
            // Listing group licenses needs an enterprise service account in the same way as Get.
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            // The response is parsed directly, so a wrong "kind" in the reply throws an
            // AndroidEMMException to the caller.
            return new GroupLicensesList(new AndroidEMMRequest(this.Session)
                { EnterpriseId = enterpriseId, ResourceParameters = "groupLicenses" }.
                GetResponse());
        }

        /// <summary>
        /// An async version of <see cref="List(string)"/>
        /// </summary>
        public async Task<GroupLicensesList> ListAsync(string enterpriseId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            var request = new AndroidEMMRequest(this.Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = "groupLicenses"
            };

            // Unlike GetAsync, failures here are not caught.
            return new GroupLicensesList(await request.GetResponseAsync());
        }
    }

    /// <summary>
    /// The result of a Get() operation.
    /// </summary>
    public class GroupLicense : AndroidEMMKind
    {
        /// <summary>
        /// The ID of the product the group license is for, e.g. "app:com.google.android.gm".
        /// </summary>
        public string ProductId { get; private set; } = "";

        /// <summary>
        /// The total number of purchased licenses for this product. Returned by read operations, but ignored in write operations.
        /// </summary>
        public int NumberPurchased { get; private set; }

        /// <summary>
        /// The total number of provisioned licenses for this product. Returned by read operations, but ignored in write operations.
        /// </summary>
        public int NumberProvisioned { get; private set; }

        /// <summary>
        /// How this group license was acquired. Possible values are:
        /// - free: this group license was acquired for free
        /// - bulkPurchase: this group license was purchased in bulk using play for work
        /// </summary>
        public AcquisitionKind Acquisition { get; private set; }

        /// <summary>
        /// Whether the product to which this group license relates is currently approved by the enterprise, (unapproved
        /// or approved). Products are approved when a group license is first created, but this approval may be revoked
        /// by an enterprise admin via Google Play. Unapproved products will not be visible to end users in collections,
        /// and new entitlements to them should not normally be created.
        /// </summary>
        public ProductApprovalType Approval { get; private set; }

        /// <summary>
        /// The permissions Google Play needs to approve this app. Possible values are:
        /// - currentApproved: Google Play does not need additional permissions for the currently approved version of
        ///   this app.
        /// - needsReapproval: Google Play needs new permissions to perform installs or updates of this app.
        /// - allCurrentAndFutureApproved: All versions of this app are approved. 
        /// </summary>
        public LicensePermissions Permissions { get; private set; }

        /// <summary>
        /// The enum properties keep their default values until Parse sets them.
        /// </summary>
        protected internal GroupLicense() : base() { }

        /// <inheritdoc cref="GroupLicense(JObject)"/>
        public GroupLicense(string json) : this(JObject.Parse(json)) { }

        /// <summary>
        /// If the provided JSON represents a GroupLicense resource, this
        /// object will be fully populated with the data from the resource.
        /// </summary>
        /// <exception cref="AndroidEMMException">Thrown if the provided JSON does
        /// not represent a GroupLicense resource</exception>
        public GroupLicense(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        /// <summary>
        /// Returns whether the object has been correctly parsed as a valid group license
        /// </summary>
        public bool IsValid
        {
            get
            {
                // ProductId is the only field checked. A parsed resource that had no "productId"
                // therefore counts as invalid, in the same way as the placeholder built by
                // GetAsync.
                return !String.IsNullOrEmpty(this.ProductId);
            }
        }

        /// <summary>
        /// Each field is optional. An absent field leaves the current value in place: an empty
        /// string for ProductId, 0 for the counts, and the enum defaults.
        /// </summary>
        private void Parse(JObject jsonObject)
        {
            JToken token;

            if ((token = jsonObject["kind"]) != null && (string)token == this.Kind)
            {
                if ((token = jsonObject["productId"]) != null)
                {
                    this.ProductId = (string)token;
                }
                if ((token = jsonObject["numPurchased"]) != null)
                {
                    // The explicit cast to int throws if the service sends a value that is not
                    // numeric or does not fit in an int.
                    this.NumberPurchased = (int)token;
                }
                if ((token = jsonObject["numProvisioned"]) != null)
                {
                    this.NumberProvisioned = (int)token;
                }
                if ((token = jsonObject["acquisitionKind"]) != null)
                {
                    // A string that matches no case leaves Acquisition at its default, with no
                    // error. The approval and permissions switches below behave the same way.
                    switch ((string)token)
                    {
                        case "free":
                            this.Acquisition = AcquisitionKind.Free;
                            break;
                        case "bulkPurchase":
                            this.Acquisition = AcquisitionKind.BulkPurchase;
                            break;
                    }
                }
                if ((token = jsonObject["approval"]) != null)
                {
                    switch ((string)token)
                    {
                        case "approved":
                            this.Approval = ProductApprovalType.Approved;
                            break;
                        case "unapproved":
                            this.Approval = ProductApprovalType.Unapproved;
                            break;
                    }
                }
                if ((token = jsonObject["permissions"]) != null)
                {
                    switch ((string)token)
                    {
                        case "currentApproved":
                            this.Permissions = LicensePermissions.CurrentApproved;
                            break;
                        case "needsReapproval":
                            this.Permissions = LicensePermissions.NeedsReapproval;
                            break;
                        case "allCurrentAndFutureApproved":
                            this.Permissions = LicensePermissions.AllCurrentAndFutureApproved;
                            break;
                    }
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a group license resource");
            }
        }

        /// <summary>
        /// An enum value with no case here is written as an empty string, not as a numeric value.
        /// Parse maps an empty string back to the enum default, so such a value does not
        /// round-trip.
        /// </summary>
        internal JObject ToJsonObject()
        {
            JObject result = new JObject();

            string acquisitionType = "";
            string productApprovalType = "";
            string licensePermissions = "";

            switch (this.Acquisition)
            {
                case AcquisitionKind.Free:
                    acquisitionType = "free";
                    break;
                case AcquisitionKind.BulkPurchase:
                    acquisitionType = "bulkPurchase";
                    break;
            }
            switch (this.Approval)
            {
                case ProductApprovalType.Approved:
                    productApprovalType = "approved";
                    break;
                case ProductApprovalType.Unapproved:
                    productApprovalType = "unapproved";
                    break;
            }
            switch (this.Permissions)
            {
                case LicensePermissions.CurrentApproved:
                    licensePermissions = "currentApproved";
                    break;
                case LicensePermissions.NeedsReapproval:
                    licensePermissions = "needsReapproval";
                    break;
                case LicensePermissions.AllCurrentAndFutureApproved:
                    licensePermissions = "allCurrentAndFutureApproved";
                    break;
            }

            // The property names must match the ones Parse reads, for example "numPurchased" for
            // NumberPurchased, so the JSON written here can be read back.
            result.Add("kind", this.Kind);
            result.Add("productId", this.ProductId);
            result.Add("numPurchased", this.NumberPurchased);
            result.Add("numProvisioned", this.NumberProvisioned);
            result.Add("acquisitionKind", acquisitionType);
            result.Add("approval", productApprovalType);
            result.Add("permissions", licensePermissions);

            return result;
        }

        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#groupLicense";
            }
        }

        /// <inheritdoc cref="AndroidEMMKind.ToJson()"/>
        public override string ToJson()
        {
            return this.ToJsonObject().ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    /// <summary>
    /// The result of a List() operation.
    /// </summary>
    public class GroupLicensesList : AndroidEMMKind
    {
        /// <summary>
        /// GroupLicense resources for the group licenses owned by the enterprise.
        /// </summary>
        public GroupLicense[] GroupLicenses { get; private set; } = new GroupLicense[0];

        /// <summary>
        /// GroupLicenses starts as an empty array, so a response without a "groupLicense" field
        /// gives an empty list, not null.
        /// </summary>
        protected internal GroupLicensesList() : base() { }

        /// <summary>
        /// This collapses the single-element result of a failed GetAsync into an empty list. A real
        /// one-element array with a valid license is kept as given. The array is stored by
        /// reference, not copied.
        /// </summary>
        internal GroupLicensesList(GroupLicense[] groupLicenses) : this()
        {
            // Only an array of exactly one invalid license is treated as the placeholder. An empty
            // array, or several licenses that include invalid ones, is stored unchanged.
            if (groupLicenses.Length == 1 && !groupLicenses[0].IsValid)
            {
                // dummy group license created by GetAsync() method when no result is found
                return;
            }
            else
            {
                this.GroupLicenses = groupLicenses;
            }
        }

        /// <inheritdoc cref="GroupLicensesList(JObject)"/>
        public GroupLicensesList(string json) : this(JObject.Parse(json)) { }

        /// <summary>
        /// If the provided JSON represents a GroupLicensesList resource, this
        /// object will be fully populated with the data from the resource.
        /// </summary>
        /// <exception cref="AndroidEMMException">Thrown if the provided JSON does
        /// not represent a GroupLicensesList resource</exception>
        public GroupLicensesList(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        /// <summary>
        /// The "kind" field must match exactly. After that, each element of "groupLicense" goes
        /// through the GroupLicense constructor, which checks that element's own "kind" and throws
        /// when it does not match.
        /// </summary>
        private void Parse(JObject jsonObject)
        {
            JToken token;

            if ((token = jsonObject["kind"]) != null && (string)token == this.Kind)
            {
                if ((token = jsonObject["groupLicense"]) != null && token is JArray)
                {
                    JArray temp = (JArray)token;
                    List<GroupLicense> parsed = new List<GroupLicense>();
                    foreach (JObject t in temp)
                    {
                        parsed.Add(new GroupLicense(t));
                    }
                    this.GroupLicenses = parsed.ToArray();
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a group licenses list resource");
            }
        }

        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#groupLicensesListResponse";
            }
        }

        /// <inheritdoc cref="AndroidEMMKind.ToJson()"/>
        public override string ToJson()
        {
            // The "groupLicense" array name matches what Parse reads, so a list written here can
            // be parsed back into the same licenses.
            JObject result = new JObject();
            result.Add("kind", this.Kind);
            JArray licenses = new JArray();
            foreach (GroupLicense license in this.GroupLicenses)
            {
                licenses.Add(license.ToJsonObject());
            }
            result.Add("groupLicense", licenses);
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
