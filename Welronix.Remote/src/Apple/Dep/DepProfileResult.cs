/*
 * Parses a JSON profile response. profile_uuid fills ProfileUuid, and each property of the devices
 * object becomes a DepDeviceResult built from its name and string value. A missing key leaves
 * ProfileUuid null or Devices empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Apple.Dep {
	public class DepProfileResult {
		public string ProfileUuid { get; private set; }
		public DepDeviceResult[] Devices { get; private set; }
		internal DepProfileResult(string json) {
			JObject jsonObject = JObject.Parse(json);
			JToken token;

			List<DepDeviceResult> depDeviceResult = new List<DepDeviceResult>();

			// Get Profile UUID
			if (null != (token = jsonObject["profile_uuid"])) {
				ProfileUuid = (string)token;
			}
			// Get device result collection
			if (null != (token = jsonObject["devices"])) {
				foreach (JProperty property in token) {
					depDeviceResult.Add(new DepDeviceResult(property.Name, (string)property.Value));
				}
			}
			// Make arrays
			Devices = depDeviceResult.ToArray();
		}
	}
}
