using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.ManagedConfigurations
{
    /// <summary>
    /// The "managedProperty" array of a managed configuration or of a bundle value.
    /// </summary>
    public class ManagedPropertyList : List<ManagedProperty>
    {
        public ManagedPropertyList() { }

        /// <summary>
        /// Reads the "managedProperty" array of the given object; without one the list stays empty.
        /// </summary>
        public ManagedPropertyList(JObject jsonObject)
        {
            JArray properties = jsonObject["managedProperty"] as JArray;
            if (properties == null) return;
            foreach (JToken property in properties) Add(new ManagedProperty((JObject)property));
        }

        internal bool RequiresPreprocessing(string preprocessorDirective)
        {
            return Exists(p => p.RequiresPreprocessing(preprocessorDirective));
        }

        internal JArray ToJsonArray()
        {
            JArray result = new JArray();
            foreach (ManagedProperty property in this) result.Add(property.ToJsonObject());
            return result;
        }

        internal JObject ToJsonObject()
        {
            return new JObject { { "managedProperty", ToJsonArray() } };
        }
    }
}
