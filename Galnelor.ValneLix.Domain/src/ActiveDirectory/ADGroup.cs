/*
 * Models an Active Directory group that is read over LDAP through ADUtils.SearchActiveDirectory.
 * Its public property names double as the attribute list requested from the directory. Each
 * multi-valued attribute is stored as one string, with the values joined by ';'. Static lookups
 * build escaped LDAP filters and wrap every SearchResult in the private constructor, which fills
 * the properties by reflection. Instance helpers split the stored member, memberOf and
 * managedObjects strings on first use and cache the arrays. The same property set drives binary
 * serialization in both directions.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Web.Compilation;

namespace Galnelor.ValneLix.Domain.ActiveDirectory
{
    /// <summary>
    /// Identity is not uniform: Equals(object), ==, != and GetHashCode compare cn, while
    /// Equals(ADGroup) compares distinguishedName.
    /// </summary>
    [Serializable()]
    public class ADGroup : ADObject, IComparable, ISerializable, IEquatable<ADGroup>
    {
        /// <summary>
        /// Search base passed to ADUtils.SearchActiveDirectory by GetGroups,
        /// GetGroupsFromFilter(filter) and GetMemberOf; it is assigned only here.
        /// </summary>
        private static string OU = "";
        /// <summary>
        /// Each public property name is sent as an LDAP attribute name and later read back under
        /// the same name, so adding or renaming a public property changes what is requested and
        /// filled.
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
        /// <summary>
        /// Holds the ';'-joined values of the attribute with this name;
        /// GetManagedObjects_DistinguishedName splits it.
        /// </summary>
        public string managedObjects { get; set; }
        public override string memberOf { get; set; }
        public override string proxyAddresses { get; set; }
        public override string sAMAccountName { get; set; }
        /// <summary>
        /// Filled by DateTime.Parse of the attribute text, or DateTime.MinValue when the search
        /// result lacks it.
        /// </summary>
        public override DateTime whenCreated { get; set; }
        public override string objectSid { get; set; }
        public string adsPath { get; set; }
        public string groupType { get; set; }
        public string mailNickname { get; set; }
        public string managedBy { get; set; }
        /// <summary>
        /// Member DNs joined by ';', as built in SetPropertiesFromSearchResult.
        /// </summary>
        public string member { get; set; }
        public string name { get; set; }

        /// <summary>
        /// These caches are filled on first use and never cleared, so changing memberOf, member or
        /// managedObjects afterwards does not change what the getters return.
        /// </summary>
        private string[] _memberOf_DistinguishedName = null;
        private string[] _memberOf_CommonName = null;
        private string[] _managedObjects_DistinguishedName = null;
        private string[] _managedObjects_CommonName = null;
        private string[] _members_DistinguishedName = null;

        #region Constructors
        /// <summary>
        /// constructor to fully initialize the object with attribute values from AD via LDAP
        /// </summary>
        /// <param name="searchResult">searchResult from FindAll object for this AD object</param>
        private ADGroup(SearchResult searchResult)
        {
            // Used for each result of a bulk search, so no further lookup is made.
            PropertyInfo[] props = typeof(ADGroup).GetProperties();
            SetPropertiesFromSearchResult(searchResult);

            foreach (PropertyInfo prop in props)
            {
                // A boxed DateTime is never null, so only reference-typed properties left null end
                // up as "".
                if (prop.GetValue(this, null) == null)
                    prop.SetValue(this, "", null);
            }
        }

        public ADGroup(string groupID)
        {
            if (string.IsNullOrEmpty(groupID))
            {
                throw new Exception("Failed to instanciate ADGroup. Reason: The id sent to constructor was null or empty.");
            }

            string o = "";

            if (groupID.Contains("\\"))
            {
                // For "CORP\Sales" the context targets domain "CORP", and FindByIdentity resolves
                // the whole "CORP\Sales".
                var pc = new PrincipalContext(ContextType.Domain, groupID.Split('\\').First());
                var g = GroupPrincipal.FindByIdentity(pc, groupID);
                // Replacing the ID with the DN lets the filter below match on distinguishedname.
                groupID = g.DistinguishedName;
                // The search base is the group's DN from its first "OU=" onward, so the lookup
                // below searches that container; without "OU=" it is empty (the default base).
                int ouIndex = g.DistinguishedName.IndexOf("OU=", StringComparison.InvariantCultureIgnoreCase);
                o = ouIndex != -1 ? g.DistinguishedName.Substring(ouIndex) : "";
            }

            if (groupID.StartsWith("LDAP://")) groupID = groupID.Substring("LDAP://".Length);

            string escapedGroupID = EscapeLdapFilterValue(groupID);
            // One value is tried both as DN and as sAMAccountName, for example
            // (distinguishedname=Sales) or (samaccountname=Sales).
            string ldapFilter = "(&(ObjectCategory=Group)(|(distinguishedname=" + escapedGroupID + ")(samaccountname=" + escapedGroupID + ")))";

            // The search base o stays "" unless the DOMAIN\name branch set it from the resolved
            // DN.
            List<SearchResult> results = ADUtils.SearchActiveDirectory(o, System.DirectoryServices.SearchScope.Subtree, ldapFilter, String.Join(",", GetProperties()));
            if (results.Count < 1)
            {
                throw new Exception("No group was found with ID = " + groupID);

            }
            else if (results.Count > 1)
            {
                throw new Exception("Several groups were found");

            }
            else
            {
                SetPropertiesFromSearchResult(results.First());
            }
        }

        /// <summary>
        /// For a member attribute holding "CN=A,DC=x" and "CN=B,DC=x", the result is
        /// "CN=A,DC=x;CN=B,DC=x". TrimEnd strips every trailing ';', including any that ends the
        /// last value. A missing attribute resets its property to "" or DateTime.MinValue, so a
        /// call overwrites every listed property.
        /// </summary>
        private void SetPropertiesFromSearchResult(SearchResult searchResult)
        {
            Type thisType = typeof(ADGroup);

            foreach (String propName in GetProperties())
            {
                if (searchResult.Properties.Contains(propName))
                {
                    var rps = searchResult.Properties[propName];
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < rps.Count; i++)
                    {
                        sb.Append(String.Format("{0};", rps[i]));
                    }
                    string val = sb.ToString().TrimEnd(';');

                    // DateTime.Parse uses the current culture and throws FormatException on text
                    // it cannot read.
                    if (thisType.GetProperty(propName).PropertyType == typeof(System.DateTime))
                        thisType.GetProperty(propName).SetValue(this, DateTime.Parse(val), null);
                    else
                        thisType.GetProperty(propName).SetValue(this, val, null);
                }
                else
                {
                    if (thisType.GetProperty(propName).PropertyType == typeof(System.DateTime))
                    {
                        thisType.GetProperty(propName).SetValue(this, DateTime.MinValue, null);
                    }
                    else
                    {
                        thisType.GetProperty(propName).SetValue(this, "", null);
                    }
                }
            }
        }

        #endregion

        #region static methods

        /// <summary>
        /// Returns null rather than an empty array when groupIDs is empty, which is why callers
        /// append "?? new ADGroup[0]". Matches are on cn or distinguishedname, and results come
        /// back in search order, so they are not aligned with the input.
        /// </summary>
        public static ADGroup[] GetGroups(string[] groupIDs)
        {
            const string ldapFilter = "(&(ObjectCategory=Group)";
            StringBuilder sb = new StringBuilder();
            foreach (string groupID in groupIDs)
            {
                string newGroupID = groupID;

                // ID can be in format DOMAIN\Username. In this case extract only username
                if (groupID.Contains('\\') && !groupID.ToLower().Contains(",dc="))
                {
                    newGroupID = groupID.Split('\\')[1];
                }

                // Each ID adds two alternatives to the OR, for example
                // "(cn=Sales)(distinguishedname=Sales)".
                sb.Append(String.Format("(cn={0})(distinguishedname={0})", EscapeLdapFilterValue(newGroupID)));

            }

            if (sb.Length == 0)
                return null;
            else
            {
                String fullLdapFilter = ldapFilter + "(|" + sb.ToString() + "))";

                List<SearchResult> resultGroups = ADUtils.SearchActiveDirectory(OU, SearchScope.Subtree, fullLdapFilter, String.Join(",", GetProperties()));

                return resultGroups.Select(groupData => new ADGroup(groupData)).ToArray();
            }
        }
        public static ADGroup[] GetGroupsFromFilter(string filter)
        {
            return GetGroupsFromFilter(filter, OU);
        }
        /// <summary>
        /// The filter text is used as given, so the caller must escape its values. The
        /// "(objectcategory=" test is case-insensitive, and this OU parameter hides the static
        /// field.
        /// </summary>
        public static ADGroup[] GetGroupsFromFilter(string filter, string OU)
        {
            if (!filter.ToLower().Contains("(objectcategory="))
                filter = "(&(ObjectCategory=Group)" + filter + ")";

            List<SearchResult> results = ADUtils.SearchActiveDirectory(OU, System.DirectoryServices.SearchScope.Subtree, filter, String.Join(",", GetProperties()));

            return results.Select(res => new ADGroup(res)).ToArray();

        }
        /// <summary>
        /// "fin team" becomes
        /// (&amp;(ObjectCategory=Group)(|(cn=fin*)(description=*fin*))(|(cn=team*)(description=*team*))):
        /// every word must match a cn prefix or a description substring. A blank search leaves only
        /// the category condition.
        /// </summary>
        public static ADGroup[] GetMatching(string searchString)
        {
            StringBuilder sb = new StringBuilder("(&(ObjectCategory=Group)");
            foreach (string searchStr in searchString.Replace("*", "").Split(' '))
            {
                if (searchStr.Length > 0)
                {
                    string escaped = EscapeLdapFilterValue(searchStr);
                    sb.Append("(|(cn=" + escaped + "*)(description=*" + escaped + "*))");
                }
            }
            sb.Append(")");

            return GetGroupsFromFilter(sb.ToString());
        }
        /// <summary>
        /// Owners come from the group named groupID + "_O", or, if that lookup throws, from the
        /// name with its last "_" segment replaced. For example, "Sales_Read" tries "Sales_Read_O"
        /// and then "Sales_O".
        /// </summary>
        public static ADUser[] GetOwnersOfGroup(string groupID)
        {
            var suffix = "_O";

            // Test if owner group exists (or something similar) otherwise use supergroup
            string ownerGroupID = groupID + suffix;
            ADGroup ownerGroup;
            try
            {
                ownerGroup = new ADGroup(ownerGroupID);
            }
            catch
            {
                // With no '_' in groupID, LastIndexOf returns -1 and Substring throws. If the
                // fallback group is not found either, its constructor exception propagates.
                ownerGroupID = groupID.Substring(0, groupID.LastIndexOf('_')) + suffix;
                ownerGroup = new ADGroup(ownerGroupID);
            }
            List<ADUser> owners = new List<ADUser>();

            // Nested groups are expanded one level only, and a user reached both directly and
            // through a nested group is added twice.
            foreach (ADGroup grp in GetGroups(ownerGroup.GetMembers_DistinguishedName()) ?? new ADGroup[0])
            {
                owners.AddRange(ADUser.GetUsers(grp.GetMembers_DistinguishedName()) ?? new ADUser[0]);
            }

            owners.AddRange(ADUser.GetUsers(ownerGroup.GetMembers_DistinguishedName()) ?? new ADUser[0]);

            return owners.ToArray();
        }

        /// <summary>
        /// Turns each of \ ( ) * and NUL into a backslash followed by two hex digits, for example
        /// "a(b)" becomes "a\28b\29". Every caller applies it to values before they are placed in a
        /// filter.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        #endregion static methods

        /// <summary>
        /// Computed once by GetProperties and then reused for every search.
        /// </summary>
        private static string[] _properties = null;

        /// <summary>
        /// Returns all Active Directory attributes needed by this class.
        /// </summary>
        /// <returns>Returns all Active Directory attributes needed by this class.</returns>
        public static string[] GetProperties()
        {
            if (_properties == null || _properties.Length == 0)
            {
                // Keeps each public property whose type is public; string and DateTime both pass.
                _properties = typeof(ADGroup).GetProperties().Where(prop => !prop.PropertyType.IsNotPublic).Select(prop => prop.Name).ToArray();
            }
            return _properties;
        }

        #region instance methods
        /// <summary>
        /// Yields "Sales Team (Sales)" when displayName is set, otherwise just the cn.
        /// </summary>
        public override string ToString()
        {
            return GetCustomDisplayName();
        }
        /// <summary>
        /// Needs the exact same runtime type, so an instance of a derived type never equals an
        /// ADGroup.
        /// </summary>
        public override bool Equals(Object user)
        {
            if (user == null)
                return false;
            else if (!user.GetType().Equals(this.GetType()))
                return false;
            else
                return (this.cn == ((ADGroup)user).cn);
        }
        /// <summary>
        /// When both sides are null the XOR is false, and the reference comparison then returns
        /// true.
        /// </summary>
        public static bool operator ==(ADGroup group1, ADGroup group2)
        {
            // group1 == null xor group2 == null (i.e. if only one is null)
            if ((object)group1 == null ^ (object)group2 == null)
                return false;
            else
                return (object)group1 == (object)group2 || (group1.cn == group2.cn);
        }
        public static bool operator !=(ADGroup group1, ADGroup group2)
        {
            return !(group1 == group2);
        }
        /// <summary>
        /// A non-ADGroup argument throws InvalidCastException. String.Compare is culture-sensitive
        /// and case-sensitive, and a null cn sorts first.
        /// </summary>
        public override int CompareTo(Object obj)
        {
            ADGroup u = (ADGroup)obj;
            return String.Compare(this.cn, u.cn);

        }
        /// <summary>
        /// An empty proxyAddresses yields one empty element, and the result is not cached.
        /// </summary>
        public override string[] GetProxyAddresseList()
        {
            return proxyAddresses.Split(';');
        }
        public string[] GetManagedObjects_DistinguishedName()
        {
            if (_managedObjects_DistinguishedName == null)
            {

                // Empty entries are kept here, and GetManagedObjects_CommonName removes them.
                _managedObjects_DistinguishedName = managedObjects.Split(';');
            }
            return _managedObjects_DistinguishedName;
        }
        public override string GetCustomDisplayName()
        {
            string displayName;
            if (!String.IsNullOrEmpty(this.displayName))
                displayName = this.displayName + " (" + cn + ")";
            else
                displayName = cn;
            return displayName;
        }
        public string[] GetManagedObjects_CommonName()
        {
            if (_managedObjects_CommonName == null)
            {
                _managedObjects_CommonName =
                        GetManagedObjects_DistinguishedName()
                        .Where(obj => !String.IsNullOrEmpty(obj))
                        .Select(obj => GetCNfromDN(obj))
                        .ToArray();
            }
            return _managedObjects_CommonName;
        }
        public string[] GetMembers_DistinguishedName()
        {
            if (_members_DistinguishedName == null)
            {
                // Empty entries are dropped, so an empty member string gives an empty array.
                _members_DistinguishedName = member.Split(';').Where(s => s.Length > 0).ToArray();
            }
            return _members_DistinguishedName;
        }
        /// <summary>
        /// Takes the text between the first three characters and the first comma, so
        /// "CN=Ann,OU=Staff,DC=x" gives "Ann". A DN without a comma makes the length negative and
        /// Substring throws.
        /// </summary>
        public string[] GetMembers_commonName()
        {
            return GetMembers_DistinguishedName().Select(s => s.Substring(3, s.IndexOf(",", StringComparison.InvariantCultureIgnoreCase) - 3)).ToArray();
        }
        /// <summary>
        /// The same DN list goes to four separate lookups, and the results are concatenated as
        /// users, then groups, contacts and computers.
        /// </summary>
        public ADObject[] GetMembers()
        {
            ADUser[] userMembers = ADUser.GetUsers(GetMembers_DistinguishedName()) ?? new ADUser[0];
            ADGroup[] groupMembers = ADGroup.GetGroups(GetMembers_DistinguishedName()) ?? new ADGroup[0];
            ADContact[] contactMembers = ADContact.GetContacts(GetMembers_DistinguishedName()) ?? new ADContact[0];
            ADComputer[] computerMembers = ADComputer.getComputers(GetMembers_DistinguishedName()) ?? new ADComputer[0];

            ADObject[] members = userMembers.Cast<ADObject>().Concat(groupMembers.Cast<ADObject>()).Concat(contactMembers.Cast<ADObject>()).Concat(computerMembers.Cast<ADObject>()).ToArray();
            return members;
        }
        public override string[] GetMemberOf_CommonName()
        {
            if (_memberOf_CommonName == null)
            {
                _memberOf_CommonName = GetMemberOf_DistinguishedName().Select(san => GetCNfromDN(san)).ToArray();
            }
            return _memberOf_CommonName;
        }
        /// <summary>
        /// A null or empty memberOf gives an empty array instead of one empty element.
        /// </summary>
        public override string[] GetMemberOf_DistinguishedName()
        {
            if (_memberOf_DistinguishedName == null)
            {
                if (string.IsNullOrEmpty(memberOf))
                    _memberOf_DistinguishedName = new string[0];
                else
                    _memberOf_DistinguishedName = memberOf.Split(';');
            }
            return _memberOf_DistinguishedName;
        }
        /// <summary>
        /// Queries the directory for groups whose member attribute holds this DN, so it reflects
        /// the directory rather than the cached memberOf string.
        /// </summary>
        public override ADGroup[] GetMemberOf()
        {
            string filter = "(&(ObjectCategory=Group)(member="
                    + EscapeLdapFilterValue(distinguishedName)
                    + "))";

            return GetGroupsFromFilter(filter);
        }
        #endregion
        #region "ISerializable"

        // Deserialization constructor.
        public ADGroup(SerializationInfo info, StreamingContext ctxt)
        {
            PropertyInfo[] props = typeof(ADGroup).GetProperties();
            foreach (PropertyInfo prop in props)
            {
                try
                {
                    // Every non-DateTime property is read as a string, so a property of another
                    // type would not round-trip through this constructor.
                    if (prop.PropertyType.FullName == "System.DateTime")
                        prop.SetValue(this, (DateTime)info.GetValue(prop.Name, typeof(DateTime)), null);
                    else
                        prop.SetValue(this, (String)info.GetValue(prop.Name, typeof(String)), null);
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }

        // Serialization function.
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            PropertyInfo[] props = typeof(ADGroup).GetProperties();
            foreach (PropertyInfo prop in props)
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

        /// <summary>
        /// A null argument throws NullReferenceException.
        /// </summary>
        public bool Equals(ADGroup other)
        {
            // This overload uses distinguishedName, while Equals(object), == and GetHashCode use
            // cn.
            return distinguishedName == other.distinguishedName;
        }

        /// <summary>
        /// Hashes cn, to match Equals(object) and ==; a null cn hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return cn == null ? 0 : cn.GetHashCode();
        }
    }
}
