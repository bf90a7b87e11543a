using System.Linq;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.ManagedConfigurations
{
    /// <summary>
    /// This pairs a managed configuration with an id mapping, read from the properties
    /// "managedConfiguration" and "androidEmmIdMapping".
    /// </summary>
    public class AndroidEMMExpandedManagedConfiguration
    {
        public ManagedConfiguration Configuration { get; private set; }
        public AndroidEMMIdMapping IdMapping { get; private set; }

        /// <summary>
        /// Both properties stay null on this path until Parse is called.
        /// </summary>
        public AndroidEMMExpandedManagedConfiguration()
        {

        }

        public AndroidEMMExpandedManagedConfiguration(JObject jobject)
        {
            this.Parse(jobject);
        }

        /// <summary>
        /// Each part is optional and parsed only when present. A part whose value is not a JSON
        /// object fails on the cast to JObject.
        /// </summary>
        internal void Parse(JObject jobject)
        {
            JToken result;
            if ((result = jobject["managedConfiguration"]) != null)
            {
                this.Configuration = new ManagedConfiguration((JObject)result);
            }
            if ((result = jobject["androidEmmIdMapping"]) != null)
            {
                this.IdMapping = new AndroidEMMIdMapping((JObject)result);
            }
        }

        /// <summary>
        /// A part that is null is written as an empty object, never as null. Reading that output
        /// back gives an empty configuration, which fails the "kind" check in ManagedConfiguration.
        /// </summary>
        public JObject ToJsonObject()
        {
            return new JObject()
            {
                { "managedConfiguration", this.Configuration?.ToJsonObject() ?? new JObject() },
                { "androidEmmIdMapping", this.IdMapping?.ToJsonObject() ?? new JObject() }
            };
        }
    }

    /// <summary>
    /// Properties is never null: it starts as an empty list and is replaced only by Parse.
    /// </summary>
    public class ManagedConfiguration : AndroidEMMKind
    {
        /// <summary>
        /// The ID of the managed product to which the configuration applies, e.g. "app:com.google.android.gm"
        /// </summary>
        public string ProductId { get; set; } = "";

        /// <summary>
        /// An array of configuration settings for the managed product
        /// </summary>
        public ManagedPropertyList Properties { get; private set; } = new ManagedPropertyList();

        public ManagedConfiguration() : base() { }

        /// <inheritdoc cref="ManagedConfiguration(JObject)"/>
        public ManagedConfiguration(string json) : this(JObject.Parse(json)) { }

        /// <summary>
        /// If the provided JSON represents a ManagedConfiguration resource, this
        /// object will be fully populated with the data from the resource.
        /// </summary>
        /// <exception cref="AndroidEMMException">Thrown if the provided JSON does
        /// not represent a ManagedConfiguration resource</exception>
        public ManagedConfiguration(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        /// <summary>
        /// Returns whether the product has configuration options that require
        /// preprocessing using the device's capabilities, such as contact
        /// card number which needs to be read on each individual device
        /// </summary>
        public bool RequiresPreprocessing(string preprocessorDirective)
        {
            return this.Properties.RequiresPreprocessing(preprocessorDirective);
        }

        /// <summary>
        /// "kind" must match exactly. A missing or non-array "managedProperty" leaves Properties as
        /// an empty list.
        /// </summary>
        internal void Parse(JObject jsonObject)
        {
            JToken result;

            if ((result = jsonObject["kind"]) != null && (string)result == this.Kind)
            {
                if ((result = jsonObject["productId"]) != null)
                {
                    this.ProductId = (string)result;
                }
                if ((result = jsonObject["managedProperty"]) != null && result is JArray)
                {
                    // ManagedPropertyList is handed the whole configuration object, not the array
                    // that was just checked.
                    this.Properties = new ManagedPropertyList(jsonObject);
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a managed configuration resource");
            }
        }

        public JObject ToJsonObject()
        {
            JObject result = new JObject();

            result.Add("kind", this.Kind);
            // ProductId is normalised only on output. Whatever form was parsed or assigned stays
            // in the property itself.
            result.Add("productId", AndroidEMMUtil.FormatProductId(this.ProductId));
            result.Add("managedProperty", this.Properties.ToJsonArray());
            return result;
        }

        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#managedConfiguration";
            }
        }

        /// <inheritdoc cref="AndroidEMMKind.ToJson()"/>
        public override string ToJson()
        {
            return this.ToJsonObject().ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
