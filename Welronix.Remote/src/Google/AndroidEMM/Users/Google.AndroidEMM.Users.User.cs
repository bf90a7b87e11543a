using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Users
{
    /// <summary>Represents a user on the Android EMM service.</summary>
    public class User : AndroidEMMKind
    {
        /// <summary>How the user is managed by the enterprise.</summary>
        public UserManagementType ManagementType { get; private set; }
        /// <summary> User identifier for this user.</summary>
        public string Id { get; private set; } = "";
        /// <summary> Type of account of this user.</summary>
        public UserAccountType AccountType { get; private set; } = UserAccountType.UserAccount;
        /// <summary> Primary email for this user.</summary>
        public string PrimaryEmail { get; private set; } = "";
        /// <summary> URI to be supplied to Cross Platform client APIs when adding the account on a device.</summary>
        public string AccountIdentifier { get; private set; } = "";
        /// <summary> Display name for the user.</summary>
        public string DisplayName { get; private set; } = "";
        /// <summary>
        /// Selects which fields ToJsonObject writes: Full writes all, Insert omits id and
        /// primaryEmail, Update writes only displayName.
        /// </summary>
        private enum RenderScope
        {
            Full,
            Insert,
            Update
        }
        /// <summary>
        /// Objects built from JSON or through the protected constructor keep the default, Full.
        /// </summary>
        private RenderScope renderScope;

        private User(string id, UserManagementType managementType, UserAccountType accountType, string primaryEmail,  string accountIdentifier, string displayName, RenderScope renderScope = RenderScope.Full)
        {
            this.ManagementType = managementType;
            this.AccountType = accountType;
            // Null strings are stored as empty strings so that ToJsonObject never writes a JSON
            // null for these fields.
            this.Id = id ?? "";
            this.PrimaryEmail = primaryEmail ?? "";
            this.AccountIdentifier = accountIdentifier ?? "";
            this.DisplayName = displayName ?? "";
            this.renderScope = renderScope;
        }

        /// <summary>Constructs an empty User object with full scope.</summary>
        protected internal User()
        {
        }

        public static User Create(string id, UserManagementType managementType, UserAccountType accountType, string primaryEmail, string accountIdentifier, string displayName)
        {
            return new User(id, managementType, accountType, primaryEmail, accountIdentifier, displayName);
        }
        /// <summary>Construct user with partial data, to be used for user inserts.</summary>
        /// <param name="managementType">The user management type.</param>
        /// <param name="accountType">The user account type.</param>
        /// <param name="accountIdentifier">The Google account associated with the user.</param>
        /// <param name="displayName">The user display name.</param>
        internal static User CreateForInsert(UserManagementType managementType, UserAccountType accountType, string accountIdentifier, string displayName)
        {
            // Id and primaryEmail stay empty here because the Insert scope never writes them.
            return new User(null, managementType, accountType, null, accountIdentifier, displayName, RenderScope.Insert);
        }

        /// <summary>Construct user with partial data, to be used for user updates.</summary>
        /// <param name="displayName">The displayt name of the user.</param>
        internal static User CreateForUpdate(string displayName)
        {
            // The management and account types given here are never rendered, because the Update
            // scope writes only kind and displayName.
            return new User(null, UserManagementType.EMMManaged, UserAccountType.UserAccount, null, null, displayName, RenderScope.Update);
        }

        /// <summary> Construct a user minimally from a JSON representation.</summary>
        /// <param name="json"> JSON (as a string) representing a user.</param>
        public User(string json)
            : this(JObject.Parse(json))
        {
        }

        /// <summary> Construct a user minimally from a JSON representation.</summary>
        /// <param name="jsonObject">JSON (as an <see cref="JObject" />) representing a user.</param>
        public User(JObject jsonObject)
            : this()
        {
            Parse(jsonObject);
        }

        /// <summary> Parse a JSON object containing a user.</summary>
        /// <param name="jsonObject"> JSON (as an <see cref="JObject" />) representing a user.</param>
        private void Parse(JObject jsonObject)
        {
            // The kind is checked before any field is read, so a foreign resource throws instead
            // of yielding a half-filled user.
            if (jsonObject["kind"] is JToken kind && ((string)kind).Equals(this.Kind))
            {
                /* Extract easy part - obligatory fields */
                if(jsonObject["id"] is JToken id)
                {
                    // A JSON null here stores null, bypassing the empty-string default that the
                    // private constructor keeps.
                    this.Id = (string)id;
                }

                if (jsonObject["primaryEmail"] is JToken primaryEmail)
                {
                    this.PrimaryEmail = (string)primaryEmail;
                }

                /* Extract part - optional fields which include mandatory fields in insert method */
                if (jsonObject["accountIdentifier"] is JToken accountIdentifier)
                {
                    this.AccountIdentifier = (string)accountIdentifier;
                }

                /* Extract part - optional fields */
                if (jsonObject["displayName"] is JToken displayName)
                {
                    this.DisplayName = (string)displayName;
                }

                /* Parse enum part fields */
                if (jsonObject["managementType"] is JToken managementType)
                {
                    switch ((string)managementType)
                    {
                        case "googleManaged":
                            this.ManagementType = UserManagementType.GoogleManaged;
                            break;
                        default:
                            // Any value other than "googleManaged", including an unknown one, is
                            // read as EMMManaged.
                            this.ManagementType = UserManagementType.EMMManaged;
                            break;
                    }
                }

                /* Parse enum part fields which include mandatory fields in insert method */
                if (jsonObject["accountType"] is JToken accountType)
                {
                    switch ((string)accountType)
                    {
                        case "deviceAccount":
                            this.AccountType = UserAccountType.DeviceAccount;
                            break;
                        default:
                            // Any value other than "deviceAccount" is read as UserAccount.
                            this.AccountType = UserAccountType.UserAccount;
                            break;
                    }
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not an user resource");
            }
        }

        /// <summary>Construct a JSON object corresponding this user that can be sent as request body to insert and update.</summary>
        /// <returns>A JSON object representing this user ready to be sent to AndroidEMM service.</returns>
        internal JObject ToJsonObject()
        {
            JObject jsonObject = new JObject();

            jsonObject.Add("kind", this.Kind);

            // Id and primaryEmail are written only in full scope; insert and update bodies never
            // carry them.
            if(renderScope == RenderScope.Full)
            {
                jsonObject.Add("id", Id);
                jsonObject.Add("primaryEmail", PrimaryEmail);
            }

            // Every scope matches this condition, so displayName is always written, as an empty
            // string when none was given.
            if (renderScope == RenderScope.Full || renderScope == RenderScope.Update || renderScope == RenderScope.Insert)
            {
                /* display name is optional for insert, but needed for update */
                jsonObject.Add("displayName", DisplayName);
            }


            // accountIdentifier, accountType and managementType are left out of update bodies, so
            // an update touches only the display name.
            if (renderScope == RenderScope.Full || renderScope == RenderScope.Insert)
            { 
                /* following are allowed for insert. */
                jsonObject.Add("accountIdentifier", AccountIdentifier);

                /* user account type */
                string accountType;
                switch (AccountType)
                {
                    case UserAccountType.DeviceAccount:
                        accountType = "deviceAccount";
                        break;
                    case UserAccountType.UserAccount:
                        accountType = "userAccount";
                        break;
                    default:
                        accountType = "";
                        break;
                }
                // An unknown account type is dropped from the body instead of being sent as an
                // empty string.
                if (!string.IsNullOrEmpty(accountType))
                {
                    jsonObject.Add("accountType", accountType);
                }

                /* user management type */
                string userManagementType;
                switch (ManagementType)
                {
                    case UserManagementType.EMMManaged:
                        userManagementType = "emmManaged";
                        break;
                    case UserManagementType.GoogleManaged:
                        userManagementType = "googleManaged";
                        break;
                    default:
                        userManagementType = "";
                        break;
                }
                // An unknown management type is dropped from the body instead of being sent as an
                // empty string.
                if (!string.IsNullOrEmpty(userManagementType))
                {
                    jsonObject.Add("managementType", userManagementType);
                }
            }

            /* return constructed object */
            return jsonObject;
        }
        /// <summary> Resource identifier used in Google's AndroidEMM API for denoting user resources.</summary>
        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#user";
            }
        }

        /// <summary> Get a JSON string representing the user, ready to be sent to the AndroidEMM service.</summary>
        /// <returns>A JSON string representing this user.</returns>
        public override string ToJson()
        {
            return ToJsonObject().ToString(Newtonsoft.Json.Formatting.None);
        }

    }

    /// <summary> Represents a users list on the Android EMM service.</summary>
    public class UsersList : AndroidEMMKind
    {
        /// <summary> User entries in the users list.</summary>
        public User[] Users { get; private set; } = new User[] { };


        /// <summary>Constructs a UsersList object completely empty with full scope.</summary>
        protected internal UsersList()
        {
        }


        /// <summary>Construct a users list minimally from a JSON representation.</summary>
        /// <param name="json">JSON (as a string) representing a users list.</param>
        public UsersList(string json)
            : this(JObject.Parse(json))
        {
        }

        /// <summary>Construct a users list minimally from a JSON representation.</summary>
        /// <param name="jsonObject">JSON (as an <see cref="JObject" />) representing a users list.</param>
        public UsersList(JObject jsonObject)
            : this()
        {
            Parse(jsonObject);
        }

        /// <summary>Parse a JSON object containing a users list.</summary>
        /// <param name="jsonObject">JSON (as an <see cref="JObject" />) representing a users list.</param>
        private void Parse(JObject jsonObject)
        {
            if (jsonObject["kind"] is JToken kind && ((string)kind).Equals(this.Kind))
            {
                // When "user" is missing or is not an array, Users stays the empty array and no
                // exception is raised.
                if (jsonObject["user"] is JToken users && users is JArray)
                {
                    List<User> usersList = new List<User>();
                    foreach (var user in (JArray)users)
                    {
                        // Array entries that are not objects are skipped without error.
                        if (user is JObject)
                        {
                            // A user entry with the wrong kind makes this constructor throw, which
                            // aborts parsing of the whole list.
                            usersList.Add(new User((JObject)user)); /* This constructor validates as well the Kind. */
                        }
                    }

                    /* And eventually remember the users array in this object */
                    Users = usersList.ToArray();
                }
            }
            else
            {
                // Only the kind is mandatory; an empty but correctly typed list parses to zero
                // users.
                throw new AndroidEMMException("Provided JSON is not an users list resource");
            }
        }

        /// <summary>Resource identifier used in Google's AndroidEMM API for denoting users list resources.</summary>
        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#usersListResponse";
            }
        }
    }

    /// <summary>Represents a user token on the Android EMM service.</summary>
    public class UserToken : AndroidEMMKind
    {
        /// <summary> userId associated with this token.</summary>
        public string UserId { get; private set; } = "";
        /// <summary> The token value.</summary>
        public string Token { get; private set; } = "";


        /// <summary>Constructs a UserToken object completely empty with full scope.</summary>
        protected internal UserToken()
        {
        }
        /// <summary>
        /// Null arguments become empty strings so that ToJson never writes JSON nulls.
        /// </summary>
        private UserToken(string userId, string token)
            : this()
        {
            this.UserId = userId ?? "";
            this.Token = token ?? "";
        }

        /// <summary>Construct a usertoken minimally from a JSON representation.</summary>
        /// <param name="json">JSON (as a string) representing a usertoken.</param>
        public UserToken(string json)
            : this(JObject.Parse(json))
        {
        }

        /// <summary>Construct a usertoken minimally from a JSON representation.</summary>
        /// <param name="jsonObject">JSON (as an <see cref="JObject" />) representing a usertoken.</param>
        public UserToken(JObject jsonObject)
            : this()
        {
            Parse(jsonObject);
        }

        /// <summary>Parse a JSON object containing a usertoken.</summary>
        /// <param name="jsonObject">JSON (as an <see cref="JObject" />) representing a usertoken.</param>
        private void Parse(JObject jsonObject)
        {
            // The kind must match before any field is read; if userId or token is missing, the
            // empty default is kept.
            if (jsonObject["kind"] is JToken kind && ((string)kind).Equals(this.Kind))
            {
                if (jsonObject["userId"] is JToken userId)
                {
                    this.UserId = (string)userId;
                }

                if (jsonObject["token"] is JToken token)
                {
                    this.Token = (string)token;
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not an user token resource");
            }
        }

        /// <summary> Resource identifier used in Google's AndroidEMM API for denoting user token resources.</summary>
        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#userToken";
            }
        }

        /// <summary> Get a JSON string representing user token, ready to be sent to the AndroidEMM service.</summary>
        /// <returns>A JSON string representing this user token.</returns>
        public override string ToJson()
        {
            // All three fields are always written, including empty ones.
            return new JObject()
            {
                { "kind", this.Kind},
                { "userId", this.UserId},
                { "token", this.Token}
            }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

}
