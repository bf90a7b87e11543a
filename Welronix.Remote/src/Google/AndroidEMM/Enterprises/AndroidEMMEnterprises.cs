/*
 * Wraps the enterprise endpoints of a remote Android EMM API. Each AndroidEMMEnterprises method
 * checks the session's account type and its arguments, builds an AndroidEMMRequest from Session,
 * and sends it synchronously with GetResponse. The request carries a method, an enterprise id, a
 * resource path suffix, query parameters and an optional JSON body. The response text is then
 * parsed into a typed object. AndroidDevicePolicyConfig and Enterprise parse via JObject and throw
 * AndroidEMMException unless the JSON's "kind" equals their Kind string, while their ToJson
 * methods produce request bodies. Signup, service account and account calls demand an MSA session,
 * whereas store layout calls and reading the device policy config demand an ESA session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Enterprises {
	/// <summary>
	/// Holds one device policy setting read from or sent to the androidDevicePolicyConfig endpoint;
	/// State is its only data.
	/// </summary>
	public class AndroidDevicePolicyConfig : AndroidEMMKind {
		/// <summary>
		/// Stays at Disabled, the enum's first value, when the JSON has no "state" or a value other
		/// than "disabled" or "enabled".
		/// </summary>
		public AndroidDevicePolicyConfig.DevicePolicyConfigState State {
			get;
			private set;
		}

		protected internal AndroidDevicePolicyConfig() { }

		public AndroidDevicePolicyConfig(string json) : this(Newtonsoft.Json.Linq.JObject.Parse(json)) { }

		private AndroidDevicePolicyConfig(Newtonsoft.Json.Linq.JObject jsonObject) : this() {
			Parse(jsonObject);
		}

		/// <summary>
		/// Rejects the object unless "kind" is present and matches Kind exactly (ordinal,
		/// case-sensitive); "state" is also matched literally, so "Enabled" with a capital letter
		/// is ignored and State keeps its prior value.
		/// </summary>
		private void Parse(Newtonsoft.Json.Linq.JObject jsonObject) {
			Newtonsoft.Json.Linq.JToken token;
			if (((token = jsonObject["kind"]) != null) && ((string)token).Equals(Kind)) {
				if ((token = jsonObject["state"]) != null) {
					switch ((string)token) {
						case "disabled":
							State = DevicePolicyConfigState.Disabled;
							break;
						case "enabled":
							State = DevicePolicyConfigState.Enabled;
							break;
					}
				}
			} else {
				throw new AndroidEMMException("Provided JSON is not an androidDevicePolicyConfig resource");
			}
		}

		protected internal override string Kind {
			get {
				return "androidenterprise#androidDevicePolicyConfig";
			}
		}

		/// <summary>
		/// Writes only "state", without "kind", as the lowercased enum name: Enabled becomes
		/// "enabled", the same spelling Parse accepts.
		/// </summary>
		public override string ToJson() {
			Newtonsoft.Json.Linq.JObject root = new Newtonsoft.Json.Linq.JObject(new Newtonsoft.Json.Linq.JProperty("state", State.ToString().ToLower()));
			return root.ToString(Newtonsoft.Json.Formatting.None);
		}

		public enum DevicePolicyConfigState {
			Disabled,
			Enabled
		}
	}

	/// <summary>
	/// The session given here supplies the account type checked by most methods and is passed to
	/// every AndroidEMMRequest built below.
	/// </summary>
	public class AndroidEMMEnterprises : AndroidEMMResource {
		internal AndroidEMMEnterprises(AndroidEMMSession session) : base(session) { }

		/// <summary>
		/// Only MSA sessions may call this; callbackUrl goes into the query string as given, with
		/// no empty check, and the POST reply is parsed into SignupInfo.
		/// </summary>
		public SignupInfo GenerateSignupUrl(string callbackUrl) {

			if (Session.Account.Type != ServiceAccountType.MSA) {
				throw new InvalidOperationException("Session must have been established with a Master Service Account");
			}

			return new SignupInfo(new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.POST,
				ResourceParameters = "signupUrl",
				QueryParameters = { { "callbackUrl", callbackUrl } }
			}.GetResponse());
		}

		/// <summary>
		/// Both tokens are checked before the request is built, so an empty token fails with
		/// ArgumentException and no network call is made; the reply must parse as an enterprise
		/// resource.
		/// </summary>
		public Enterprise CompleteSignup(string completionToken, string enterpriseToken) {

			if (Session.Account.Type != ServiceAccountType.MSA) {
				throw new InvalidOperationException("Session must have been established with a Master Service Account");
			}
			if (string.IsNullOrEmpty(completionToken)) {
				throw new ArgumentException("Completion token must be provided");
			}
			if (string.IsNullOrEmpty(enterpriseToken)) {
				throw new ArgumentException("Enterprise token must be provided");
			}

			return new Enterprise(new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.POST,
				ResourceParameters = "completeSignup",
				QueryParameters = { { "completionToken", completionToken }, { "enterpriseToken", enterpriseToken } }
			}.GetResponse());
		}

		/// <summary>
		/// Uses only enterprise.Id, so a null enterprise fails here before the account type check
		/// in the overload runs.
		/// </summary>
		public EnterpriseServiceAccount GetServiceAccount(Enterprise enterprise) {
			return GetServiceAccount(enterprise.Id);
		}

		/// <summary>
		/// The keyType query value is fixed at googleCredentials; the reply is parsed into
		/// EnterpriseServiceAccount.
		/// </summary>
		public EnterpriseServiceAccount GetServiceAccount(string enterpriseId) {
			if (Session.Account.Type != ServiceAccountType.MSA) {
				throw new InvalidOperationException("Session must have been established with a Master Service Account");
			}
			return new EnterpriseServiceAccount(new AndroidEMMRequest(Session) {
				EnterpriseId = enterpriseId,
				ResourceParameters = "serviceAccount",
				QueryParameters = { { "keyType", "googleCredentials" } }
			}.GetResponse());
		}

		/// <summary>
		/// Returns true only when the PUT reply is an enterpriseAccount resource echoing the same
		/// email; a different kind leaves retVal as "", which never equals the non-empty input, so
		/// the result is false.
		/// </summary>
		public bool SetAccount(string enterpriseId, string accountEmail) {

			if (Session.Account.Type != ServiceAccountType.MSA) {
				throw new InvalidOperationException("Session must have been established with a Master Service Account");
			}
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			if (string.IsNullOrEmpty(accountEmail)) {
				throw new ArgumentException("An account email must be provided");
			}

			Newtonsoft.Json.Linq.JObject root = new Newtonsoft.Json.Linq.JObject();
			root.Add("kind", "androidenterprise#enterpriseAccount");
			root.Add("accountEmail", accountEmail);
			string response = new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.PUT,
				EnterpriseId = enterpriseId,
				ResourceParameters = "account",
				Body = root.ToString(Newtonsoft.Json.Formatting.None)
			}.GetResponse();

			// Only parsing is wrapped: failures inside GetResponse reach the caller unchanged,
			// while malformed reply JSON becomes an AndroidEMMException.
			try {
				string retVal = "";
				Newtonsoft.Json.Linq.JObject rjo = Newtonsoft.Json.Linq.JObject.Parse(response);
				Newtonsoft.Json.Linq.JToken token;
				if (((token = rjo["kind"]) != null) && ((string)token).Equals("androidenterprise#enterpriseAccount")) {
					retVal = (string)rjo["accountEmail"];
				}
				// String.Equals here is ordinal, so an email echoed back in different case counts
				// as a mismatch.
				return accountEmail.Equals(retVal);
			} catch (Exception ex) {
				throw new AndroidEMMException(ex);
			}
		}

		/// <summary>
		/// No account type or id check, and no Method is set, so the request's default method is
		/// used; the reply must be an enterprise resource.
		/// </summary>
		public Enterprise Get(string enterpriseId) {
			return new Enterprise(new AndroidEMMRequest(Session) {
				EnterpriseId = enterpriseId
			}.GetResponse());
		}

		/// <summary>
		/// The enterprise is sent whole as the body through Enterprise.ToJson, which includes kind,
		/// id, domain, name and the administrator list.
		/// </summary>
		public Enterprise Enroll(string token, Enterprise enterprise) {
			if (Session.Account.Type != ServiceAccountType.MSA) {
				throw new InvalidOperationException("Session must have been established with a Master Service Account");
			}
			if (string.IsNullOrEmpty(token)) {
				throw new ArgumentException("An enrollment token must be provided");
			}
			if (enterprise == null) {
				throw new ArgumentException("An enterprise object must be provided");
			}

			return new Enterprise(new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.POST,
				ResourceParameters = "enroll",
				Body = enterprise.ToJson(),
				QueryParameters = { { "token", token } }
			}.GetResponse());
		}

		/// <summary>
		/// The reply text is discarded; success is signalled only by GetResponse not throwing.
		/// </summary>
		public void Unenroll(string enterpriseId) {
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An Enterprise Id must be provided");
			}
			new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.POST,
				EnterpriseId = enterpriseId,
				ResourceParameters = "unenroll"
			}.GetResponse();
		}

		/// <summary>
		/// Builds an administratorWebTokenSpec: "permission" is always present, empty when
		/// approveApps is false and ["approveApps"] when true; parentFrameUri is sent as given,
		/// even when null.
		/// </summary>
		public string CreateWebToken(string enterpriseId, bool approveApps, string parentFrameUri) {

			Newtonsoft.Json.Linq.JObject root = new Newtonsoft.Json.Linq.JObject();
			root.Add("kind", "androidenterprise#administratorWebTokenSpec");

			Newtonsoft.Json.Linq.JArray ja = new Newtonsoft.Json.Linq.JArray();
			if (approveApps) {
				ja.Add("approveApps");
			}
			root.Add("permission", ja);

			root.Add("parent", parentFrameUri);

			string response = new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.POST,
				EnterpriseId = enterpriseId,
				ResourceParameters = "createWebToken",
				Body = root.ToString(Newtonsoft.Json.Formatting.None)
			}.GetResponse();

			// Returns "" when the reply kind differs and null when the "token" field is missing;
			// parse failures are wrapped in AndroidEMMException.
			try {
				string retVal = "";
				Newtonsoft.Json.Linq.JObject rjo = Newtonsoft.Json.Linq.JObject.Parse(response);
				Newtonsoft.Json.Linq.JToken token;
				if (((token = rjo["kind"]) != null) && ((string)token).Equals("androidenterprise#administratorWebToken")) {
					retVal = (string)rjo["token"];
				}
				return retVal;
			} catch (Exception ex) {
				throw new AndroidEMMException(ex);
			}
		}

		/// <summary>
		/// ESA sessions only, the reverse of the signup and service account calls.
		/// </summary>
		public StoreLayout GetStoreLayout(string enterpriseId) {

			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with an Enterprise Service Account");
			}
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An enterprise id must be provided");
			}

			return new StoreLayout(new AndroidEMMRequest(Session) {
				EnterpriseId = enterpriseId,
				ResourceParameters = "storeLayout"
			}.GetResponse());
		}

		/// <summary>
		/// Returns the layout parsed fresh from the PUT reply, not the object passed in.
		/// </summary>
		public StoreLayout SetStoreLayout(string enterpriseId, StoreLayout storeLayout) {

			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with an Enterprise Service Account");
			}
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An enterprise id must be provided");
			}
			if (storeLayout == null) {
				throw new ArgumentException("A Storelayout object must be provided");
			}

			return new StoreLayout(new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.PUT,
				EnterpriseId = enterpriseId,
				ResourceParameters = "storeLayout",
				Body = storeLayout.ToJson()
			}.GetResponse());
		}

		/// <summary>
		/// domain is the only filter; no enterprise id is set on this request.
		/// </summary>
		public EnterprisesList List(string domain) {
			if (string.IsNullOrEmpty(domain)) {
				throw new ArgumentException("domain must be provided");
			}
			return new EnterprisesList(new AndroidEMMRequest(Session) {
				QueryParameters = { { "domain", domain } }
			}.GetResponse());
		}

		/// <summary>
		/// Any reply body is ignored; only an exception from GetResponse signals failure.
		/// </summary>
		public void AcknowledgeNotificationSet(string notificationSetId) {
			if (string.IsNullOrEmpty(notificationSetId)) {
				throw new ArgumentException("Notification set id must be provided");
			}
			new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.POST,
				ResourceParameters = "acknowledgeNotificationSet",
				QueryParameters = { { "notificationSetId", notificationSetId } }
			}.GetResponse();
		}

		/// <summary>
		/// Returns null when the server replies with an empty body, so callers must check before
		/// using the result.
		/// </summary>
		public NotificationSet PullNotificationSet(NotificationRequestMode requestMode) {
			NotificationSet retVal = null;
			AndroidEMMRequest request = new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.POST,
				ResourceParameters = "pullNotificationSet"
			};

			string pinned;
			// WaitForNotifications maps to waitForNotifications; every other mode, including
			// undefined enum values, maps to returnImmediately.
			if (requestMode == NotificationRequestMode.WaitForNotifications) {
				pinned = "waitForNotifications";
			} else {
				pinned = "returnImmediately";
			}

			request.QueryParameters.Add("requestMode", pinned);

			string response = request.GetResponse();

			if (!string.IsNullOrEmpty(response)) {
				retVal = new NotificationSet(response);
			}
			return retVal;
		}

		/// <summary>
		/// Requires a non-empty id but no particular account type.
		/// </summary>
		public TestPushNotification SendTestPushNotification(string enterpriseId) {
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An enterprise id must be provided");
			}
			return new TestPushNotification(new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.POST,
				EnterpriseId = enterpriseId,
				ResourceParameters = "sendTestPushNotification"
			}.GetResponse());
		}

		/// <summary>
		/// Requires an ESA session; the reply must carry the androidDevicePolicyConfig kind or its
		/// constructor throws.
		/// </summary>
		public AndroidDevicePolicyConfig GetAndroidDevicePolicyConfig(string enterpriseId) {
			if (Session.Account.Type != ServiceAccountType.ESA) {
				throw new InvalidOperationException("Session must have been established with an Enterprise Service Account");
			}
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An enterprise id must be provided");
			}

			return new AndroidDevicePolicyConfig(new AndroidEMMRequest(Session) {
				EnterpriseId = enterpriseId,
				ResourceParameters = "androidDevicePolicyConfig"
			}.GetResponse());
		}

		/// <summary>
		/// The body is devicePolicyConfig.ToJson(), which holds only "state"; the returned object
		/// is parsed from the server's reply.
		/// </summary>
		public AndroidDevicePolicyConfig SetAndroidDevicePolicyConfig(string enterpriseId, AndroidDevicePolicyConfig devicePolicyConfig) {
			if (string.IsNullOrEmpty(enterpriseId)) {
				throw new ArgumentException("An enterprise id must be provided");
			}
			if (devicePolicyConfig == null) {
				throw new ArgumentException("An AndroidDevicePolicyConfig object must be provided");
			}

			return new AndroidDevicePolicyConfig(new AndroidEMMRequest(Session) {
				Method = AndroidEMMRequestMethod.PUT,
				EnterpriseId = enterpriseId,
				ResourceParameters = "androidDevicePolicyConfig",
				Body = devicePolicyConfig.ToJson()
			}.GetResponse());
		}
	}

	/// <summary>
	/// String properties default to "" and Administrators to an empty array, so Create and the
	/// parameterless constructor leave no property null.
	/// </summary>
	public class Enterprise : AndroidEMMKind {
		public string Id {
			get;
			private set;
		} = "";

		public string PrimaryDomain {
			get;
			private set;
		} = "";

		public string Name {
			get;
			private set;
		} = "";

		public string[] Administrators {
			get;
			private set;
		} = new string[] { };

		/// <summary>
		/// Null arguments become "" or an empty array, keeping the non-null defaults.
		/// </summary>
		private Enterprise(string id, string primaryDomain, string name, string[] administrators) {
			Id = id ?? "";
			PrimaryDomain = primaryDomain ?? "";
			Name = name ?? "";
			Administrators = administrators ?? new string[] { };
		}

		protected internal Enterprise() {
		}


		/// <summary>
		/// Public factory for building an enterprise locally, for instance as the body sent by
		/// Enroll.
		/// </summary>
		public static Enterprise Create(string id, string primaryDomain, string name, string[] administrators) {
			return new Enterprise(id, primaryDomain, name, administrators);
		}

		public Enterprise(string json)
			: this(Newtonsoft.Json.Linq.JObject.Parse(json)) {
		}

		public Enterprise(Newtonsoft.Json.Linq.JObject jsonObject)
			: this() {
			Parse(jsonObject);
		}

		/// <summary>
		/// Fields absent from the JSON keep their defaults; a field present with JSON null casts to
		/// a null string.
		/// </summary>
		private void Parse(Newtonsoft.Json.Linq.JObject jsonObject) {

			Newtonsoft.Json.Linq.JToken token;
			if (((token = jsonObject["kind"]) != null) && ((string)token).Equals(Kind)) {
				if ((token = jsonObject["id"]) != null) {
					Id = (string)token;
				}
				if ((token = jsonObject["primaryDomain"]) != null) {
					PrimaryDomain = (string)token;
				}
				if ((token = jsonObject["name"]) != null) {
					Name = (string)token;
				}
				// Each administrator entry is an object and only its "email" is kept, so
				// [{"email": E}] becomes [E]; an entry without "email" adds null.
				if (((token = jsonObject["administrator"]) != null) && (token is Newtonsoft.Json.Linq.JArray)) {
					Newtonsoft.Json.Linq.JArray ja = (Newtonsoft.Json.Linq.JArray)token;

					List<string> tempList = new List<string>();
					foreach (Newtonsoft.Json.Linq.JToken adminToken in ja) {
						tempList.Add((string)adminToken["email"]);
					}
					Administrators = tempList.ToArray();
				}
			} else {
				throw new AndroidEMMException("Provided JSON is not an enterprise resource");
			}
		}

		protected internal override string Kind {
			get {
				return "androidenterprise#enterprise";
			}
		}

		/// <summary>
		/// Mirror of Parse: kind is included and each administrator is written back as an object
		/// with one "email" property, so this output parses back into the same values.
		/// </summary>
		public override string ToJson() {

			Newtonsoft.Json.Linq.JObject root = new Newtonsoft.Json.Linq.JObject();
			root.Add("kind", Kind);
			root.Add("id", Id);
			root.Add("primaryDomain", PrimaryDomain);
			root.Add("name", Name);
			Newtonsoft.Json.Linq.JArray adminArray = new Newtonsoft.Json.Linq.JArray();
			if (Administrators != null) {
				foreach (string admin in Administrators) {
					Newtonsoft.Json.Linq.JObject jo = new Newtonsoft.Json.Linq.JObject();
					jo.Add("email", admin);
					adminArray.Add(jo);
				}
			}
			root.Add("administrator", adminArray);

			return root.ToString(Newtonsoft.Json.Formatting.None);
        }
	}
}
