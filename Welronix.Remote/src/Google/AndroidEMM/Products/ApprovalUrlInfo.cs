using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Products
{
    /// <summary>
    /// This class is used for two related purposes:
    /// It can be used to request an approval url
    /// It can also represent the response that Google send back when an approval url is requested
    /// </summary>
    public class ApprovalUrlInfo : AndroidEMMKind
    {
        /// <summary>
        /// url for the approval page displayed to enterprise admins to approve this app product
        /// </summary>
        public string ApprovalUrl { get; private set; } = "";

        //default constructor
        protected internal ApprovalUrlInfo()
        {
        }
        /// <summary>
        /// Builds an instance from a URL directly, without the kind check that parsing applies.
        /// </summary>
        public static ApprovalUrlInfo Create(string approvalUrl)
        {
            var info = new ApprovalUrlInfo();
            info.ApprovalUrl = approvalUrl;
            return info;
        }
        //constructors
        internal ApprovalUrlInfo(string json) : this(JObject.Parse(json))
        { }
        //used internally only
        public ApprovalUrlInfo(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        //private methods
        private void Parse(JObject jsonObject)
        {

            //get kind
            JToken value = jsonObject["kind"];
            // A missing or different kind throws, so a response of another type never becomes an
            // ApprovalUrlInfo.
            if (value != null && ((string)value).Equals(this.Kind))
            {
                //get approval url
                value = jsonObject["url"];
                // Reads the "url" field; when it is absent ApprovalUrl keeps its empty default.
                if (value != null) this.ApprovalUrl = (string)value;
            }
            else throw new AndroidEMMException("Provided JSON is not a approval url info resource");
        }

        /// <summary>
        /// Writes "approvalUrl" nested under an "approvalUrlInfo" wrapper, a different shape from
        /// the flat "url" field that Parse reads, so output from ToJson does not parse back.
        /// </summary>
        internal JObject ToJsonObject()
        {
            //approval url info object
            JObject approvalUrlInfo = new JObject();
            approvalUrlInfo.Add("kind", Kind);
            approvalUrlInfo.Add("approvalUrl", ApprovalUrl);

            JObject json = new JObject();
            json.Add("approvalUrlInfo", approvalUrlInfo);
            return json;
        }

        //interface methods
        protected internal override string Kind => "androidenterprise#approvalUrlInfo";

        public override string ToJson()
        {
            return this.ToJsonObject().ToString(Formatting.None);
        }
    }
}
