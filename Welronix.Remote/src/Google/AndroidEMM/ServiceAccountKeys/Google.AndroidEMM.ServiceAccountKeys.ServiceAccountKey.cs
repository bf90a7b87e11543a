using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.ServiceAccountKeys
{
    /// <summary>Represents a service account key on the Android EMM service.</summary>
    public class ServiceAccountKey : AndroidEMMKind
    {
        /// <summary>The type of a key.</summary>
        public ServiceAccountKeyType Type { get; private set; }
        /// <summary>Unique id for a key instance, output only.</summary>
        public string Id { get; private set; } = "";
        /// <summary>The key data.</summary>
        public string Data { get; private set; } = "";
        /// <summary>The public key data, output only.</summary>
        public string PublicData { get; private set; } = "";


        /// <summary>Constructs an empty ServiceAccountKey.</summary>
        protected internal ServiceAccountKey()
        {
        }

        /// <summary> Construct a service account key minimally from a JSON representation.</summary>
        /// <param name="json">JSON (as a string) representing a service account key.</param>
        public ServiceAccountKey(string json)
            : this(JObject.Parse(json))
        {
        }

        /// <summary>Construct a service account key minimally from a JSON representation.</summary>
        /// <param name="jsonObject">JSON (as an <see cref="JObject" />) representing a service account key.</param>
        public ServiceAccountKey(JObject jsonObject)
            : this()
        {
            Parse(jsonObject);
        }

        /// <summary>
        /// Keys built for insert render only kind and type, because the service assigns the other
        /// fields.
        /// </summary>
        internal ServiceAccountKey(ServiceAccountKeyType serviceAccountKeyType)
            : this()
        {
            this.Type = serviceAccountKeyType;
            this.renderForInsert = true;
        }

        internal static ServiceAccountKey CreateForInsert(ServiceAccountKeyType serviceAccountKeyType)
        {
            return new ServiceAccountKey(serviceAccountKeyType);
        }

        /// <summary>Parse a JSON object containing an service account key.</summary>
        /// <param name="jsonObject"> JSON (as an <see cref="JObject" />) representing a service account key.</param>
        private void Parse(JObject jsonObject)
        {
            // The kind must match; fields that are missing keep their empty defaults.
            if (jsonObject["kind"] is JToken kind && ((string)kind).Equals(this.Kind))
            {
                if (jsonObject["id"] is JToken id)
                {
                    this.Id = (string)id;
                }

                if (jsonObject["publicData"] is JToken publicData)
                {
                    this.PublicData = (string)publicData;
                }

                if (jsonObject["data"] is JToken data)
                {
                    this.Data = (string)data;
                }

                if (jsonObject["type"] is JToken type)
                {
                    // An unknown type string leaves Type unchanged, which is the enum default for
                    // a parsed key.
                    switch ((string)type)
                    {
                        case "googleCredentials":
                            this.Type = ServiceAccountKeyType.GoogleCredentials;
                            break;
                        case "pkcs12":
                            this.Type = ServiceAccountKeyType.Pkcs12;
                            break;
                    }
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a service account key resource");
            }
        }

        private bool renderForInsert = false;

        /// <summary>Construct a JSON object corresponding a service account key that can be used to insert a new key.</summary>
        /// <returns>A JSON object representing this service account key needed to insert a new key in the AndroidEMM service.</returns>
        internal JObject ToJsonObject()
        {
            JObject jsonObject = new JObject();

            // A Type outside the known cases is sent as an empty string.
            string type = "";
            switch (Type)
            {
                case ServiceAccountKeyType.GoogleCredentials:
                    type = "googleCredentials";
                    break;
                case ServiceAccountKeyType.Pkcs12:
                    type = "pkcs12";
                    break;
            }

            jsonObject.Add("kind", this.Kind);
            jsonObject.Add("type", type);

            // The output-only fields are added only for keys that did not come from
            // CreateForInsert.
            if (!renderForInsert)
            {
                jsonObject.Add("id", Id);
                jsonObject.Add("data", Data);
                jsonObject.Add("publicData", PublicData);
            }

            /* return constructed object */
            return jsonObject;
        }
        /// <summary> Resource identifier used in Google's AndroidEMM API for denoting service account key resources.</summary>
        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#serviceAccountKey";
            }
        }

        /// <summary> Get a JSON string representing the service account key, ready to be sent to the AndroidEMM service</summary>
        /// <returns>A JSON string representing this service account key.</returns>
        public override string ToJson()
        {
            return ToJsonObject().ToString(Newtonsoft.Json.Formatting.None);
        }

    }
}
