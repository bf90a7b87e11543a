/*
 * Reads a response that may hold a "user" object, a "license" object, both or neither; each
 * present object becomes a VppUser or VppLicense, and any absent or non-object value leaves its
 * property null.
 */
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Apple.Vpp
{
    public class VppLicenseResult
    {
        public VppLicense License { get; private set; }
        public VppUser User { get; private set; }

        private VppLicenseResult() {
            License = null;
            User = null;
        }

        public VppLicenseResult(string json) : this(JObject.Parse(json)) { }

        public VppLicenseResult(JObject jsonObject) : this()
        {
            JToken jToken;

            if ((jToken = jsonObject["user"]) != null && jToken is JObject)
            {
                User = new VppUser((JObject)jToken);
            }

            if ((jToken = jsonObject["license"]) != null && jToken is JObject)
            {
                License = new VppLicense((JObject)jToken);
            }

        }

       
    }
}
