using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Remote.Google.AndroidEMM.ServiceAccountKeys;

namespace Welronix.Remote.Google.AndroidEMM
{
    /// <summary>
    /// A service account that is issued by an EMM Provider.
    /// In this case the psecial service account required to set up Enterprise Mobility Management managed device 
    /// for an Enterprise.
    /// </summary>
    public class EnterpriseServiceAccount : AndroidEMMServiceAccount
    {
        /// <summary>
        /// The service account key object containing the ID and Data fields for authentication.
        /// Transform this into an object to retrieve the various components needed for OAuth2 access
        /// </summary>
        ServiceAccountKey _serviceAccountKey;

        /// <summary>
        /// Optional. The service account resource name of the form accounts/*.
        /// The accounts/* part of the service account’s resource name assigned by the API server.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The ID of the public key of the service account.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// The public data of the public key. The public data must be distributed to Google's servers beforehand, while 
        /// the corresponding private key is kept by clients out of band.
        /// </summary>
        public string PublicData { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public EnterpriseServiceAccount(string json)
        {
            // Every failure, including the checks below, comes out as AndroidEMMException with
            // only the message kept.
            try
            {
                var o = JObject.Parse(json);
                var kind = o["kind"];
                // The kind must match exactly, so missing or different-case values are rejected.
                if (kind == null || !((string)kind).Equals(Kind))
                {
                    throw new Exception("Provided account data is not compatible with an Android EMM Enterprise Service Account");
                }

                var name = o["name"];
                if (name != null)
                {
                    Name = (string)name;
                }

                var key = o["key"];
                if (key != null && key is JObject)
                {
                    // The key object must hold Data with the service_account JSON, which fills the
                    // inherited credential fields.
                    ParseServiceAccountKey(new ServiceAccountKey((JObject)key));
                }
                else
                {
                    throw new Exception("No service account key data found");
                }
            }
            catch (Exception ex)
            {
                throw new AndroidEMMException(ex.Message);
            }
        }

        /// <summary>
        /// Id and PublicData are replaced before Data is checked, so a key without Data still
        /// changes them and then throws.
        /// </summary>
        public void UpdateServiceAccountKey(ServiceAccountKey serviceAccountKey)
        {
            ParseServiceAccountKey(serviceAccountKey);
        }

        private void ParseServiceAccountKey(ServiceAccountKey serviceAccountKey)
        {
            Id = serviceAccountKey.Id;
            PublicData = serviceAccountKey.PublicData;

            if (!string.IsNullOrEmpty(serviceAccountKey.Data))
            {
                Parse(JObject.Parse(serviceAccountKey.Data));
                // Stored only after Parse succeeds, so ToJson writes the last key that parsed.
                _serviceAccountKey = serviceAccountKey;
            }
            else
            {
                throw new Exception("Mandatory service account data key is missing");
            }
        }

        /// <summary>
        /// Type accessor
        /// </summary>
        public override ServiceAccountType Type { get { return ServiceAccountType.ESA; } }

        /// <summary>
        /// Render to Json format
        /// </summary>
        public override string ToJson()
        {
            // Throws if no key has been stored.
            return new JObject
            {
                { "kind", Kind },
                { "name", Name },
                { "key", _serviceAccountKey.ToJsonObject() }
            }.ToString(Formatting.Indented);
        }
    }
}
