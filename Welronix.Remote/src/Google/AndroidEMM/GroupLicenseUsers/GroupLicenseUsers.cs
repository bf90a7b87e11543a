/*
 * Fetches the IDs of users entitled under an enterprise group license and maps the response JSON
 * to and from User objects. AndroidEMMGroupLicenseUsers checks the session type and the ids,
 * builds an AndroidEMMRequest whose path carries the license id after
 * AndroidEMMUtil.FormatProductId, and passes the response to GroupLicenseUsersList. That class
 * accepts the JSON only when its "kind" matches, then reads the "user" array. ToJson rebuilds the
 * same shape through ToJsonObject, which asks each User for its own JSON object.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welronix.Remote.Google.AndroidEMM.Users;

namespace Welronix.Remote.Google.AndroidEMM.GroupLicenseUsers
{
    using User = Welronix.Remote.Google.AndroidEMM.Users.User;

    /// <summary>
    /// AndroidEnterprise.groupLicenseUsers Resource Class
    /// </summary>
    public class AndroidEMMGroupLicenseUsers : AndroidEMMResource
    {
        internal AndroidEMMGroupLicenseUsers(AndroidEMMSession session) : base(session) { }

        /// <summary>
        /// Retrieves the IDs of the users who have been granted entitlements under the license.
        /// </summary>
        public GroupLicenseUsersList List(string enterpriseId, string groupLicenseId)
        {
            // The account-type check runs before the argument checks, so a session of another type
            // throws InvalidOperationException even when the ids are also empty.
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(groupLicenseId))
            {
                throw new ArgumentException("A group license id must be provided");
            }
            // The response goes straight into GroupLicenseUsersList, so a body whose "kind" does
            // not match surfaces as an AndroidEMMException from this call.
            return new GroupLicenseUsersList(new AndroidEMMRequest(this.Session)
                { EnterpriseId = enterpriseId, ResourceParameters = $"groupLicenses/{AndroidEMMUtil.FormatProductId(groupLicenseId)}/users" }.
                GetResponse());
        }

        /// <summary>
        /// An async version of <see cref="List(string, string)"/>
        /// </summary>
        public async Task<GroupLicenseUsersList> ListAsync(string enterpriseId, string groupLicenseId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(groupLicenseId))
            {
                throw new ArgumentException("A group license id must be provided");
            }

            var request = new AndroidEMMRequest(this.Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"groupLicenses/{AndroidEMMUtil.FormatProductId(groupLicenseId)}/users"
            };

            // Request and parsing exceptions propagate to the awaiting caller; no empty list is
            // substituted on failure.
            return new GroupLicenseUsersList(await request.GetResponseAsync());
        }
    }

    /// <summary>
    /// The result of a List() operation.
    /// </summary>
    public class GroupLicenseUsersList : AndroidEMMKind
    {
        /// <summary>
        /// An array of user IDs of users who have been granted entitlements under the license.
        /// </summary>
        public User[] Users { get; private set; } = new User[0];

        /// <summary>
        /// Leaves Users as the zero-length array from its initializer, which is what remains when
        /// the JSON has no "user" array.
        /// </summary>
        protected internal GroupLicenseUsersList() : base() { }

        /// <inheritdoc cref="GroupLicenseUsersList(JObject)"/>
        public GroupLicenseUsersList(string json) : this(JObject.Parse(json)) { }

        /// <summary>
        /// If the provided JSON represents a GroupLicenseUsersList resource, this
        /// object will be fully populated with the data from the resource.
        /// </summary>
        /// <exception cref="AndroidEMMException">Thrown if the provided JSON does
        /// not represent a GroupLicenseUsersList resource</exception>
        public GroupLicenseUsersList(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        private void Parse(JObject jsonObject)
        {
            JToken token;

            // A missing or different "kind" goes to the exception branch; a matching kind without
            // a "user" field is accepted and leaves Users empty.
            if ((token = jsonObject["kind"]) != null && (string)token == this.Kind)
            {
                if ((token = jsonObject["user"]) != null && token is JArray)
                {
                    JArray temp = (JArray)token;
                    List<User> parsed = new List<User>();
                    // Iterating as JToken and testing each element skips non-object entries
                    // instead of failing a cast, e.g. [{…}, "x", {…}] yields two users.
                    foreach (JToken t in temp)
                    {
                        if (t is JObject)
                        {
                            parsed.Add(new User((JObject)t));
                        }
                    }
                    // Users is replaced only when "user" is an array, so an empty array gives a
                    // zero-length result.
                    this.Users = parsed.ToArray();
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a group license users resource");
            }
        }

        /// <summary>
        /// Returns the tree rather than a string, so ToJson can serialize it compactly and other
        /// code can embed it without reparsing.
        /// </summary>
        internal JObject ToJsonObject()
        {
            JObject result = new JObject();
            JArray users = new JArray();
            foreach (User user in this.Users)
            {
                users.Add(user.ToJsonObject());
            }
            result.Add("kind", this.Kind);
            // "user" is written even when Users is empty, matching the key Parse reads, so ToJson
            // output passes back through Parse.
            result.Add("user", users);
            return result;
        }

        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#groupLicenseUsersListResponse";
            }
        }

        /// <inheritdoc cref="AndroidEMMKind.ToJson()"/>
        public override string ToJson()
        {
            return this.ToJsonObject().ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
