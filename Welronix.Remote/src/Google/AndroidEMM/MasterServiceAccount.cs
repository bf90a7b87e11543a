/*
 * Reads and writes Google service-account key JSON. The abstract AndroidEMMServiceAccount parses
 * the shared fields into properties and supplies the "kind" value. MasterServiceAccount builds
 * itself straight from that JSON and writes the same fields back. Any parse error surfaces as
 * AndroidEMMException carrying only the original message.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM
{
    public class MasterServiceAccount : AndroidEMMServiceAccount
    {
        /// <summary>
        /// Invalid JSON, a null or absent object, or a "type" other than "service_account" all end
        /// here. The inner exception is dropped and only its message is kept.
        /// </summary>
        public MasterServiceAccount(string json)
        {
            try
            {               
                Parse(JObject.Parse(json));
            }
            catch (Exception ex)
            {
                throw new AndroidEMMException(ex.Message);
            }
        }

        public override ServiceAccountType Type { get { return ServiceAccountType.MSA; } }

        /// <summary>
        /// Writes exactly the keys that Parse reads, so output can be parsed again. Properties that
        /// were never set are written as JSON nulls. "type" is fixed rather than stored, and Kind
        /// is not written.
        /// </summary>
        public override string ToJson()
        {
            return new JObject
            {
                { "type", "service_account" },
                { "project_id", ProjectId },
                { "private_key_id", PrivateKeyId },
                { "private_key", PrivateKey },
                { "client_email", ClientEmail },
                { "client_id", ClientId },
                { "auth_uri", AuthUri },
                { "token_uri", TokenUri },
                { "auth_provider_x509_cert_url", AuthProviderX509CertUrl },
                { "client_x509_cert_url", ClientX509CertUrl }
            }.ToString(Formatting.Indented);
        }
    }

    public abstract class AndroidEMMServiceAccount : AndroidEMMKind
    {
        public abstract ServiceAccountType Type { get; }

        public string ProjectId { get; protected set; }
        public string PrivateKeyId { get; protected set; }
        public string PrivateKey { get; protected set; }
        public string ClientEmail { get; protected set; }
        public string ClientId { get; protected set; }
        public string AuthUri { get; protected set; }
        public string TokenUri { get; protected set; }
        public string AuthProviderX509CertUrl { get; protected set; }
        public string ClientX509CertUrl { get; protected set; }

        /// <summary>
        /// Only "type" is mandatory and must equal "service_account" exactly. Every other key is
        /// optional, and an absent key leaves the property's current value in place. When an object
        /// is parsed a second time, for example after a key update on the enterprise variant,
        /// missing fields keep their earlier values.
        /// </summary>
        protected void Parse(JObject jObject)
        {
            if (jObject == null)
            {
                throw new Exception("No data to parse");
            }

            var type = jObject["type"];
            if (type == null || !((string)type).Equals("service_account"))
            {
                throw new Exception("Provided data is not of type service_account");
            }

            var projectId = jObject["project_id"];
            if (projectId != null)
            {
                ProjectId = (string)projectId;
            }

            var privateKeyId = jObject["private_key_id"];
            if (privateKeyId != null)
            {
                PrivateKeyId = (string)privateKeyId;
            }

            var privateKey = jObject["private_key"];
            if (privateKey != null)
            {
                PrivateKey = (string)privateKey;
            }

            var clientEmail = jObject["client_email"];
            if (clientEmail != null)
            {
                ClientEmail = (string)clientEmail;
            }

            var clientId = jObject["client_id"];
            if (clientId != null)
            {
                ClientId = (string)clientId;
            }

            var authUri = jObject["auth_uri"];
            if (authUri != null)
            {
                AuthUri = (string)authUri;
            }

            var tokenUri = jObject["token_uri"];
            if (tokenUri != null)
            {
                TokenUri = (string)tokenUri;
            }

            var authProviderX509CertUrl = jObject["auth_provider_x509_cert_url"];
            if (authProviderX509CertUrl != null)
            {
                AuthProviderX509CertUrl = (string)authProviderX509CertUrl;
            }

            var clientX509CertUrl = jObject["client_x509_cert_url"];
            if (clientX509CertUrl != null)
            {
                ClientX509CertUrl = (string)clientX509CertUrl;
            }
        }

        /// <summary>
        /// The enterprise account JSON must carry this "kind" value, and it is also written back in
        /// that JSON.
        /// </summary>
        protected internal override string Kind { get { return "androidenterprise#serviceAccount"; } }
    }
}
