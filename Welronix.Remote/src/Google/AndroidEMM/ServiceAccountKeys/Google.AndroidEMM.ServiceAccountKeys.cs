using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.ServiceAccountKeys
{
    /// <summary>Gives access to service account key management using the Android EMM service.</summary>
    public class AndroidEMMServiceAccountKeys : AndroidEMMResource
    {
        internal AndroidEMMServiceAccountKeys(AndroidEMMSession session)
            : base(session)
        {
        }

        /// <summary>Create a service account key (previously known as a service account credential) in Android EMM 
        /// and provide a new key that can be used to authenticate the service account.</summary>
        /// <param name="enterpriseId">The id of the enterprise.</param>
        /// <param name="serviceAccountKeyType">The type of service account key to be generated.</param>
        public ServiceAccountKey Insert(string enterpriseId, ServiceAccountKeyType serviceAccountKeyType)
        {
            // Every service account key operation requires an ESA session; the check runs before
            // any argument validation or request.
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            // The insert body carries only kind and type; the id and key data are assigned by the
            // service and returned in the response.
            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.POST,
                EnterpriseId = enterpriseId,
                ResourceParameters = "serviceAccountKeys",
                Body = ServiceAccountKey.CreateForInsert(serviceAccountKeyType).ToJson()
            };

            // The response is parsed as a key, so a response of another kind throws an
            // AndroidEMMException.
            return new ServiceAccountKey(request.GetResponse());
        }

        /// <summary> Remove and invalidating a service account key.</summary>
        /// <param name="enterpriseId">The id of the enterprise.</param>
        /// <param name="keyId">The key to be deleted.</param>
        public void Delete(string enterpriseId, string keyId)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(keyId))
            {
                throw new ArgumentException("A Key Id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.DELETE,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"serviceAccountKeys/{keyId}"
            };

            // The response body is not used; success is taken to mean that GetResponse returned.
            var response = request.GetResponse();
        }

        /// <summary> List the credentials used to sign Android EMM download requests.</summary>
        /// <param name="enterpriseId">The id of the enterprise.</param>
        /// <return>Array of Service account keys.</return>
        public ServiceAccountKey[] List(string enterpriseId)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            AndroidEMMRequest request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = "serviceAccountKeys"
            };

            string response = request.GetResponse();

            // Parse errors, a key field that is not an array and a key of the wrong kind are all
            // rethrown wrapped in an AndroidEMMException.
            try
            {
                JObject jsonObject = JObject.Parse(response);
                if (jsonObject["serviceAccountKey"] is JToken serviceAccountKeyToken && serviceAccountKeyToken is JArray)
                {
                    List<ServiceAccountKey> serviceAccountKeyList = new List<ServiceAccountKey>();
                    foreach (var keyToken in (JArray)serviceAccountKeyToken)
                    {
                        // An entry that is not a JSON object makes this cast throw, which fails
                        // the whole listing.
                        serviceAccountKeyList.Add(new ServiceAccountKey((JObject)keyToken));
                    }

                    return serviceAccountKeyList.ToArray();
                }
                else if (jsonObject["serviceAccountKey"] == null)
                {
                    // As in UsersList, a missing key array means there are no keys.
                    return new ServiceAccountKey[0];
                }
                else
                {
                    throw new Exception("Mandatory key 'serviceAccountKey' is missing in response");
                }
            }
            catch (Exception e)
            {
                throw new AndroidEMMException(e);
            }
        }
    }
}
