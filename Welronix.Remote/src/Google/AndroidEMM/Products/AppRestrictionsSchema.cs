using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Products
{
    /// <summary>
    /// Defines the schema that an app uses to communicate its supported managed configurations. Can be managed via the API or by uploading an XML file in the Play for Work Console (only available for private apps).
    /// </summary>
    public class AppRestrictionsSchema : AndroidEMMKind
    {
        /// <summary>
        /// Holds the whole resource JSON as received, not just the restrictions array; empty until
        /// a schema is parsed.
        /// </summary>
        public string Schema { get; private set; } = "";

        //default constructor
        protected internal AppRestrictionsSchema()
        {
        }

        //constructors
        public AppRestrictionsSchema(string json) : this(JObject.Parse(json))
        { }
        //used internally only
        internal AppRestrictionsSchema(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        //private methods
        private void Parse(JObject jsonObject)
        {

            //get kind
            JToken value = jsonObject["kind"];
            // Comparing kind first rejects any other resource type before its JSON is kept.
            if (value != null && ((string)value).Equals(this.Kind))
            {
                // The entire object is stored compact, so ToJson returns the parsed resource
                // unchanged.
                this.Schema = jsonObject.ToString(Formatting.None);
            }
            else throw new AndroidEMMException("Provided JSON is not an app restrictions schema resource");
        }

        internal JObject ToJsonObject()
        {
            JObject json;
            // An empty Schema means nothing was parsed, so a minimal resource with no restrictions
            // is built instead.
            if (!string.IsNullOrEmpty(this.Schema))
            {
                json = JObject.Parse(this.Schema);
            }
            else
            {
                json = new JObject();
                json.Add("kind", Kind);
                json.Add("restrictions", new JArray());
            }
            return json;
        }

        //interface methods
        protected internal override string Kind => "androidenterprise#appRestrictionsSchema";

        public override string ToJson()
        {
            // Returns the stored text as is, which is the empty string for an instance that was
            // never parsed.
            return this.Schema;
        }
    }
}
