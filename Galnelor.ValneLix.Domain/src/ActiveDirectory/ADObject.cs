/*
 * Provides an abstract base for directory entries that exposes their common attributes as
 * properties. Its static helpers query the directory through ADUtils.SearchActiveDirectory, using
 * LDAP filters built from escaped input. Name lookups match either cn or sAMAccountName.
 * GetADObjects merges the users, groups and computers found for one ID list and sorts them by
 * ToString. Equality and hashing both rest on distinguishedName, so it must be set before objects
 * are compared or stored in hashed collections.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Galnelor.ValneLix.Domain.ActiveDirectory
{
    public abstract class ADObject : IComparable, IEquatable<ADObject>
    {
        #region Properties supported by all AD objects
        public abstract string cn { get; set; }
        public abstract string description { get; set; }
        public abstract string displayName { get; set; }
        public abstract string distinguishedName { get; set; }
        public abstract string extensionAttribute1 { get; set; }
        public abstract string extensionAttribute10 { get; set; }
        public abstract string extensionAttribute11 { get; set; }
        public abstract string extensionAttribute12 { get; set; }
        public abstract string extensionAttribute13 { get; set; }
        public abstract string extensionAttribute14 { get; set; }
        public abstract string extensionAttribute15 { get; set; }
        public abstract string extensionAttribute2 { get; set; }
        public abstract string extensionAttribute3 { get; set; }
        public abstract string extensionAttribute4 { get; set; }
        public abstract string extensionAttribute5 { get; set; }
        public abstract string extensionAttribute6 { get; set; }
        public abstract string extensionAttribute7 { get; set; }
        public abstract string extensionAttribute8 { get; set; }
        public abstract string extensionAttribute9 { get; set; }
        public abstract string mail { get; set; }
        public abstract string memberOf { get; set; }
        public abstract string proxyAddresses { get; set; }
        public abstract string sAMAccountName { get; set; }
        public abstract DateTime whenCreated { get; set; }
        public abstract string objectSid { get; set; }
        #endregion

        #region Methods supported by all AD objects

        public abstract string GetCustomDisplayName();

        public abstract string[] GetMemberOf_DistinguishedName();

        public abstract string[] GetMemberOf_CommonName();

        public abstract string[] GetProxyAddresseList();

        public abstract int CompareTo(object obj);



        #endregion

        #region STATIC METHODS

        public abstract ADGroup[] GetMemberOf();
        public static Boolean ExistsInAD(string CN)
        {
            // A "DOMAIN\name" value is cut to the part after the first backslash, so "CORP\jan" is
            // searched as "jan"; with more backslashes only the second segment is kept.
            if (CN.Contains("\\")) CN = CN.Split('\\')[1];

            // Escaping makes the filter match special characters literally, so "a*b" becomes
            // "a\2ab" and is not treated as a wildcard.
            string escapedCN = EscapeLdapFilterValue(CN);
            string filter = "(|(cn=" + escapedCN + ")(samAccountName=" + escapedCN + "))";
            // The search starts from an empty root path, covers the whole subtree and loads only
            // cn; just the count of hits is used.
            List<SearchResult> results = ADUtils.SearchActiveDirectory("", SearchScope.Subtree, filter, "cn");

            if (results.Count > 0)
                return true;
            else return false;

        }

        public static Boolean MailExistsInAD(string mail)
        {
            // The escaped address must match the mail attribute exactly, and a hit anywhere in the
            // subtree counts.
            string filter = "(mail=" + EscapeLdapFilterValue(mail) + ")";
            List<SearchResult> results = ADUtils.SearchActiveDirectory("", SearchScope.Subtree, filter, "cn");

            if (results.Count > 0)
                return true;
            else return false;

        }

        public static string GetDNfromSAMAccountName(string sAMAccountName)
        {
            // Input that already looks like a DN (starts with "CN=" and contains ",DC=", in any
            // case) is returned unchanged without a query.
            if (sAMAccountName.ToUpper().StartsWith("CN=") && sAMAccountName.ToUpper().IndexOf(",DC=") != -1)
                return sAMAccountName;
            else
            {
                string escapedName = EscapeLdapFilterValue(sAMAccountName);
                string filter = "(|(SamAccountName=" + escapedName + ")(cn=" + escapedName + "))";
                List<SearchResult> results = ADUtils.SearchActiveDirectory("", SearchScope.Subtree, filter, "distinguishedName");

                // The first result's DN is returned; when several entries match on cn or
                // sAMAccountName, the search's result order decides which one.
                foreach (SearchResult result in results)
                {

                    return result.Properties["distinguishedName"][0].ToString();
                }

                // No match yields an empty string, not null.
                return "";
            }
        }

        public static string GetCNfromDN(string distinguishedName)
        {
            // The CN is read up to the first unescaped comma. For "CN=Jan,OU=Staff,DC=x", begin is 3 and
            // eind is 6, which gives "Jan".
            int begin = distinguishedName.IndexOf("CN=") + 3;
            int eind = distinguishedName.IndexOf(',', begin);
            // An escaped comma, as in "CN=Doe\, Jan,OU=x", moves the end to the next comma, which
            // gives "Doe\, Jan". If no comma follows, eind is -1 and Substring throws
            // ArgumentOutOfRangeException.
            while (eind > begin && distinguishedName[eind - 1] == '\\')
                eind = distinguishedName.IndexOf(',', eind + 1);
            return distinguishedName.Substring(begin, eind - begin);
        }

        public static string GenerateDN(string CN, string OU)
        {
            // Neither part is escaped or checked. OU must be the full parent path, so "Jan" with
            // "OU=Staff,DC=x" gives "CN=Jan,OU=Staff,DC=x".
            return "CN=" + CN + "," + OU;
        }


        /// <summary>
        /// Get any mixed list of ADObjects
        /// </summary>
        /// <param name="IDs"></param>
        /// <returns></returns>
        public static ADObject[] GetADObjects(string[] IDs)
        {
            // An empty ID list returns at once, without any directory queries.
            if (IDs.Length == 0) return new ADObject[0];
            else
            {

                ADUser[] lstADUser = ADUser.GetUsers(IDs);
                ADGroup[] lstADGroups = ADGroup.GetGroups(IDs);
                ADComputer[] lstADComputer = ADComputer.getComputers(IDs);

                // Results from the three lookups are concatenated without removing duplicates,
                // then ordered by each subclass's ToString text.
                ADObject[] ADObjList = lstADUser.Cast<ADObject>().Concat(lstADGroups.Cast<ADObject>()).Concat(lstADComputer.Cast<ADObject>()).OrderBy((o) => o.ToString()).ToArray();

                return ADObjList;
            }
        }

        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return null;
            // Backslashes are replaced first, so the backslashes added by the later replacements
            // are not escaped a second time. A null value stays null.
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        #endregion

        #region Equals_GetHashCode_CompareTo
        public bool Equals(ADObject other)
        {
            // Two objects are equal when their DN strings match exactly, with case counting. A
            // null argument throws NullReferenceException.
            return other.distinguishedName == this.distinguishedName;
        }
        public override int GetHashCode()
        {
            // The hash comes from the same DN as Equals, so equal objects hash alike. A null DN
            // throws.
            return distinguishedName.GetHashCode();

        }
        #endregion
    }
}
