/*
 * Holds the login authority, resource, client id, client secret and a signature-validation switch
 * for WSB access. It converts them to and from JSON shaped as {"credentials": {...}}. ToJson
 * writes the same keys the JObject constructor reads, so its output, once parsed, can be passed
 * back to that constructor.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbCredentials
    {
        #region Public properties

        public String LoginAuthority { get; set; }

        public String Resource { get; set; }

        public String ClientId { get; set; }

        public String ClientSecret { get; set; }

        public Boolean DisableSignatureValidation { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public WsbCredentials()
        {
        }

        /// <summary>
        /// Reads only the 'credentials' child object. If that object is missing or not an object,
        /// every property keeps its default: null strings and false. Missing string keys become
        /// empty strings, and DisableSignatureValidation changes only when its key is present.
        /// </summary>
        public WsbCredentials(JObject jsonObject) : this()
        {
            JToken json = jsonObject["credentials"];
            if (json != null && (json is JObject))
            {
                JToken credentials = (JObject)json;
                this.LoginAuthority = (string)credentials["loginAuthority"] ?? "";
                this.Resource = (string)credentials["resource"] ?? "";
                this.ClientId = (string)credentials["clientId"] ?? "";
                this.ClientSecret = (string)credentials["clientSecret"] ?? "";
                json = credentials["disableSignatureValidation"];
                if (json != null)
                {
                    this.DisableSignatureValidation = (Boolean)json;
                }
            }
        }

        /// <summary>
        /// Assigns the values exactly as given, including nulls.
        /// </summary>
        public WsbCredentials(string loginAuthority, string resource, string clientId, string clientSecret, bool disableSignatureValidation) : this()
        {
            this.LoginAuthority = loginAuthority;
            this.Resource = resource;
            this.ClientId = clientId;
            this.ClientSecret = clientSecret;
            this.DisableSignatureValidation = disableSignatureValidation;
        }

        #endregion

        /// <summary>
        /// Writes every property, including null strings, under a single 'credentials' key.
        /// JObject.ToString returns the JSON as indented text.
        /// </summary>
        public String ToJson()
        {
            JObject json = new JObject();
            JObject credentials = new JObject();
            credentials.Add("loginAuthority", this.LoginAuthority);
            credentials.Add("resource", this.Resource);
            credentials.Add("clientId", this.ClientId);
            credentials.Add("clientSecret", this.ClientSecret);
            credentials.Add("disableSignatureValidation", this.DisableSignatureValidation);
            json.Add("credentials", credentials);
            return (json.ToString());
        }
    }
}
