/*
 * Holds the installs returned for a device and converts between that list reply and an array of
 * Install objects. Each element is parsed and serialised by Install itself.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Installs
{
    public class InstallsList : AndroidEMMKind
    {
        /// <summary>
        /// Starts as an empty array and is only replaced by the result of ToArray, so callers never
        /// see null.
        /// </summary>
        public Install[] Installs { get; private set; } = new Install[] { };
        protected internal InstallsList()
        {
        }
        public InstallsList(string json) : this(JObject.Parse(json))
        { }
        public InstallsList(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }
        private void Parse(JObject jsonObject)
        {

            //get kind
            JToken value = jsonObject["kind"];
            // The kind must match the list kind, or AndroidEMMException is thrown. An install key
            // that is missing or not an array leaves Installs empty.
            if (value != null && ((string)value).Equals(this.Kind))
            {
                //get list
                value = jsonObject["install"];
                if (value != null && value is JArray)
                {
                    JArray productsList = (JArray)value;
                    System.Collections.Generic.List<Install> l = new System.Collections.Generic.List<Install>();
                    // The foreach casts each array element to JObject, so a non-object element
                    // throws InvalidCastException. Each object must also carry the install kind,
                    // or the Install constructor throws.
                    foreach (JObject jsonInstall in productsList)
                    {
                        l.Add(new Install(jsonInstall));
                    }
                    this.Installs = l.ToArray();
                }
            }
            else throw new AndroidEMMException("Provided JSON is not a installs list resource");
        }

        //interface methods
        protected internal override string Kind => "androidenterprise#installsListResponse";

        public override string ToJson()
        {
            JObject json = new JObject();
            json.Add("kind", Kind);
            JArray products = new JArray();
            foreach (Install item in this.Installs)
            {
                // Each install is serialised to text and parsed back, so it nests as an object
                // inside the install array.
                products.Add(JObject.Parse(item.ToJson()));
            }
            json.Add("install", products);
            return json.ToString(Formatting.None);
        }
    }
}
