/*
 * Wraps the user endpoints of one enterprise. Each method checks that the session was made with an
 * enterprise service account, validates ids, and builds one AndroidEMMRequest whose path is
 * "users/..." under the enterprise id. It then turns the JSON reply into a model or discards it.
 * All checks run before any network call. A wrong account type gives InvalidOperationException, a
 * missing id gives ArgumentException, and server or transport errors come from the request as
 * AndroidEMMException.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Welronix.Remote.Google.AndroidEMM.Users
{
    public class AndroidEMMUsers : AndroidEMMResource
    {
        internal AndroidEMMUsers(AndroidEMMSession session) : base(session)
        {
        }

        /// <summary>
        /// Retrieves a user's details.
        /// </summary>
        /// <returns>User details</returns>
        public User Get(string enterpriseId, string userId)
        {
            // Method is left unset, so the request uses the enum's default verb. userId goes into
            // the path unencoded, for example "<base>/E1/users/u1".
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if(string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if(string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            var request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}",
            };

            return new User(request.GetResponse());
        }

        /// <summary>
        /// Creates a new Android EMM user
        /// </summary>
        public User Insert(string enterpriseId, UserManagementType managementType, UserAccountType accountType,  
            string accountIdentifier, string displayName = null)
        {
            // displayName is optional and not validated. The user JSON comes from
            // User.CreateForInsert and is sent with POST to "users", and the created user returned
            // by the server is parsed.
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if(string.IsNullOrEmpty(accountIdentifier))
            {
                throw new ArgumentException("An account identifier must be provided");
            }

            var request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.POST,
                EnterpriseId = enterpriseId,
                ResourceParameters = "users",

                Body = (User.CreateForInsert(managementType, accountType,
                    accountIdentifier, displayName).ToJson())
            };

            return new User(request.GetResponse());
        }

        /// <summary>
        /// Deletes an Android EMM user
        /// </summary>
        public void Delete(string enterpriseId, string userId)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            // The response body is discarded, but a failed call still throws.
            var request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.DELETE,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}"
            };

            request.GetResponse();
        }

        /// <summary>
        /// Generates an authentication token which the device policy client can use to provision the given EMM-managed user account on a device
        /// </summary>
        public string GenerateAuthenticationToken(string enterpriseId, string userId)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            // POST without a body, so the content type stays form-urlencoded and the length stays
            // zero.
            var request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.POST,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}/authenticationToken",
            };

            var responsePayload = request.GetResponse();

            try
            {
                string responseValue = "";

                // Returns "" when "kind" is missing or different, and null when "token" is absent.
                // For example, {"kind":"androidenterprise#authenticationToken","token":"t"} gives
                // "t". An empty or non-JSON reply, such as the "" returned for a non-200 success,
                // fails to parse and is wrapped.
                var o = JObject.Parse(responsePayload);
                var kind = o["kind"];
                if (kind != null && ((string)kind).Equals("androidenterprise#authenticationToken"))
                {
                    responseValue = (string)o["token"];
                }

                return responseValue;
            }
            catch (Exception ex)
            {
                throw new AndroidEMMException(ex);
            }
        }

        /// <summary>
        /// Generate a JSON Web Token (JWT) that can be provided to an Android device in order to provision the user.
        /// This will invalidate any previously created token
        /// </summary>
        public UserToken GenerateToken(string enterpriseId, string userId)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            // POST with no body to "users/{userId}/token". The reply is parsed into a UserToken.
            var request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.POST,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}/token"
            };

            return new UserToken(request.GetResponse());
        }

        /// <summary>
        /// Revokes a previously generated token (activation code) for the user
        /// </summary>
        public void RevokeToken(string enterpriseId, string userId)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            // Uses the same path as GenerateToken, but with DELETE. The reply is ignored.
            var request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.DELETE,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}/token"
            };

            request.GetResponse();
        }
        
        /// <summary>
        /// Modifies the display name of a EMM-managed user.
        /// </summary>
        public User Update(string enterpriseId, string userId, string displayName)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            // Null becomes empty, so User.CreateForUpdate never receives null.
            if (displayName == null)
            {
                displayName = "";
            }

            var request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.PUT,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}",

                Body = (User.CreateForUpdate(displayName).ToJson())
            };

            return new User(request.GetResponse());
        }
        
        /// <summary>
        /// Looks up a user by email address
        /// </summary>
        public UsersList List(string enterpriseId, string email)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(email))
            {
                throw new ArgumentException("An email address must be provided");
            }

            // The email is sent as a query value and URL-encoded, for example "?email=a%40b.c".
            // The initializer adds it to the get-only QueryParameters collection.
            var request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = "users",
                QueryParameters =
                {
                    { "email", email }
                }
            };

            return new UsersList(request.GetResponse());
        }
        
        /// <summary>
        /// Retrieves the set of products a user is entitled to access.
        /// </summary>
        public ProductSet GetAvailableProductSet(string enterpriseId, string userId)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            // A read with the default verb. The reply is parsed into a ProductSet.
            var request = new AndroidEMMRequest(Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}/availableProductSet"
            };

            return new ProductSet(request.GetResponse());
        }

        /// <summary>
        /// Modifies the set of products that a user is entitled to 
        /// access
        /// </summary>
        public ProductSet SetAvailableProductSet(string enterpriseId, string userId, ProductSet productSet)
        {
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            if (productSet == null)
            {
                throw new ArgumentException("A product set must be provided");
            }

            // Sends the whole set as JSON with PUT and returns the set as the server reports it,
            // not the argument.
            var request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.PUT,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}/availableProductSet",

                Body = productSet.ToJson()
            };

            return new ProductSet(request.GetResponse());
        }

        /// <summary>
        /// Modifies the set of products that a user is entitled to 
        /// access
        /// </summary>
        public async Task<ProductSet> SetAvailableProductSetAsync(string enterpriseId, string userId, ProductSet productSet)
        {
            // Because this method is async, validation failures are stored in the returned Task
            // and surface on await, not at the call.
            if (Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }

            if (string.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }

            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            if (productSet == null)
            {
                throw new ArgumentException("A product set must be provided");
            }
            
            var request = new AndroidEMMRequest(Session)
            {
                Method = AndroidEMMRequestMethod.PUT,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}/availableProductSet",

                Body = productSet.ToJson()
            };

            // The token fetch and opening the request stream still block inside GetResponseAsync
            // before its first await completes.
            var response = (await request.GetResponseAsync());

            return new ProductSet(response);
        }
    }
}
