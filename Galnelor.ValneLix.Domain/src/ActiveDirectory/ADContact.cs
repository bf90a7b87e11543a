/*
 * Looks up Active Directory contact objects, those with objectCategory person and objectClass
 * contact, and maps them onto an object whose public property names are the LDAP attributes
 * requested and read. Lookups build escaped filters and search through
 * ADUtils.SearchActiveDirectory with the GetProperties list. Each result is copied into the
 * properties by reflection, with multi-valued attributes joined by ';', and the memberOf helpers
 * split that string again and cache the parts. Equality and hashing use cn, ordering uses cn
 * ignoring case, and the typed Equals uses distinguishedName. Serialization covers every public
 * property by name.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace Galnelor.ValneLix.Domain.ActiveDirectory
{
    [Serializable()]
    public class ADContact : ADObject, IComparable, ISerializable, IEquatable<ADContact>
    {
        #region Properties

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
        /// <summary>
        /// This is not a base override, but as a public property it is still requested from the
        /// directory and serialized, because GetProperties and the serialization code collect
        /// properties by reflection.
        /// </summary>
        public string managedObjects { get; set; }

        public override string memberOf { get; set; }

        public override string proxyAddresses { get; set; }

        public override string sAMAccountName { get; set; }

        public override DateTime whenCreated { get; set; }

        public override string objectSid { get; set; }

        public string adsPath { get; set; }
        #endregion

        #region ADObject abstract class functions

        /// <summary>
        /// Always includes the parentheses: displayName "Lab Contact", cn "lc1" and an empty
        /// description give "Lab Contact, lc1 ()".
        /// </summary>
        public override string GetCustomDisplayName()
        {
            return displayName + ", " + cn + " (" + description + ")";
        }

        /// <summary>
        /// Lazy caches that the memberOf helpers fill on first use and reuse afterwards.
        /// </summary>
        string[] _memberOf_DistinguishedName;
        string[] _memberOf_CanonicalName;
        public override string[] GetMemberOf_DistinguishedName()
        {
            if (_memberOf_DistinguishedName == null)
            {
                // An empty memberOf splits into a single empty entry, which GetMemberOf_CommonName
                // filters out.
                _memberOf_DistinguishedName = memberOf.Split(';');
            }
            return _memberOf_DistinguishedName;
        }

        public override ADGroup[] GetMemberOf()
        {
            // Runs a new search for groups whose member attribute holds this DN, rather than
            // reading the loaded memberOf values.
            var filter = "(&(ObjectCategory=Group)(member=" + EscapeLdapFilterValue(distinguishedName) + "))";
            return ADGroup.GetGroupsFromFilter(filter);
        }

        /// <summary>
        /// Replaces backslash, *, (, ) and NUL with a backslash and two hex digits so a value
        /// cannot change the filter's structure; Smith (ext) becomes Smith \28ext\29. Null passes
        /// through unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return value;
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public override string[] GetMemberOf_CommonName()
        {
            if (_memberOf_CanonicalName == null)
            {
                // Empty entries are dropped before GetCNfromDN, so an empty memberOf yields an
                // empty array.
                _memberOf_CanonicalName = GetMemberOf_DistinguishedName()
                    .Where(san => !String.IsNullOrEmpty(san))
                    .Select(san => GetCNfromDN(san))
                    .ToArray();
            }
            return _memberOf_CanonicalName;
        }
        public override string[] GetProxyAddresseList()
        {
            return proxyAddresses.Split(';');
        }
        #endregion

        #region IComparable Members

        /// <summary>
        /// Orders by cn using the invariant culture and ignoring case, so names that differ only in
        /// case compare as 0, although Equals(object) treats them as different. A non-ADContact
        /// argument fails the cast.
        /// </summary>
        public override int CompareTo(object obj)
        {
            var compareTo = (ADContact)obj;
            return String.Compare(cn, compareTo.cn, StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion

        #region Public Functions

        static string[] _properties;
        /// <summary>
        /// Caches the names of all public properties; they serve as the attribute list for every
        /// search and as the properties filled from each result. The mapping code supports only
        /// string and DateTime properties.
        /// </summary>
        public static string[] GetProperties()
        {
            if (_properties == null || _properties.Length == 0)
            {
                _properties = typeof(ADContact).GetProperties().Where(prop => !prop.PropertyType.IsNotPublic).Select(prop => prop.Name).ToArray();
            }
            return _properties;
        }

        /// <summary>
        /// Builds an instance from an existing search result without searching again. Any property
        /// still null afterwards is set to "", which touches only string properties, since a boxed
        /// DateTime is never null.
        /// </summary>
        ADContact(SearchResult searchResult)
        {
            var props = typeof(ADContact).GetProperties();
            SetPropertiesFromSearchResult(searchResult);

            foreach (var prop in props)
            {
                if (prop.GetValue(this, null) == null) prop.SetValue(this, "", null);
            }
        }
        public ADContact(string contactId)
        {
            if (String.IsNullOrEmpty(contactId))
            {
                throw new Exception("Failed to instanciate ADContact. Reason: The contactId sent to constructor was null or empty.");
            }
            if (contactId.StartsWith("LDAP://")) contactId = contactId.Substring("LDAP://".Length);

            var filterValue = EscapeLdapFilterValue(contactId);
            // For contactId lc1 the filter is
            // (&(objectCategory=person)(objectClass=contact)(|(distinguishedname=lc1)(cn=lc1))).
            var ldap = "(&(objectCategory=person)(objectClass=contact)(|(distinguishedname=" + filterValue + ")(cn=" + filterValue + ")))";
            var searchResults = ADUtils.SearchActiveDirectory(OU, System.DirectoryServices.SearchScope.Subtree, ldap, String.Join(",", GetProperties()));

            if (searchResults.Count < 1)
            {
                throw new Exception("Failed to instanciate ADContact for contactId '" + contactId + "'. Error: No users was found with filter " + ldap);
            }
            else if (searchResults.Count > 1)
            {
                throw new Exception("Failed to instanciate ADContact for contactId '" + contactId + "'. Error: More than one unique user was found with filter " + ldap);
            }

            SetPropertiesFromSearchResult(searchResults.First());
        }

        /// <summary>
        /// Copies the attributes named by GetProperties into the properties of the same name.
        /// Multiple values are joined with ';' and the trailing ';' is trimmed, DateTime properties
        /// are parsed from that text, and absent attributes become "" or DateTime.MinValue.
        /// </summary>
        void SetPropertiesFromSearchResult(SearchResult searchResult)
        {
            Type thisType = typeof(ADContact);
            foreach (string prop in GetProperties())
            {
                if (searchResult.Properties.Contains(prop))
                {
                    var resultCollection = searchResult.Properties[prop];
                    StringBuilder str = new StringBuilder();
                    for (var i = 0; i < resultCollection.Count; i++)
                    {
                        str.Append(String.Format("{0};", resultCollection[i]));
                    }
                    var value = str.ToString().TrimEnd(';');

                    if (thisType.GetProperty(prop).PropertyType == typeof(DateTime))
                        thisType.GetProperty(prop).SetValue(this, DateTime.Parse(value), null);
                    else
                        thisType.GetProperty(prop).SetValue(this, value, null);
                }
                else
                {
                    if (thisType.GetProperty(prop).PropertyType == typeof(DateTime))
                    {
                        thisType.GetProperty(prop).SetValue(this, DateTime.MinValue, null);
                    }
                    else
                    {
                        thisType.GetProperty(prop).SetValue(this, "", null);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an empty array or when every ID is null or empty. Otherwise each
        /// remaining ID adds a cn and a distinguishedname term under one OR, so ["lc1", ""] gives
        /// (&amp;(objectCategory=person)(objectClass=contact)(|(cn=lc1)(distinguishedname=lc1))).
        /// </summary>
        public static ADContact[] GetContacts(string[] userIDs)
        {
            if (userIDs.Length == 0) return null;
            var filterStr = "(&(objectCategory=person)(objectClass=contact)";

            var filterUserId = String.Join("", userIDs.Where(searchTerm => !String.IsNullOrEmpty(searchTerm))
                .Select(searchTerm => "(cn=" + EscapeLdapFilterValue(searchTerm) + ")(distinguishedname=" + EscapeLdapFilterValue(searchTerm) + ")")
                .ToArray());

            if (String.IsNullOrEmpty(filterUserId)) return null;

            var filterQuery = filterStr + "(|" + filterUserId + "))";

            var ldapSearchResult = ADUtils.SearchActiveDirectory(OU, System.DirectoryServices.SearchScope.Subtree, filterQuery, String.Join(",", GetProperties()));
            return ldapSearchResult.Select(res => new ADContact(res)).ToArray();

        }

        public static ADContact[] GetContactsFromFilter(string filter)
        {
            return GetContactsFromFilter(filter, OU);
        }
        /// <summary>
        /// Adds the person and contact clauses only when the filter has no "(objectcategory=" in
        /// any letter case; a filter that already names a category is sent unchanged. The filter is
        /// not escaped here.
        /// </summary>
        public static ADContact[] GetContactsFromFilter(string filter, string OU)
        {
            if (!filter.ToLower().Contains("(objectcategory="))
                filter = "(&(objectCategory=person)(objectClass=contact)" + filter + ")";

            var ldapSearchResult = ADUtils.SearchActiveDirectory(OU, SearchScope.Subtree, filter, String.Join(",", GetProperties()));
            return ldapSearchResult.Select(res => new ADContact(res)).ToArray();
        }

        /// <summary>
        /// False, as the constructor throws, when no contact or several contacts match.
        /// </summary>
        public static bool IsContact(string userID)
        {
            try
            {
                // A null or empty ID, or a failed search, also throws and so yields false.
                var user = new ADContact(userID);
                return !String.IsNullOrEmpty(user.cn);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override string ToString()
        {
            return GetCustomDisplayName();
        }
        /// <summary>
        /// True only for the same runtime type with an equal cn under case-sensitive comparison,
        /// which matches == and GetHashCode.
        /// </summary>
        public override bool Equals(object contact)
        {
            return contact != null
                && (contact.GetType().Equals(this.GetType()))
                && this.cn == (contact as ADContact).cn;
        }
        public static bool operator ==(ADContact user1, ADContact user2)
        {
            if (ReferenceEquals(user1, null) ^ ReferenceEquals(user2, null)) // if one is null but not both
                return false;

            // Two nulls are equal through ReferenceEquals; past the XOR check both are non-null,
            // so cn decides.
            return ReferenceEquals(user1, user2) || user1.cn == user2.cn;
        }
        public static bool operator !=(ADContact user1, ADContact user2)
        {
            return !(user1 == user2);
        }
        /// <summary>
        /// The explicit interface version, used when the call goes through an IComparable
        /// reference; it compares exactly as the public CompareTo does, so both paths give the same
        /// order.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            var compareTo = (ADContact)obj;
            return String.Compare(cn, compareTo.cn, StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion

        #region Serialization functions

        // This constructor is used for serialization instanciations
        public ADContact(SerializationInfo info, StreamingContext ctxt)
        {
            // Reads every public property under its own name, as written by GetObjectData, taking
            // DateTime properties as DateTime and all others as string; a missing name makes
            // GetValue throw.
            var props = typeof(ADContact).GetProperties();
            foreach (var prop in props)
            {
                try
                {
                    if (prop.PropertyType.FullName == "System.DateTime")
                        prop.SetValue(this, (DateTime)info.GetValue(prop.Name, typeof(DateTime)), null);
                    else
                        prop.SetValue(this, (string)info.GetValue(prop.Name, typeof(string)), null);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes each public property under its own name, which is exactly the set the
            // serialization constructor reads back.
            var props = typeof(ADContact).GetProperties();

            foreach (var prop in props)
            {
                try
                {
                    info.AddValue(prop.Name, prop.GetValue(this, null));
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        #endregion

        #region IEquatable<ADContact> Members

        public bool Equals(ADContact other)
        {
            // Compares distinguishedName, unlike Equals(object) and ==, which compare cn.
            return this.distinguishedName == other.distinguishedName;
        }

        #endregion


        /// <summary>
        /// The search base that the constructor, GetContacts and the one-argument
        /// GetContactsFromFilter pass to ADUtils.SearchActiveDirectory; the two-argument overload
        /// accepts another.
        /// </summary>
        static string OU = "";

        /// <summary>
        /// Hashes cn, as Equals(object) and == compare it; a null cn hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return cn == null ? 0 : cn.GetHashCode();
        }
    }
}
