/*
 * Loads Active Directory user accounts into flat objects whose public properties carry LDAP
 * attribute names, and offers lookups, user-name generation and equality over them. Each user
 * search builds an LDAP filter, passes it with the GetProperties list to
 * ADUtils.SearchActiveDirectory, and turns each SearchResult into an ADUser through
 * SetPropertiesFromSearchResult. That method copies attributes by reflection and joins
 * multi-valued ones with semicolons. The getter methods split those joined strings apart again,
 * and the memberOf and managedObjects getters cache the parts on first call. Equality, hashing and
 * ordering go by sAMAccountName, except the typed Equals, which compares distinguishedName.
 */
using Galnelor.ValneLix.Domain.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Galnelor.ValneLix.Domain.ActiveDirectory
{
    /// <summary>
    /// Serialization writes and reads every public property by name through reflection, so adding a
    /// property changes the serialized shape on both sides.
    /// </summary>
    [Serializable()]
    public class ADUser : ADObject, IComparable, ISerializable, IEquatable<ADUser>
    {
        /// <summary>
        /// Shared search base used by GetUsers and the one-argument GetUsersFromFilter; because it
        /// is static, any change to it affects all callers.
        /// </summary>
        private static string OU = "";

        #region Properties
        /// <summary>
        /// Property names must match LDAP attribute names exactly, since GetProperties sends them
        /// as the attribute list and SetPropertiesFromSearchResult fills them by the same name;
        /// renaming one silently stops it being loaded.
        /// </summary>
        public override string cn { get; set; }
        public override string description { get; set; }
        public override string displayName { get; set; }
        public override string distinguishedName { get; set; }
        public override string extensionAttribute1 { get; set; }
        public override string extensionAttribute10 { get; set; }
        public override string extensionAttribute11 { get; set; }
        public override string extensionAttribute12 { get; set; }
        public override string extensionAttribute13 { get; set; }
        public override string extensionAttribute14 { get; set; }
        public override string extensionAttribute15 { get; set; }
        public override string extensionAttribute2 { get; set; }
        public override string extensionAttribute3 { get; set; }
        public override string extensionAttribute4 { get; set; }
        public override string extensionAttribute5 { get; set; }
        public override string extensionAttribute6 { get; set; }
        public override string extensionAttribute7 { get; set; }
        public override string extensionAttribute8 { get; set; }
        public override string extensionAttribute9 { get; set; }
        public override string mail { get; set; }
        public string managedObjects { get; set; }
        public override string memberOf { get; set; }
        public override string proxyAddresses { get; set; }
        public override string sAMAccountName { get; set; }
        public override DateTime whenCreated { get; set; }
        public override string objectSid { get; set; }

        public string adsPath { get; set; }
        public string accountExpires { get; set; }
        public string c { get; set; }
        public string co { get; set; }
        public string company { get; set; }
        public string countryCode { get; set; }
        public string department { get; set; }
        public string division { get; set; }
        public string employeeNumber { get; set; }
        public string employeeType { get; set; }
        public string facsimileTelephoneNumber { get; set; }
        /// <summary>
        /// An empty value reads as "0". A null value is returned
        /// unchanged.
        /// </summary>
        public string flags { get => _flags == "" ? "0" : _flags; set => _flags = value; }
        public string givenName { get; set; }
        public string homeDirectory { get; set; }
        public string homeDrive { get; set; }
        public string homePhone { get; set; }
        public string info { get; set; }
        public string initials { get; set; }
        public string ipPhone { get; set; }
        public string l { get; set; }
        public string languageCode { get; set; }
        public string lastLogon { get; set; }
        public string lastLogonTimestamp { get; set; }
        public string manager { get; set; }
        public string mobile { get; set; }
        public string msExchDelegateListLink { get; set; }
        public string otherPager { get; set; }
        public string pager { get; set; }
        public string personalTitle { get; set; }
        public string physicalDeliveryOfficeName { get; set; }
        public string postalCode { get; set; }
        public string postOfficeBox { get; set; }
        public string sn { get; set; }
        public string st { get; set; }
        public string streetAddress { get; set; }
        public string targetAddress { get; set; }
        public string telephoneNumber { get; set; }
        public string title { get; set; }
        public string userAccountControl { get; set; }
        public string userPrincipalName { get; set; }
        public string wwwHomepage { get; set; }

        /// <summary>
        /// Backs flags; the getter maps an empty value to "0", so a serialization round trip stores
        /// "0" where "" was loaded.
        /// </summary>
        private string _flags;
        /// <summary>
        /// Lazily filled caches for the split getters; they are not cleared when memberOf or
        /// managedObjects is reassigned, so later changes to those strings are not seen.
        /// </summary>
        private string[] _memberOf_DistinguishedName;
        private string[] _memberOf_CommonName;
        private string[] _managedObjects_DistinguishedName;
        private string[] _managedObjects_CommonName;
        /// <summary>
        /// Cached attribute list shared by all instances; it is filled once by GetProperties.
        /// </summary>
        private static string[] _properties;
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Used for results already fetched by a search, so no further directory call is made here.
        /// After the copy, any property still null is set to "", so callers can use string members
        /// without null checks.
        /// </summary>
        private ADUser(SearchResult searchResult)
        {
            PropertyInfo[] properties = typeof(ADUser).GetProperties();
            SetPropertiesFromSearchResult(searchResult);

            // Set any unset properties to empty string
            foreach (PropertyInfo prop in properties)
            {
                if (prop.GetValue(this) == null)
                    prop.SetValue(this, "");
            }
        }
        public ADUser(string userID)
        {
            if (string.IsNullOrEmpty(userID))
            {
                throw new Exception("Failed to instanciate ADUser. Reason: The UserID sent to constructor was null or empty.");
            }

            if (userID.StartsWith("LDAP://"))
                userID = userID.Substring("LDAP://".Length);

            string ou = "";

            // If userID is a "pre-Windows 2000" logon name, then convert string to match SamAccountName format
            if (userID.Contains("\\"))
            {
                // For DOMAIN\name the part before the backslash selects the domain; the found DN
                // then narrows the search base. For example, "CN=X,OU=Staff,DC=a,DC=b" gives ou
                // "OU=Staff,DC=a,DC=b". IndexOf here is case-sensitive.
                PrincipalContext pc = new PrincipalContext(ContextType.Domain, userID.Split(new char[] { '\\' }).First());
                UserPrincipal up = UserPrincipal.FindByIdentity(pc, userID);
                userID = up.DistinguishedName;
                int ouIndex = up.DistinguishedName.IndexOf("OU=");
                ou = ouIndex != -1 ? up.DistinguishedName.Substring(ouIndex) : "";
            }
            else if (userID.Contains("@"))
            {
                // For a UPN the part after the last '@' is used as the domain, and the OU is taken
                // from the DN as in the backslash case.
                PrincipalContext pc = new PrincipalContext(ContextType.Domain, userID.Split(new char[] { '@' }).Last());
                UserPrincipal up = UserPrincipal.FindByIdentity(pc, userID);
                userID = up.DistinguishedName;
                int ouIndex = up.DistinguishedName.IndexOf("OU=");
                ou = ouIndex != -1 ? up.DistinguishedName.Substring(ouIndex) : "";
            }

            // Filter active directory
            string escapedUserID = EscapeLdapFilterValue(userID);
            // One escaped value is tried against distinguishedName, sAMAccountName and
            // userPrincipalName at once, so any of the three forms can reach this point.
            string filter = "(&(objectCategory=person)(objectClass=user)(|(distinguishedname=" + escapedUserID + ")(samaccountname=" + escapedUserID + ")(userPrincipalName=" + escapedUserID + ")))";
            List<SearchResult> results = ADUtils.SearchActiveDirectory(ou, SearchScope.Subtree, filter, string.Join(",", GetProperties()));

            // Throw exception if the result not unique
            if (results.Count < 1)
            {
                throw new Exception("Failed to instanciate ADUser for userID '" + userID + "'. Error: No users was found with filter " + filter);
            }
            else if (results.Count > 1)
            {
                throw new Exception("Failed to instanciate ADUser for userID '" + userID + "'. Error: More than one unique user was found with filter " + filter);
            }

            SetPropertiesFromSearchResult(results.First());
        }
        #endregion Constructors

        #region Static Methods
        /// <summary>
        /// Builds one OR clause per space-separated word and ANDs them. For example, "ab cd" gives
        /// (|(cn=ab*)(givenName=*ab*)(sn=*ab*))(|(cn=cd*)(givenName=*cd*)(sn=*cd*)). Caller
        /// asterisks are removed first. An empty or all-space string adds no clauses, so the filter
        /// then matches every user.
        /// </summary>
        public static ADUser[] GetMatching(string searchString)
        {
            StringBuilder filter = new StringBuilder("(&(objectCategory=person)(objectClass=user)");
            foreach (string searchWord in searchString.Replace("*", "").Split(' '))
            {
                if (searchWord.Length > 0)
                {
                    string escapedWord = EscapeLdapFilterValue(searchWord);
                    filter.Append("(|(cn=" + escapedWord + "*)(givenName=*" + escapedWord + "*)(sn=*" + escapedWord + "*))");
                }
            }
            filter.Append(")");
            return GetUsersFromFilter(filter.ToString());
        }
        /// <summary>
        /// Selects public properties whose type is public, so the string and DateTime properties
        /// are all included. The list is computed once and reused.
        /// </summary>
        public static string[] GetProperties()
        {
            if (_properties == null || _properties.Length == 0)
            {
                _properties = typeof(ADUser).GetProperties()
                    .Where(prop => !prop.PropertyType.IsNotPublic)
                    .Select(prop => prop.Name)
                    .ToArray();
            }
            return _properties;
        }

        #region GetUsers
        /// <summary>
        /// Returns null, not an empty array, for an empty input. Each ID adds three alternatives to
        /// one OR filter, so a single search covers all IDs. The result length can differ from the
        /// input length, for example when IDs are unknown or refer to the same user.
        /// </summary>
        public static ADUser[] GetUsers(string[] userIDs)
        {
            if (userIDs.Length == 0)
                return null;

            string baseFilter = "(&(objectCategory=person)(objectClass=user)";

            // Create per valid userID a search string
            StringBuilder userIDsFilter = new StringBuilder();
            foreach (string rawUserID in userIDs)
            {
                string userID = rawUserID;

                // If userID in pre-Win2000 format, split off the domain name at the start
                if (rawUserID.Contains('\\') && !rawUserID.ToLower().Contains(",dc="))
                {
                    userID = rawUserID.Split(new char[] { '\\' })[1];
                }

                userIDsFilter.Append(string.Format("(samAccountName={0})(distinguishedname={0})(userPrincipalName={0})", EscapeLdapFilterValue(userID)));
            }

            // if no userids were valid
            if (userIDsFilter.Length == 0)
                return null;

            string filter = baseFilter + "(|" + userIDsFilter.ToString() + "))";
            List<SearchResult> results = ADUtils.SearchActiveDirectory(OU, SearchScope.Subtree, filter, string.Join(",", GetProperties()));
            return results.Select(userData => new ADUser(userData)).ToArray();
        }
        /// <summary>
        /// Searches from the shared static OU.
        /// </summary>
        public static ADUser[] GetUsersFromFilter(string filter)
        {
            return GetUsersFromFilter(filter, ADUser.OU);
        }
        /// <summary>
        /// Wraps the filter in the person/user category test unless it already names an
        /// objectCategory, checked case-insensitively. The OU parameter here hides the static field
        /// of the same name.
        /// </summary>
        public static ADUser[] GetUsersFromFilter(string filter, string OU)
        {
            if (!filter.ToLower().Contains("(objectcategory="))
                filter = "(&(objectCategory=person)(objectClass=user)" + filter + ")";

            List<SearchResult> results = ADUtils.SearchActiveDirectory(OU, SearchScope.Subtree, filter, string.Join(",", GetProperties()));
            return results.Select(userData => new ADUser(userData)).ToArray();
        }
        #endregion GetUsers
        /// <summary>
        /// The pattern yields 2 given-name letters, 2 surname letters and a 2-digit counter,
        /// counted by splitting on each letter. For example, "Abcd" and "Efgh" give "AbEf". If
        /// AbEf01 is already taken by an account, the loop tries AbEf02 and so on, and the result
        /// is upper-cased. Both names must have at least 2 characters, or Substring throws. Above
        /// 99 the counter simply grows to three digits.
        /// </summary>
        public static string GetUniqeUserName(string givenName, string sn, bool external)
        {
            string namePattern = "GGSSNN";
            string UserNamePre = external ? "ex" : "";
            int GN_chars = namePattern.Split("G".ToCharArray()).Length - 1;
            int SN_chars = namePattern.Split("S".ToCharArray()).Length - 1;
            int NN_chars = namePattern.Split("N".ToCharArray()).Length - 1;

            string newUserName = UserNamePre + givenName.Substring(0, GN_chars) + sn.Substring(0, SN_chars);

            newUserName = ADUtils.ReplaceUnvalidCharacters(newUserName);

            // All accounts that start with the base name are fetched once, and the loop below
            // checks candidates against that in-memory list, case-insensitively.
            string filter = "(&(objectClass=user)(samAccountName=" + newUserName + "*))";
            ADUser[] users = GetUsersFromFilter(filter);
            string[] userNames = users.Select(u => u.sAMAccountName.ToUpper()).ToArray();

            int i = 1;
            string tempUserName = newUserName + i.ToString().PadLeft(NN_chars, '0');

            while (userNames.Contains(tempUserName.ToUpper()))
            {
                i++;
                tempUserName = newUserName + i.ToString().PadLeft(NN_chars, '0');
            }

            return tempUserName.ToUpper();
        }
        public static bool IsUser(string userID)
        {
            // The constructor throws when no user, or more than one, matches the ID.
            try
            {
                ADUser user = new ADUser(userID);
                // Any exception, including a failed directory lookup, yields false, so false does
                // not tell a missing user apart from a lookup failure.
                return !string.IsNullOrEmpty(user.sAMAccountName);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Replaces the LDAP filter metacharacters with backslash plus two hex digits, so user
        /// input is matched literally. For example, "a*b(c)" becomes "a\2ab\28c\29". Null or empty
        /// input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }
        #endregion Static Methods

        #region Public Methods
        /// <summary>
        /// Gives "displayName (sAMAccountName)"; ToString returns the same text.
        /// </summary>
        public override string GetCustomDisplayName()
        {
            string ret = displayName + " (" + sAMAccountName + ")";
            return ret;
        }
        /// <summary>
        /// An empty userAccountControl counts as not disabled; a non-numeric value makes int.Parse
        /// throw a FormatException.
        /// </summary>
        public bool GetIsAccountDisabled()
        {
            if (string.IsNullOrEmpty(userAccountControl))
            {
                return false;
            }
            else
            {
                return ADUtils.GetBitValue(int.Parse(userAccountControl), 1);
            }
        }
        /// <summary>
        /// True only when the user has proxy addresses and no targetAddress.
        /// </summary>
        public bool GetIsExchangeUser()
        {
            return !string.IsNullOrEmpty(proxyAddresses) && string.IsNullOrEmpty(targetAddress);
        }
        public bool GetIsLockedOut()
        {
            if (string.IsNullOrEmpty(userAccountControl))
            {
                return false;
            }
            else
            {
                return ADUtils.GetBitValue(int.Parse(userAccountControl), 4);
            }
        }
        /// <summary>
        /// Reverses the semicolon joining done at load. An empty proxyAddresses gives a one-element
        /// array holding "".
        /// </summary>
        public override string[] GetProxyAddresseList()
        {
            return proxyAddresses.Split(new char[] { ';' });
        }
        /// <summary>
        /// Unlike GetMemberOf_DistinguishedName, an empty managedObjects gives a one-element array
        /// holding "", which the CommonName variant filters out.
        /// </summary>
        public string[] GetManagedObjects_DistinguishedName()
        {
            if (_managedObjects_DistinguishedName == null)
            {
                _managedObjects_DistinguishedName = managedObjects.Split(new char[] { ';' });
            }
            return _managedObjects_DistinguishedName;
        }
        public string[] GetManagedObjects_CommonName()
        {
            if (_managedObjects_CommonName == null)
            {
                _managedObjects_CommonName = GetManagedObjects_DistinguishedName()
                    .Where(obj => !string.IsNullOrEmpty(obj))
                    .Select(obj => GetCNfromDN(obj))
                    .ToArray();
            }
            return _managedObjects_CommonName;
        }
        /// <summary>
        /// Loads each non-empty delegate DN, sorted, through the public constructor. That costs one
        /// directory search per delegate, and the whole call throws if any DN does not match
        /// exactly one user.
        /// </summary>
        public ADUser[] GetMailboxDelegates()
        {
            return msExchDelegateListLink.Split(';')
                        .Where(delegateDN => delegateDN.Length > 0) // LINQ exclusion
                        .OrderBy(delegateDN => delegateDN) // LINQ sorting
                        .Select(delegateDN => new ADUser(delegateDN))
                        .ToArray();
        }
        /// <summary>
        /// Empty memberOf yields an empty array rather than one empty entry.
        /// </summary>
        public override string[] GetMemberOf_DistinguishedName()
        {
            if (_memberOf_DistinguishedName == null)
            {
                if (!string.IsNullOrEmpty(memberOf))
                    _memberOf_DistinguishedName = memberOf.Split(new char[] { ';' });
                else
                    _memberOf_DistinguishedName = new string[] { };
            }
            return _memberOf_DistinguishedName;
        }
        public override string[] GetMemberOf_CommonName()
        {
            if (_memberOf_CommonName == null)
            {
                _memberOf_CommonName = GetMemberOf_DistinguishedName()
                    .Where(san => !string.IsNullOrEmpty(san))
                    .Select(san => GetCNfromDN(san))
                    .ToArray();
            }
            return _memberOf_CommonName;
        }
        /// <summary>
        /// Queries the directory live for groups whose member attribute holds this DN, instead of
        /// using the memberOf string loaded with the user.
        /// </summary>
        public override ADGroup[] GetMemberOf()
        {
            string filter = "(&(ObjectCategory=Group)(member=" + EscapeLdapFilterValue(distinguishedName) + "))";
            return ADGroup.GetGroupsFromFilter(filter);

        }
        /// <summary>
        /// Finds "OU=" case-insensitively and returns the rest of the DN. For example,
        /// "CN=X,ou=Staff,DC=a" gives "ou=Staff,DC=a". A DN with no OU gives an empty string.
        /// </summary>
        public string GetOU()
        {
            int i = distinguishedName.ToUpper().IndexOf("OU=");
            if (i != -1)
                return distinguishedName.Substring(i);
            else
                return string.Empty;
        }
        /// <summary>
        /// Changes only the in-memory userAccountControl string; unlike the getter, an empty value
        /// makes int.Parse throw here.
        /// </summary>
        public void SetIsAccountDisabled(bool value)
        {
            userAccountControl = ADUtils.SetBitValue(int.Parse(userAccountControl), 1, value).ToString();
        }
        public void SetIsLockedOut(bool value)
        {
            userAccountControl = ADUtils.SetBitValue(int.Parse(userAccountControl), 4, value).ToString();
        }
        /// <summary>
        /// Covers every name from GetProperties. A present attribute has its values joined with ';'
        /// and trailing semicolons trimmed. For example, two memberOf values "CN=A,.." and
        /// "CN=B,.." become "CN=A,..;CN=B,..". A missing attribute is set to "" or
        /// DateTime.MinValue, so no property keeps a value from an earlier state.
        /// </summary>
        private void SetPropertiesFromSearchResult(SearchResult searchResult)
        {
            Type type = typeof(ADUser);

            foreach (string propertyName in GetProperties())
            {
                if (searchResult.Properties.Contains(propertyName))
                {

                    ResultPropertyValueCollection searchResultPropertyValueCollection = searchResult.Properties[propertyName];

                    // Construct a sheming string
                    StringBuilder property = new StringBuilder();
                    for (int i = 0; i < searchResultPropertyValueCollection.Count; i++)
                    {
                        property.Append(searchResultPropertyValueCollection[i] + ";");
                    }
                    // TrimEnd removes every trailing ';', so empty trailing values, or values that
                    // end in ';', lose those characters too.
                    string temp = property.ToString().TrimEnd(new char[] { ';' });

                    // Handle DateObjects
                    if (type.GetProperty(propertyName).PropertyType == typeof(DateTime))
                        type.GetProperty(propertyName).SetValue(this, DateTime.Parse(temp));
                    else // handle the rest
                        type.GetProperty(propertyName).SetValue(this, temp);

                }
                else
                {
                    if (type.GetProperty(propertyName).PropertyType == typeof(DateTime))
                    {
                        type.GetProperty(propertyName).SetValue(this, DateTime.MinValue);
                    }
                    else
                    {
                        type.GetProperty(propertyName).SetValue(this, "");
                    }
                }
            }
        }
        #endregion Public Methods

        #region Operator overloads
        /// <summary>
        /// Orders by sAMAccountName with the culture-sensitive string.Compare; a non-ADUser
        /// argument throws InvalidCastException.
        /// </summary>
        public override int CompareTo(object obj)
        {
            ADUser other = (ADUser)obj;
            return string.Compare(this.sAMAccountName, other.sAMAccountName);
        }
        public override string ToString()
        {
            return GetCustomDisplayName();
        }
        /// <summary>
        /// Requires the same runtime type, so a subclass instance is never equal to an ADUser, even
        /// with the same sAMAccountName.
        /// </summary>
        public override bool Equals(object user)
        {
            return (user != null && user.GetType().Equals(this.GetType())) && (this.sAMAccountName == ((ADUser)user).sAMAccountName);
        }
        public static bool operator ==(ADUser user1, ADUser user2)
        {
            // Exactly one null argument gives false; the casts to object keep these checks from
            // calling this operator again. Two nulls are then equal by reference.
            if ((object)user1 == null ^ (object)user2 == null) return false;
            return ((object)user1 == (object)user2) || (user1.sAMAccountName == user2.sAMAccountName);
        }
        public static bool operator !=(ADUser user1, ADUser user2)
        {
            return !(user1 == user2);
        }
        #endregion Operator overloads

        #region Ientity interfaces
        // De-serialization constructor.
        public ADUser(SerializationInfo info, StreamingContext ctxt)
        {
            //Get the values from info and assign them to the appropriate properties
            PropertyInfo[] properties = typeof(ADUser).GetProperties();

            foreach (PropertyInfo prop in properties)
            {
                try
                {
                    // DateTime is detected by its type name; every other property is read as a
                    // string.
                    if (prop.PropertyType.FullName == "System.DateTime")
                        prop.SetValue(this, (DateTime)info.GetValue(prop.Name, typeof(DateTime)));
                    else
                        prop.SetValue(this, (string)info.GetValue(prop.Name, typeof(string)));
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not set ADUser property '" + prop.Name + "'. Error: " + ex.ToString());
                }
            }
        }
        // Serialization function.
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            PropertyInfo[] properties = typeof(ADUser).GetProperties();

            foreach (PropertyInfo prop in properties)
            {
                try
                {
                    info.AddValue(prop.Name, prop.GetValue(this));
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not get ADUser property '" + prop.Name + "'. Error: " + ex.ToString());
                }
            }
        }
        /// <summary>
        /// Compares distinguishedName, whereas Equals(object), == and GetHashCode go by
        /// sAMAccountName, so the two Equals overloads can disagree.
        /// </summary>
        public bool Equals(ADUser other)
        {
            if ((object)other == null) return false;
            if (Object.ReferenceEquals(this, other)) return true;
            return this.distinguishedName.Equals(other.distinguishedName);
        }

        #endregion Ientity interfaces

        #region Overrides
        public override int GetHashCode()
        {
            // sAMAccountName, as Equals(object) and == compare it.
            return this.sAMAccountName == null ? 0 : this.sAMAccountName.GetHashCode();
        }
        #endregion Overrides
    }
}
