/*
 * Wraps the per-user entitlements endpoints of the Android EMM API. AndroidEMMEntitlements
 * validates an ESA session and non-empty ids, then builds an AndroidEMMRequest whose path is
 * users/{userId}/entitlements, followed by the product id run through
 * AndroidEMMUtil.FormatProductId where one is given. It parses the reply into Entitlement or
 * EntitlementsList. Get, Delete and Update each have an async twin with the same checks that
 * awaits GetResponseAsync. Entitlement and EntitlementsList parse only JSON whose "kind" matches
 * and serialize with kind included, so their ToJson output reads back through their JSON
 * constructors. AndroidEMMEntitlementsResult separately pairs an EntitlementResult with a group
 * license, licensed users and an affected count, and has its own JSON form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Welronix.Remote.Google.AndroidEMM.Entitlements {
	/// <summary>
	/// Serializes through ToJsonObject and reads back through Parse using the same four keys.
	/// </summary>
	public class AndroidEMMEntitlementsResult {

		/// <summary>
		/// Defaults to Success; Parse only overwrites it with a string naming an EntitlementResult
		/// member.
		/// </summary>
		public EntitlementResult Result {
			get;
			internal set;
		} = EntitlementResult.Success;

		public int AffectedCount {
			get;
			internal set;
		}

		/// <summary>
		/// License and LicensedUsers start as new empty objects, so ToJsonObject has something to
		/// serialize even when Parse found no matching key.
		/// </summary>
		public Welronix.Remote.Google.AndroidEMM.GroupLicenses.GroupLicense License {
			get;
			internal set;
		} = new Welronix.Remote.Google.AndroidEMM.GroupLicenses.GroupLicense();
		public Welronix.Remote.Google.AndroidEMM.GroupLicenseUsers.GroupLicenseUsersList LicensedUsers {
			get;
			internal set;
		} = new Welronix.Remote.Google.AndroidEMM.GroupLicenseUsers.GroupLicenseUsersList();

		public AndroidEMMEntitlementsResult() { }

		internal AndroidEMMEntitlementsResult(Newtonsoft.Json.Linq.JObject jobject) : this() {
			Parse(jobject);
		}

		/// <summary>
		/// LicensedUsers is not a parameter here and keeps its empty default.
		/// </summary>
		internal AndroidEMMEntitlementsResult(EntitlementResult result, Welronix.Remote.Google.AndroidEMM.GroupLicenses.GroupLicense license, int affectedCount = 0) : this() {
			Result = result;
			License = license;
			AffectedCount = affectedCount;
		}

		/// <summary>
		/// Keys that are missing or of the wrong JSON type leave current values; "affectedCount"
		/// must convert to int or the cast throws, and the users key is spelled "licencedUsers",
		/// matching ToJsonObject.
		/// </summary>
		internal void Parse(Newtonsoft.Json.Linq.JObject jobject) {
			Newtonsoft.Json.Linq.JToken token;
			if ((token = jobject["affectedCount"]) != null) {
				AffectedCount = (int)token;
			}

			if (((token = jobject["license"]) != null) && (token is Newtonsoft.Json.Linq.JObject)) {
				License = new Welronix.Remote.Google.AndroidEMM.GroupLicenses.GroupLicense((Newtonsoft.Json.Linq.JObject)token);
			}

			if (((token = jobject["licencedUsers"]) != null) && (token is Newtonsoft.Json.Linq.JObject)) {
				LicensedUsers = new Welronix.Remote.Google.AndroidEMM.GroupLicenseUsers.GroupLicenseUsersList((Newtonsoft.Json.Linq.JObject)token);
			}

			// Enum.TryParse here is case-sensitive: "Success" is accepted, while "success" fails
			// and leaves Result unchanged.
			if ((token = jobject["result"]) != null) {
				EntitlementResult result = EntitlementResult.None;
				if (Enum.TryParse<EntitlementResult>((string)token, out result)) {
					Result = result;
				}
			}
		}

		/// <summary>
		/// Result is written with ToString(), the member name, which is the form Parse's TryParse
		/// accepts.
		/// </summary>
		public Newtonsoft.Json.Linq.JObject ToJsonObject() {
			return new Newtonsoft.Json.Linq.JObject(
				new Newtonsoft.Json.Linq.JProperty("affectedCount", AffectedCount),
				new Newtonsoft.Json.Linq.JProperty("license", License.ToJsonObject()),
				new Newtonsoft.Json.Linq.JProperty("licencedUsers", LicensedUsers.ToJsonObject()),
				new Newtonsoft.Json.Linq.JProperty("result", Result.ToString())
			);
		}
	}

	/// <summary>
	/// Every method rejects non-ESA sessions and empty ids before building a request, so bad input
	/// fails without a network call.
	/// </summary>
	public class AndroidEMMEntitlements : AndroidEMMResource {
		internal AndroidEMMEntitlements(AndroidEMMSession session) : base(session) { }

		/// <summary>
		/// entitlementId goes through FormatProductId before entering the path
		/// users/{userId}/entitlements/{formatted id}; the reply must be an entitlement resource.
		/// </summary>
		public Entitlement Get(string enterpriseId, string userId, string entitlementId) {
			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
			}

			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			if (string.IsNullOrEmpty(userId)) {
				throw new ArgumentException("A user id must be provided");
			}
			if (string.IsNullOrEmpty(entitlementId)) {
				throw new ArgumentException("An entitlement id must be provided");
			}

			return new Entitlement(new AndroidEMMRequest(Session) {
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/entitlements/{1}", userId, AndroidEMMUtil.FormatProductId(entitlementId))
			}.GetResponse());
		}

		/// <summary>
		/// Same checks and path as Get; because the method is async, exceptions from the checks are
		/// stored in the returned Task rather than thrown at the call.
		/// </summary>
		public async Task<Entitlement> GetAsync(string enterpriseId, string userId, string entitlementId) {
			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
			}

			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			if (string.IsNullOrEmpty(userId)) {
				throw new ArgumentException("A user id must be provided");
			}
			if (string.IsNullOrEmpty(entitlementId)) {
				throw new ArgumentException("An entitlement id must be provided");
			}

			return new Entitlement(await new AndroidEMMRequest(Session) {
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/entitlements/{1}", userId, AndroidEMMUtil.FormatProductId(entitlementId))
			}.GetResponseAsync());
		}

		/// <summary>
		/// No product id is involved, so nothing passes through FormatProductId; the reply must be
		/// an entitlementsListResponse.
		/// </summary>
		public EntitlementsList List(string enterpriseId, string userId) {
			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
			}

			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			if (string.IsNullOrEmpty(userId)) {
				throw new ArgumentException("A user id must be provided");
			}
			return new EntitlementsList(new AndroidEMMRequest(Session) {
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/entitlements", userId)
			}.GetResponse());
		}

		/// <summary>
		/// The reply text is discarded; only an exception from GetResponse reports failure.
		/// </summary>
		public void Delete(string enterpriseId, string userId, string entitlementId) {
			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
			}
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			if (string.IsNullOrEmpty(userId)) {
				throw new ArgumentException("A user id must be provided");
			}
			if (string.IsNullOrEmpty(entitlementId)) {
				throw new ArgumentException("An entitlement id must be provided");
			}
			new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.DELETE,
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/entitlements/{1}", userId, AndroidEMMUtil.FormatProductId(entitlementId))
			}.GetResponse();
		}

		public async Task DeleteAsync(string enterpriseId, string userId, string entitlementId) {
			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
			}
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			if (string.IsNullOrEmpty(userId)) {
				throw new ArgumentException("A user id must be provided");
			}
			if (string.IsNullOrEmpty(entitlementId)) {
				throw new ArgumentException("An entitlement id must be provided");
			}
			// Errors from the DELETE request propagate to the caller, as they do in Delete, the
			// synchronous version.
			AndroidEMMRequest request = new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.DELETE,
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/entitlements/{1}", userId, AndroidEMMUtil.FormatProductId(entitlementId))
			};
			// Awaited only for completion; the response string is not used.
			await request.GetResponseAsync();
		}

		/// <summary>
		/// install is sent as lowercase text, true as "true" and false as "false"; the PUT reply is
		/// parsed as the updated entitlement.
		/// </summary>
		public Entitlement Update(string enterpriseId, string userId, string entitlementId, bool install = true) {
			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
			}

			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			if (string.IsNullOrEmpty(userId)) {
				throw new ArgumentException("A user id must be provided");
			}
			if (string.IsNullOrEmpty(entitlementId)) {
				throw new ArgumentException("An entitlement id must be provided");
			}

			return new Entitlement(new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.PUT,
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/entitlements/{1}", userId, AndroidEMMUtil.FormatProductId(entitlementId)),
				QueryParameters = { { "install", install.ToString().ToLower() } }
			}.GetResponse());
		}

		/// <summary>
		/// Async form of Update with the same validation and query; validation exceptions are
		/// carried by the returned Task.
		/// </summary>
		public async Task<Entitlement> UpdateAsync(string enterpriseId, string userId, string entitlementId, bool install = true) {
			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
			}

			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			if (string.IsNullOrEmpty(userId)) {
				throw new ArgumentException("A user id must be provided");
			}
			if (string.IsNullOrEmpty(entitlementId)) {
				throw new ArgumentException("An entitlement id must be provided");
			}

			return new Entitlement(await new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.PUT,
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/entitlements/{1}", userId, AndroidEMMUtil.FormatProductId(entitlementId)),
				QueryParameters = { { "install", install.ToString().ToLower() } }
			}.GetResponseAsync());
		}
	}

	/// <summary>
	/// Entitlements stays an empty array when the reply has no "entitlement" array.
	/// </summary>
	public class EntitlementsList : AndroidEMMKind {
		public Entitlement[] Entitlements {
			get;
			private set;
		} = new Entitlement[] { };

		protected internal EntitlementsList() { }

		public EntitlementsList(string json) : this(Newtonsoft.Json.Linq.JObject.Parse(json)) { }

		public EntitlementsList(Newtonsoft.Json.Linq.JObject jsonObject) : this() {
			Parse(jsonObject);
		}

		/// <summary>
		/// The foreach casts each array element to JObject, so a non-object element throws
		/// InvalidCastException; each object must also pass Entitlement's own kind check.
		/// </summary>
		private void Parse(Newtonsoft.Json.Linq.JObject jsonObject) {
			Newtonsoft.Json.Linq.JToken token;
			if (((token = jsonObject["kind"]) != null) && ((string)token).Equals(Kind)) {
				if (((token = jsonObject["entitlement"]) != null) && (token is Newtonsoft.Json.Linq.JArray)) {
					Newtonsoft.Json.Linq.JArray outerJA = (Newtonsoft.Json.Linq.JArray)token;

					List<Entitlement> tempList = new List<Entitlement>();
					foreach (Newtonsoft.Json.Linq.JObject entitlementObject in outerJA) {
						tempList.Add(new Entitlement(entitlementObject));
					}
					Entitlements = tempList.ToArray();
				}
			} else {
				throw new AndroidEMMException("Provided JSON is not an entitlements list resource");
			}
		}

		protected internal override string Kind {
			get {
				return "androidenterprise#entitlementsListResponse";
			}
		}

		/// <summary>
		/// Each entitlement is serialized and reparsed into a JObject so it nests as an object
		/// rather than a quoted string.
		/// </summary>
		public override string ToJson() {
			Newtonsoft.Json.Linq.JObject root = new Newtonsoft.Json.Linq.JObject();
			root.Add("kind", Kind);

			Newtonsoft.Json.Linq.JArray ja = new Newtonsoft.Json.Linq.JArray();
			foreach (Entitlement entitlement in Entitlements) {
				ja.Add(Newtonsoft.Json.Linq.JObject.Parse(entitlement.ToJson()));
			}
			root.Add("entitlement", ja);

			return root.ToString(Newtonsoft.Json.Formatting.None);

		}
	}

	/// <summary>
	/// Pairs a product id with the reason the user holds it.
	/// </summary>
	public class Entitlement : AndroidEMMKind {
		public string ProductId {
			get;
			private set;
		} = "";

		/// <summary>
		/// Parse leaves Reason at its default when the JSON reason is missing or not one of free,
		/// groupLicense or userPurchase.
		/// </summary>
		public Welronix.Remote.Google.AndroidEMM.Entitlements.EntitlementReason Reason {
			get;
			private set;
		}

		protected internal Entitlement() { }

		/// <summary>
		/// Locally built entitlements get their product id through FormatProductId, whereas ids
		/// read by Parse are stored exactly as received.
		/// </summary>
		public Entitlement(string productId, EntitlementReason reason) {
			ProductId = AndroidEMMUtil.FormatProductId(productId);
			Reason = reason;
		}

		public Entitlement(string json) : this(Newtonsoft.Json.Linq.JObject.Parse(json)) { }

		public Entitlement(Newtonsoft.Json.Linq.JObject jsonObject) : this() {
			Parse(jsonObject);
		}

		private void Parse(Newtonsoft.Json.Linq.JObject jsonObject) {
			Newtonsoft.Json.Linq.JToken token;
			if (((token = jsonObject["kind"]) != null) && ((string)token).Equals(Kind)) {
				if ((token = jsonObject["productId"]) != null) {
					ProductId = (string)token;
				}
				if ((token = jsonObject["reason"]) != null) {
					switch ((string)token) {
						case "free":
							Reason = EntitlementReason.Free;
							break;
						case "groupLicense":
							Reason = EntitlementReason.GroupLicense;
							break;
						case "userPurchase":
							Reason = EntitlementReason.UserPurchase;
							break;
					}
				}
			} else {
				throw new AndroidEMMException("Provided JSON is not an entitlement resource");
			}
		}

		protected internal override string Kind {
			get {
				return "androidenterprise#entitlement";
			}
		}

		/// <summary>
		/// Maps Reason back to the strings Parse reads; a value outside the three known members is
		/// written as "reason": "".
		/// </summary>
		public override string ToJson() {

			Newtonsoft.Json.Linq.JObject root = new Newtonsoft.Json.Linq.JObject();

			string reason = "";
			switch (Reason) {
				case EntitlementReason.Free:
					reason = "free";
					break;
				case EntitlementReason.GroupLicense:
					reason = "groupLicense";
					break;
				case EntitlementReason.UserPurchase:
					reason = "userPurchase";
					break;
			}

			root.Add("kind", Kind);
			root.Add("productId", ProductId);
			root.Add("reason", reason);

			return root.ToString(Newtonsoft.Json.Formatting.None);
		}
	}
}
