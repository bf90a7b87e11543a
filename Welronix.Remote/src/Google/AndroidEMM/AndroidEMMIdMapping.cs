/*
 * Pairs a local user id and/or device id with the matching Google Play ids, and converts the pair
 * to and from a compact JSON object keyed sdmUid, gplUid, sdmDid and gplDid. The factory methods
 * build a user-only or device-only pair, and the Has properties report which pairs are complete.
 * ToJsonObject omits empty ids, and Parse then leaves those properties at their empty-string
 * default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM
{
    public class AndroidEMMIdMapping
    {
        public string SdmUserId { get; set; } = "";
        public string GooglePlayUserId { get; set; } = "";
        public string SdmDeviceId { get; set; } = "";
        public string GooglePlayDeviceId { get; set; } = "";

        public AndroidEMMIdMapping() { }

        /// <summary>
        /// Null arguments become empty strings, so the Has checks and ToJsonObject treat a missing
        /// id the same as an empty one.
        /// </summary>
        public AndroidEMMIdMapping(string sdmUserId, string googlePlayUserId, string sdmDeviceId, string googlePlayDeviceId) : this()
        {
            SdmUserId = sdmUserId ?? "";
            GooglePlayUserId = googlePlayUserId ?? "";
            SdmDeviceId = sdmDeviceId ?? "";
            GooglePlayDeviceId = googlePlayDeviceId ?? "";
        }

        public AndroidEMMIdMapping(JObject jobject) : this()
        {
            Parse(jobject);
        }

        /// <summary>
        /// A pair counts only if both sides are non-empty. For example, CreateUserMapping("u1",
        /// "g1") gives HasUserMapping true and HasDeviceMapping false, because both device ids stay
        /// empty.
        /// </summary>
        public bool HasUserMapping { get { return !string.IsNullOrEmpty(SdmUserId) && !string.IsNullOrEmpty(GooglePlayUserId); } }
        public bool HasDeviceMapping { get { return !string.IsNullOrEmpty(SdmDeviceId) && !string.IsNullOrEmpty(GooglePlayDeviceId); } }

        public static AndroidEMMIdMapping CreateUserMapping(string sdmUserId, string googlePlayUserId)
        {
            return new AndroidEMMIdMapping(sdmUserId, googlePlayUserId, null, null);
        }

        public static AndroidEMMIdMapping CreateDeviceMapping(string sdmDeviceId, string googlePlayDeviceId)
        {
            return new AndroidEMMIdMapping(null, null, sdmDeviceId, googlePlayDeviceId);
        }

        /// <summary>
        /// Only keys present in the object overwrite a property, and absent keys keep their current
        /// values, so calling Parse on an already filled instance merges rather than replaces.
        /// </summary>
        public void Parse(JObject jobject)
        {
            JToken jToken;

            if ((jToken = jobject["sdmUid"]) != null)
                this.SdmUserId = (string)jToken;

            if ((jToken = jobject["gplUid"]) != null)
                this.GooglePlayUserId = (string)jToken;

            if ((jToken = jobject["sdmDid"]) != null)
                this.SdmDeviceId = (string)jToken;

            if ((jToken = jobject["gplDid"]) != null)
                this.GooglePlayDeviceId = (string)jToken;
        }

        public JObject ToJsonObject()
        {
            var jobject = new JObject();

            if (!string.IsNullOrEmpty(SdmUserId))
                jobject.Add("sdmUid", SdmUserId);

            if (!string.IsNullOrEmpty(GooglePlayUserId))
                jobject.Add("gplUid", GooglePlayUserId);

            if (!string.IsNullOrEmpty(SdmDeviceId))
                jobject.Add("sdmDid", SdmDeviceId);

            if (!string.IsNullOrEmpty(GooglePlayDeviceId))
                jobject.Add("gplDid", GooglePlayDeviceId);

            return jobject;
        }

        internal string ToJson()
        {
            return ToJsonObject().ToString(Formatting.None);
        }
    }
}
