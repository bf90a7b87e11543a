/*
 * Looks up Active Directory computer objects and maps them onto an object whose public property
 * names are also the LDAP attribute names it requests and reads. The constructors and static
 * finders build escaped LDAP filters and pass them, with the GetProperties list, to
 * ADUtils.SearchActiveDirectory. Each result is copied into the properties by reflection, with
 * multi-valued attributes joined by ';', and the memberOf helpers later split that string again
 * and cache the parts. Equality and hashing go by cn, ordering by cn ignoring case, and the typed
 * Equals compares distinguishedName. Serialization writes and reads every public property by name.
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
    public class ADComputer : ADObject, IComparable, ISerializable, IEquatable<ADComputer>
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
        /// Holds every group DN joined with ';' by SetPropertiesFromSearchResult, and
        /// GetMemberOf_DistinguishedName splits it back apart.
        /// </summary>
        public override string memberOf { get; set; }

        public override string proxyAddresses { get; set; }

        public override string sAMAccountName { get; set; }

        public override DateTime whenCreated { get; set; }

        public override string objectSid { get; set; }

        /// <summary>
        /// These are not overrides, but as public properties they are still requested from the
        /// directory and serialized, because GetProperties and the serialization code collect
        /// properties by reflection.
        /// </summary>
        public string adsPath { get; set; }
        public string name { get; set; }

        public string operatingSystem { get; set; }
        public string operatingSystemServicePack { get; set; }
        public string operatingSystemVersion { get; set; }

        #endregion



        #region Public Functions


        /// <summary>
        /// Lazy caches that the memberOf helpers fill on their first call and reuse afterwards.
        /// </summary>
        string[] _memberOf_DistinguishedName;
        string[] _memberOf_CanonicalName;

        /// <summary>
        /// Builds an instance from a result that GetComputersFromFilter has already fetched, so no
        /// second search is made. Any property still null afterwards is set to ""; a boxed DateTime
        /// is never null, so only string properties are touched.
        /// </summary>
        ADComputer(SearchResult searchResult)
        {
            var props = typeof(ADComputer).GetProperties();
            SetPropertiesFromSearchResult(searchResult);

            foreach (var prop in props)
            {
                if (prop.GetValue(this, null) == null) prop.SetValue(this, "", null);
            }
        }

        public ADComputer(string computerID)
        {
            if (String.IsNullOrEmpty(computerID))
            {
                throw new Exception("Failed to instanciate ADComputer. Reason: The ComputerID sent to constructor was null or empty.");
            }
            if (computerID.StartsWith("LDAP://")) computerID = computerID.Substring("LDAP://".Length);

            // Escaping keeps characters such as * or ( in the ID from changing the filter; for PC1
            // the filter reads
            // (&(ObjectCategory=Computer)(|(distinguishedname=PC1)(samaccountname=PC1)(cn=PC1))).
            var filterValue = EscapeLdapFilterValue(computerID);
            var ldap = "(&(ObjectCategory=Computer)(|(distinguishedname=" + filterValue + ")(samaccountname=" + filterValue + ")(cn=" + filterValue + ")))";
            var searchResults = ADUtils.SearchActiveDirectory(OU, System.DirectoryServices.SearchScope.Subtree, ldap, String.Join(",", GetProperties()));

            if (searchResults.Count < 1)
            {
                throw new Exception("No computer was found with ID = " + computerID);
            }
            else if (searchResults.Count > 1)
            {
                throw new Exception("Several computers were found");
            }

            SetPropertiesFromSearchResult(searchResults.First());
        }

        /// <summary>
        /// Copies each attribute named by GetProperties into the property of the same name. Values
        /// are joined with ';', so an object in groups A and B gets memberOf "CN=A,...;CN=B,...".
        /// DateTime properties are parsed from the joined text and every other property gets the
        /// string. Missing attributes become "" or DateTime.MinValue, so no listed property is left
        /// null.
        /// </summary>
        void SetPropertiesFromSearchResult(SearchResult searchResult)
        {
            Type thisType = typeof(ADComputer);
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

        public static ADComputer[] getComputers(string[] computerIDs)
        {
            var filterStr = "(&(ObjectCategory=Computer)";

            var filterComputerID = String.Join("", computerIDs.Select(searchTerm =>
                "(cn=" + EscapeLdapFilterValue(searchTerm) + ")(distinguishedName=" + EscapeLdapFilterValue(searchTerm) + ")"
            ).ToArray());

            if (String.IsNullOrEmpty(filterComputerID)) return null;

            var filterQuery = filterStr + "(|" + filterComputerID + "))";

            return GetComputersFromFilter(filterQuery);
        }

        public static ADComputer[] GetComputersFromFilter(string filter)
        {
            return GetComputersFromFilter(filter, OU);
        }
        /// <summary>
        /// The category clause is added only when the filter lacks "(objectcategory=" in any letter
        /// case, so (cn=PC1) becomes (&amp;(objectCategory=computer)(cn=PC1)). A filter that
        /// already names a category, even another one, is sent unchanged. The filter is not escaped
        /// here, so callers must pass finished LDAP syntax.
        /// </summary>
        public static ADComputer[] GetComputersFromFilter(string filter, string OU)
        {
            if (!filter.ToLower().Contains("(objectcategory="))
                filter = "(&(objectCategory=computer)" + filter + ")";

            var ldapSearchResult = ADUtils.SearchActiveDirectory(OU, SearchScope.Subtree, filter, String.Join(",", GetProperties()));
            return ldapSearchResult.Select(res => new ADComputer(res)).ToArray();
        }

        /// <summary>
        /// Each space-separated term must match as a cn prefix or as a description substring, and
        /// all terms are ANDed: "web 01" gives
        /// (&amp;(ObjectCategory=Computer)(|(cn=web*)(description=*web*))(|(cn=01*)(description=*01*))).
        /// The caller's asterisks are removed first, and an empty string leaves only the category
        /// clause.
        /// </summary>
        public static ADComputer[] GetMatching(string searchString)
        {
            var filter = new StringBuilder("(&(ObjectCategory=Computer)");
            foreach (var term in searchString.Replace("*", "").Split(' '))
            {
                if (term.Length > 0) filter.Append("(|(cn=" + EscapeLdapFilterValue(term) + "*)(description=*" + EscapeLdapFilterValue(term) + "*))");
            }
            filter.Append(")");
            return GetComputersFromFilter(filter.ToString());
        }

        static string[] _properties;
        /// <summary>
        /// Reflection gives the names of all public properties, which are cached in _properties and
        /// sent as the attribute list with every search; adding a public property therefore adds a
        /// requested attribute. The mapping and serialization code handles only string and DateTime
        /// properties.
        /// </summary>
        public static string[] GetProperties()
        {
            if (_properties == null || _properties.Length == 0)
            {
                _properties = typeof(ADComputer).GetProperties().Where(prop => !prop.PropertyType.IsNotPublic).Select(prop => prop.Name).ToArray();
            }
            return _properties;
        }

        /// <summary>
        /// False, as the constructor throws, when no computer or several computers match.
        /// </summary>
        public static bool IsComputer(string computerID)
        {
            try
            {
                // A null or empty ID, or any failed search, also throws and so yields false.
                var user = new ADComputer(computerID);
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
        /// Equal only for the same runtime type with an identical cn, compared case-sensitively.
        /// This agrees with == and GetHashCode, but not with Equals(ADComputer), which uses
        /// distinguishedName, nor with CompareTo, which ignores case.
        /// </summary>
        public override bool Equals(object computer)
        {
            return computer != null
                && (computer.GetType().Equals(this.GetType()))
                && this.cn == (computer as ADComputer).cn;
        }
        public static bool operator ==(ADComputer computer1, ADComputer computer2)
        {
            if (ReferenceEquals(computer1, null) ^ ReferenceEquals(computer2, null)) // if one is null but not both
                return false;

            // Two nulls are equal through ReferenceEquals; past the XOR check both are non-null,
            // so cn decides.
            return ReferenceEquals(computer1, computer2) || computer1.cn == computer2.cn;
        }
        public static bool operator !=(ADComputer computer1, ADComputer computer2)
        {
            return !(computer1 == computer2);
        }
        /// <summary>
        /// Sorts by cn using the invariant culture and ignoring case, so "pc1" and "PC1" compare as
        /// 0. An obj that is not an ADComputer fails the cast.
        /// </summary>
        public override int CompareTo(object obj)
        {
            var compareTo = (ADComputer)obj;
            return String.Compare(cn, compareTo.cn, StringComparison.InvariantCultureIgnoreCase);
        }
        public override string[] GetProxyAddresseList()
        {
            return proxyAddresses.Split(';');
        }
        /// <summary>
        /// Gives "PC1 (Lab host)" when description is set and just "PC1" when it is empty.
        /// </summary>
        public override string GetCustomDisplayName()
        {
            if (!String.IsNullOrEmpty(description))
            {
                return cn + " (" + description + ")";
            }
            return cn;
        }

        // MemberOf Extensions
        public override string[] GetMemberOf_DistinguishedName()
        {
            // Split once and cached; an empty memberOf gives an empty array rather than a single
            // empty entry.
            if (_memberOf_DistinguishedName == null)
            {
                if (!String.IsNullOrEmpty(memberOf))
                    _memberOf_DistinguishedName = memberOf.Split(';');
                else
                    _memberOf_DistinguishedName = new string[0];
            }
            return _memberOf_DistinguishedName;
        }
        public override string[] GetMemberOf_CommonName()
        {
            if (_memberOf_CanonicalName == null)
            {
                // Maps each cached DN through GetCNfromDN and caches that array as well.
                _memberOf_CanonicalName = GetMemberOf_DistinguishedName()
                    .Select(san => GetCNfromDN(san))
                    .ToArray();
            }
            return _memberOf_CanonicalName;
        }
        public override ADGroup[] GetMemberOf()
        {
            // Runs a new search for groups whose member attribute holds this DN instead of reading
            // the loaded memberOf values.
            var filter = "(&(ObjectCategory=Group)(member=" + EscapeLdapFilterValue(distinguishedName) + "))";
            return ADGroup.GetGroupsFromFilter(filter);
        }

        /// <summary>
        /// Escapes the five characters that have special meaning in LDAP filter values as a
        /// backslash plus two hex digits, so a*b(c) becomes a\2ab\28c\29; null is returned
        /// unchanged.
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
        #endregion

        #region Serialization functions

        // This constructor is used for serialization instanciations
        public ADComputer(SerializationInfo info, StreamingContext ctxt)
        {
            // Reads every public property under its own name, as written by GetObjectData, taking
            // DateTime properties as DateTime and all others as string; a missing name makes
            // GetValue throw.
            var props = typeof(ADComputer).GetProperties();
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

        /// <summary>
        /// Writes each public property under its own name, which is exactly the set the
        /// serialization constructor reads back.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            var props = typeof(ADComputer).GetProperties();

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

        #region IEquatable<ADComputer> Members

        /// <summary>
        /// Compares distinguishedName, not the cn that Equals(object) and == use.
        /// </summary>
        public bool Equals(ADComputer other)
        {
            return this.distinguishedName == other.distinguishedName;
        }

        #endregion


        /// <summary>
        /// The search base that the constructor and the one-argument GetComputersFromFilter pass to
        /// ADUtils.SearchActiveDirectory; the two-argument overload lets a caller supply another.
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
