/*
 * Provides stateless Active Directory helpers: reading one raw attribute of a UserPrincipal
 * through its DirectoryEntry, running LDAP searches whose results are copied into a list, turning
 * a principal's SID into an NTAccount name, and reading or setting single bits of an int through
 * its binary string. A separate routine replaces accented Latin letters with plain ASCII ones and
 * spaces with underscores. No method depends on another being called first. SetBitValue and
 * GetBitValue both build on GetBinaryFromDecimal, whose last char is bit 0.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Galnelor.ValneLix.Domain.ActiveDirectory
{
    public static class ADUtils
    {
        #region SEARCHER

        #region DESCRIPTION
        // 
        // This class holds useful Active Directory-related functions for searching, 
        // fetching properties
        //
        #endregion

        // Function to return specific property from UserPrincipal
        public static string GetPropertyFromUserPrincipal(UserPrincipal user, string PropertyToGet)
        {
            // The underlying DirectoryEntry exposes raw LDAP attributes that UserPrincipal has no
            // properties for. An attribute the entry lacks yields string.Empty. A multi-valued
            // attribute returns an array from Value, so only single-valued attributes give
            // readable text.
            DirectoryEntry directoryEntry = user.GetUnderlyingObject() as DirectoryEntry;

            // Return what is fetched from user's properties
            return directoryEntry.Properties.Contains(PropertyToGet) ? directoryEntry.Properties[PropertyToGet].Value.ToString() : string.Empty;
       }


        public static List<SearchResult> SearchActiveDirectory(string searchRootDN, SearchScope scope, string searchFilter, string propertiesToLoad)
        {
            // Split given properties-string
            char[] delimiters = new char[] { ',', ';' };
            // RemoveEmptyEntries drops blanks, as in "cn,,mail". An empty string gives an empty
            // array, and DirectorySearcher then loads all attributes.
            string[] propertiesToLoadArr = propertiesToLoad.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

            // Create Directory entry
            using (DirectoryEntry directoryEntry = (string.IsNullOrEmpty(searchRootDN)) ? new DirectoryEntry() : new DirectoryEntry("LDAP://" + searchRootDN))
            {
                // The using blocks dispose the collection, searcher and entry in reverse order
                // once the list is returned, and also if FindAll throws.
                using (DirectorySearcher searcher = new DirectorySearcher(directoryEntry, searchFilter, propertiesToLoadArr, scope))
                // Find all with given filter
                using (SearchResultCollection src = searcher.FindAll())
                {
                    // Create a list for the return
                    List<SearchResult> tempResults = new List<SearchResult>();

                    // Add SearchResult to list
                    foreach (SearchResult sr in src)
                    {
                        // Copying into a List gives callers an ordinary collection that outlives
                        // the SearchResultCollection, which is disposed on return. The list keeps
                        // the enumeration order.
                        tempResults.Add(sr);
                    }

                    // Return list with SearchResults
                    return tempResults;
                }

            }
        }

        /// <summary>
        /// Works like the DN overload, but always binds with an empty path, so only the filter and
        /// scope narrow the search.
        /// </summary>
        public static List<SearchResult> SearchActiveDirectory(SearchScope scope, string searchFilter, string propertiesToLoad)
        {
            // Split given properties-string
            char[] delimiters = new char[] { ',', ';' };
            string[] propertiesToLoadArr = propertiesToLoad.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

            // Create Directory entry - whole domain/forest
            using (DirectoryEntry directoryEntry = new DirectoryEntry(""))
            {
                using (DirectorySearcher searcher = new DirectorySearcher(directoryEntry, searchFilter, propertiesToLoadArr, scope))
                // Find all with given filter
                using (SearchResultCollection src = searcher.FindAll())
                {
                    // Create a list for the return
                    List<SearchResult> tempResults = new List<SearchResult>();

                    // Add SearchResult to list
                    foreach (SearchResult sr in src)
                    {
                        tempResults.Add(sr);
                    }

                    // Return list with SearchResults
                    return tempResults;
                }

            }
        }

        #endregion

        #region GET ADDITIONAL INFO

        public static string GetNetBiosNameForPrincipal(Principal principal)
        {
            // Translate resolves the SID into DOMAIN\name form. It throws
            // IdentityNotMappedException when the SID can't be mapped.
            return principal.Sid.Translate(typeof(NTAccount)).ToString();
        }


        #endregion

        #region MANIPULATE BYTE(S) 

        /// <summary>
        /// Returns the base-2 digits, most significant first, left-padded with '0' to 31 chars; for
        /// example, 5 gives 28 zeros then "101". A negative number already has 32 chars in
        /// two's-complement form, so PadLeft adds nothing.
        /// </summary>
        public static char[] GetBinaryFromDecimal(int decimalNumber)
        {
            // Convert decimalNumber to count bits
            string countFlags = Convert.ToString(decimalNumber, 2);

            //Convert mask value into bool array
            return countFlags.PadLeft(31, '0').ToCharArray();
        }

        /// <summary>
        /// Indexes from the end so that bit 0 is the last char: SetBitValue(5, 1, true) turns
        /// "...101" into "...111" and returns 7. For non-negative input only bits 0 to 30 exist,
        /// and a larger bit index throws IndexOutOfRangeException.
        /// </summary>
        public static int SetBitValue(int decimalNumber, int bit, bool value)
        {
            // Get chars from binary value
            char[] cArr = GetBinaryFromDecimal(decimalNumber);

            // Setting that bit
            cArr[cArr.Length - 1 - bit] = Convert.ToInt32(value).ToString()[0];

            // Create new stringbuilder for String.Join
            StringBuilder sb = new StringBuilder();

            // Making sure we're looping and saving to a string
            foreach (char c in cArr)
            {
                // The rebuilt string is parsed back in base 2, where the leading zeros are
                // harmless.
                sb.Append(c.ToString());
            }

            // Return 
            return Convert.ToInt32(sb.ToString(), 2);
        }

        /// <summary>
        /// Uses the same end-relative indexing: for 5 ("...101"), bits 0 and 2 return true and bit
        /// 1 returns false.
        /// </summary>
        public static bool GetBitValue(int decimalNumber, int bit)
        {
            // Get chars from binary value
            char[] cArr = GetBinaryFromDecimal(decimalNumber);

            // Get value on given bit
            int val = Convert.ToInt32(cArr[cArr.Length - 1 - bit].ToString());

            return Convert.ToBoolean(val);

        }

        #endregion

        /// <summary>
        /// Applies a fixed table of single Replace calls, then turns spaces into underscores; for
        /// example, "Café Ærø" becomes "Cafe_Aro". Letters outside the table, such as 'Œ', pass
        /// through unchanged, and a null input throws at the first Replace.
        /// </summary>
        public static string ReplaceUnvalidCharacters(string input)
        {
            string localString = input;
            localString = localString.Replace('À', 'A');
            localString = localString.Replace('à', 'a');
            localString = localString.Replace('Á', 'A');
            localString = localString.Replace('á', 'a');
            localString = localString.Replace('Â', 'A');
            localString = localString.Replace('â', 'a');
            localString = localString.Replace('Ã', 'A');
            localString = localString.Replace('ã', 'a');
            localString = localString.Replace('Ä', 'A');
            localString = localString.Replace('ä', 'a');
            localString = localString.Replace('Å', 'A');
            localString = localString.Replace('å', 'a');
            // Æ and æ shrink to one letter, unlike ß below, which becomes two.
            localString = localString.Replace('Æ', 'A');
            localString = localString.Replace('æ', 'a');
            localString = localString.Replace('Ç', 'C');
            localString = localString.Replace('ç', 'c');
            localString = localString.Replace('È', 'E');
            localString = localString.Replace('è', 'e');
            localString = localString.Replace('É', 'E');
            localString = localString.Replace('é', 'e');
            localString = localString.Replace('Ê', 'E');
            localString = localString.Replace('ê', 'e');
            localString = localString.Replace('Ë', 'E');
            localString = localString.Replace('ë', 'e');
            localString = localString.Replace('Ì', 'I');
            localString = localString.Replace('ì', 'i');
            localString = localString.Replace('Í', 'I');
            localString = localString.Replace('í', 'i');
            localString = localString.Replace('Î', 'I');
            localString = localString.Replace('î', 'i');
            localString = localString.Replace('Ï', 'I');
            localString = localString.Replace('ï', 'i');
            localString = localString.Replace('Đ', 'D');
            localString = localString.Replace('đ', 'd');
            localString = localString.Replace('Ñ', 'N');
            localString = localString.Replace('ñ', 'n');
            localString = localString.Replace('Ò', 'O');
            localString = localString.Replace('ò', 'o');
            localString = localString.Replace('Ó', 'O');
            localString = localString.Replace('ó', 'o');
            localString = localString.Replace('Ô', 'O');
            localString = localString.Replace('ô', 'o');
            localString = localString.Replace('Õ', 'O');
            localString = localString.Replace('õ', 'o');
            localString = localString.Replace('Ö', 'O');
            localString = localString.Replace('ö', 'o');
            localString = localString.Replace('Ø', 'O');
            localString = localString.Replace('ø', 'o');
            localString = localString.Replace('Ù', 'U');
            localString = localString.Replace('ù', 'u');
            localString = localString.Replace('Ú', 'U');
            localString = localString.Replace('ú', 'u');
            localString = localString.Replace('Û', 'U');
            localString = localString.Replace('û', 'u');
            localString = localString.Replace('Ü', 'U');
            localString = localString.Replace('ü', 'u');
            localString = localString.Replace('Ý', 'Y');
            localString = localString.Replace('ý', 'y');
            localString = localString.Replace('ÿ', 'y');
            localString = localString.Replace('Þ', 'P');
            localString = localString.Replace('þ', 'p');
            // The string overload is needed here because ß expands to "ss", which a char-for-char
            // Replace cannot do.
            localString = localString.Replace("ß", "ss");
            // Only the space character is replaced; tabs and other whitespace are kept.
            localString = localString.Replace(' ', '_');
            return localString;
        }
    }
}
