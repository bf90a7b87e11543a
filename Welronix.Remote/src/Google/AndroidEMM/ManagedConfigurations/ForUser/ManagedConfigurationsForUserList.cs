/*
 * Holds the parsed result of listing one user's managed configurations and writes it back to JSON
 * in the same shape.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Welronix.Remote.Google.AndroidEMM.ManagedConfigurations.ForUser
{
	public class ManagedConfigurationsForUserList : AndroidEMMKind
	{
		public ManagedConfiguration[] Configurations { get; private set; } = new ManagedConfiguration[0];

		protected internal ManagedConfigurationsForUserList() : base() {}
		public ManagedConfigurationsForUserList(string json) : this(JObject.Parse(json)) {}
		public ManagedConfigurationsForUserList(JObject jsonObject) : this()
		{
			Parse(jsonObject);
		}

		/// <summary>
		/// The kind must match exactly or the JSON is refused. If the managedConfigurationForUser
		/// array is absent or not an array, Configurations stays the initial empty array. Any
		/// non-object element in a present array makes the foreach cast throw.
		/// </summary>
		void Parse(JObject jsonObject)
		{
			//FOUND? Kind / IS Kind?
			if (jsonObject["kind"] is JToken jtKind && ((string)jtKind).Equals(this.Kind))
			{
				if (jsonObject["managedConfigurationForUser"] is JToken jt && jt is JArray ja)
				{
					List<ManagedConfiguration> tempConfigurations = new List<ManagedConfiguration>();
					foreach(JObject jo in ja) { tempConfigurations.Add(new ManagedConfiguration(jo)); }
					this.Configurations = tempConfigurations.ToArray();
				}
			}
			else { throw new AndroidEMMException("Provided JSON is not a managed configuration for user list resource"); }
		}

		protected internal override string Kind { get { return "androidenterprise#managedConfigurationsForUserListResponse"; } }

		public override string ToJson()
		{
			JObject jo = new JObject();
            jo.Add("kind", this.Kind);
            JArray ja = new JArray();
            // Each configuration's JSON string is parsed back into an object so it nests properly
            // rather than as an escaped string.
            foreach (ManagedConfiguration managedConfiguration in Configurations) { ja.Add(JObject.Parse(managedConfiguration.ToJson())); }
            jo.Add("managedConfigurationForUser", ja);
            return jo.ToString(Formatting.None);
        }
	}
}
