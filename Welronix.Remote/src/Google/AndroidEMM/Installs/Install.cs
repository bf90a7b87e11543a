/*
 * Holds one install record (product id, version code and install state) and converts it both ways
 * between the service's JSON and this object. Parsing checks the kind before reading anything
 * else, and ToJson writes the same four keys back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Installs
{
    public class Install : AndroidEMMKind
    {
        public string ProductId { get; private set; } = "";
        public int VersionCode { get; private set; }
        public InstallState State { get; private set; }

        /// <summary>
        /// Leaves ProductId empty, VersionCode at 0 and State at the enum's default value until
        /// Parse fills them.
        /// </summary>
        protected internal Install()
        {

        }
        public Install(string json) : this(JObject.Parse(json))
        {

        }
        public Install(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        private void Parse(JObject jsonObject)
        {

            //get kind
            JToken value = jsonObject["kind"];
            // A missing or different kind throws AndroidEMMException. When it matches, each field
            // is read only if present, so absent keys keep their defaults.
            if (value != null && ((string)value).Equals(this.Kind))
            {
                //get product Id
                value = jsonObject["productId"];
                if (value != null) this.ProductId = (string)value;
                value = jsonObject["versionCode"];
                // The explicit cast throws if versionCode can't be converted to an int.
                if (value != null) this.VersionCode = (int)value;
                value = jsonObject["installState"];
                if (value != null)
                {
                    // Only installPending and installed are mapped; any other string leaves State
                    // unchanged.
                    switch ((string)value)
                    {
                        case "installPending": this.State = InstallState.InstallPending; break;
                        case "installed": this.State = InstallState.Installed; break;
                    }
                }
            }
            else throw new AndroidEMMException("Provided JSON is not a install resource");
        }

        //interface methods
        protected internal override string Kind => "androidenterprise#install";

        public override string ToJson()
        {

            //variables
            JObject json = new JObject();
            // Stays empty when State holds a value other than the two mapped ones, so installState
            // is then written as an empty string.
            string state = "";

            //parse enum to string
            switch (this.State)
            {
                case InstallState.InstallPending: state = "installPending"; break;
                case InstallState.Installed: state = "installed"; break;
            }

            //convert to json
            json.Add("kind", Kind);
            json.Add("productId", ProductId);
            json.Add("versionCode", VersionCode);
            json.Add("installState", state);
            return json.ToString(Formatting.None);
        }
    }
}
