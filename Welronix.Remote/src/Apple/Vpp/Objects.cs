/*
 * Holds the data shapes used around VPP license calls. Assets and client configuration are built
 * from JSON objects, while VppError and VppException carry an error code and a message.
 * VppClientConfiguration reads a client context that arrives as a JSON string nested inside the
 * outer JSON, and VppClientContext can turn that context back into JSON text.
 */
using System;
using Newtonsoft.Json.Linq;
using Welronix.Util;

namespace Welronix.Remote.Apple.Vpp {
	public class VppAsset {
		public long AdamId { get; private set; }
		public int AvailableCount { get; private set; }
		public int RetiredCount { get; private set; }
		public int AssignedCount { get; private set; }
		public int TotalCount { get; private set; }
		public bool DeviceAssignable { get; private set; }
		public bool IsIrrevocable { get; private set; }
		public int ProductTypeId { get; private set; }
		public string ProductType { get; private set; }
		public VppPricingQuality PricingQuality { get; private set; }

		public VppAsset() {
		}

		/// <summary>
		/// Each key is optional, and a missing key leaves the property at its default (zero, false
		/// or null). The explicit JToken casts convert each value and throw if it cannot be
		/// converted.
		/// </summary>
		internal VppAsset(JObject jsonObject)
		: this() {
			JToken jsonToken;
			// Only the exact text "PLUS" maps to High. Any other present value maps to Standard,
			// and an absent key leaves the enum default.
			if ((jsonToken = jsonObject["pricingParam"]) != null) {
				if (((string)jsonToken).Equals("PLUS")) {
					this.PricingQuality = VppPricingQuality.High;
				} else {
					this.PricingQuality = VppPricingQuality.Standard;
				}
			}
			if ((jsonToken = jsonObject["availableCount"]) != null) this.AvailableCount = (int)jsonToken;
			// The id is read from a key that carries a string, and the cast converts it to long.
			if ((jsonToken = jsonObject["adamIdStr"]) != null) this.AdamId = (long)jsonToken;
			if ((jsonToken = jsonObject["retiredCount"]) != null) this.RetiredCount = (int)jsonToken;
			if ((jsonToken = jsonObject["deviceAssignable"]) != null) this.DeviceAssignable = (bool)jsonToken;
			if ((jsonToken = jsonObject["assignedCount"]) != null) this.AssignedCount = (int)jsonToken;
			if ((jsonToken = jsonObject["productTypeName"]) != null) this.ProductType = (string)jsonToken;
			if ((jsonToken = jsonObject["totalCount"]) != null) this.TotalCount = (int)jsonToken;
			if ((jsonToken = jsonObject["productTypeId"]) != null) this.ProductTypeId = (int)jsonToken;
			if ((jsonToken = jsonObject["isIrrevocable"]) != null) this.IsIrrevocable = (bool)jsonToken;
		}
	}

	public class VppError {
		public VppErrorCode ErrorCode { get; set; }
		public int unassignedErrorCode { get; set; }
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Known codes go into ErrorCode, with the raw code field left at 0. The int overload below
		/// does the reverse: it keeps the raw number and marks ErrorCode as Unassigned.
		/// </summary>
		public VppError(VppErrorCode errorCode, string errorMessage) {
			this.ErrorCode = errorCode;
			this.unassignedErrorCode = 0;
			this.ErrorMessage = errorMessage;
		}
		public VppError(int errorCode, string errorMessage) {
			this.unassignedErrorCode = errorCode;
			this.ErrorCode = VppErrorCode.Unassigned;
			this.ErrorMessage = errorMessage;
		}
		public VppError(int errorCode)
			: this(errorCode, "") {
		}
		/// <summary>
		/// An error built from a message alone gets the raw code -1.
		/// </summary>
		public VppError(string errorMessage)
			: this(-1, errorMessage) {
		}
	}

	public class VppException: Exception {
		public VppError VppError { get; private set; }

		/// <summary>
		/// Each of these constructors first chains to the message constructor, which builds an
		/// Unassigned error, and then replaces that error with the more specific one.
		/// </summary>
		public VppException(int errorCode, string errorMessage)
		: this(errorMessage) {
			this.VppError = new VppError(errorCode, errorMessage);
		}
		public VppException(VppErrorCode errorCode, string errorMessage)
		: this(errorMessage) {
			this.VppError = new VppError(errorCode, errorMessage);
		}
		public VppException(VppError vppError)
		: this(vppError.ErrorMessage) {
			this.VppError = vppError;
		}
		public VppException(string message)
		: base(message) {
			this.VppError = new VppError(VppErrorCode.Unassigned, message);
		}
		/// <summary>
		/// Copies the wrapped exception's message and inner exception, and sets the code to
		/// Unassigned.
		/// </summary>
		public VppException(Exception ex)
		: base(ex.Message, ex.InnerException) {
			this.VppError = new VppError(VppErrorCode.Unassigned, ex.Message);
		}
	}

	/// <summary>
	/// A top level object that represents a previously saved client configuration.
	/// </summary>
	public class VppClientConfiguration {
		public string CountryCode { get; private set; }
		public VppClientContext ClientContext { get; private set; }

		/// <summary>
		/// ClientContext always starts as an empty context, so callers get an object even when the
		/// key is absent or its content cannot be parsed.
		/// </summary>
		public VppClientConfiguration(string json) {
			JObject jsonObject = JObject.Parse(json);
			this.ClientContext = new VppClientContext();
			JToken jsonToken;
			if ((jsonToken = jsonObject["countryCode"]) != null) this.CountryCode = (string)jsonToken;
			if ((jsonToken = jsonObject["clientContext"]) != null) {
				// The client context value is itself JSON text stored as a string, so it needs a
				// second parse.
				string jsonValue = (string)jsonToken;
				if (!string.IsNullOrEmpty(jsonValue)) {
					try {
						JObject jsonObjectClientContext = JObject.Parse(jsonValue);
						if ((jsonToken = jsonObjectClientContext["hostname"]) != null) this.ClientContext.HostName = (string)jsonToken;
						if ((jsonToken = jsonObjectClientContext["guid"]) != null) this.ClientContext.Guid = (string)jsonToken;
					} catch (Exception) {
						// ignore invalid client context data
					}
				}
			}
		}
	}

	/// <summary>
	/// The client context is machine specific data that is sent along with requests.
	/// It is a holder for machine identification and does not manage this data.
	/// </summary>
	public class VppClientContext {
		public string HostName { get; set; }
		public string Guid { get; set; }

		public VppClientContext() {
			this.HostName = "";
			this.Guid = "";
		}
		public VppClientContext(string hostName, string guid) {
			this.HostName = hostName;
			this.Guid = guid;
		}
		public string ToJson() {
			// An empty context serialises to an empty string. Otherwise both fields are written:
			// HostName "pc1" with an empty Guid gives {"hostname":"pc1", "guid":""}.
			if ((string.IsNullOrEmpty(this.HostName)) && (string.IsNullOrEmpty(this.Guid))) {
				return "";
			}
			return string.Format("{{\"hostname\":\"{0}\", \"guid\":\"{1}\"}}", this.HostName, this.Guid);
		}
	}
}
