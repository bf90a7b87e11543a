/*
 * Holds one page of a license listing read from JSON, together with its paging tokens and counts.
 * A caller parses a page with the JSON constructor and can fold later pages in with Merge, which
 * appends their licenses and takes over their tokens and counts. MoreToFollow is derived only from
 * SinceModifiedToken.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Apple.Vpp
{
    public class VppLicenseList
    {
        public string BatchToken { get; private set; }

        public string SinceModifiedToken { get; private set; }

        public int TotalCount { get; private set; }

        public int TotalBatchCount { get; private set; }

        public VppLicense[] Licenses { get; private set; }

        /// <summary>
        /// Starts with an empty array, so Licenses is not null even when the JSON has no "licenses"
        /// key. Both tokens start as null.
        /// </summary>
        internal VppLicenseList()
        {
            Licenses = new VppLicense[] { };

            BatchToken = null;
            SinceModifiedToken = null;
        }

        internal VppLicenseList(string json) : this()
        {
            var jsonObject = JObject.Parse(json);
            JToken jToken;

            if ((jToken = jsonObject["batchToken"]) != null)
            {
                BatchToken = (string)jToken;
            }

            if ((jToken = jsonObject["sinceModifiedToken"]) != null)
            {
                SinceModifiedToken = (string)jToken;
            }

            if ((jToken = jsonObject["totalCount"]) != null)
            {
                TotalCount = (int)jToken;
            }

            if ((jToken = jsonObject["totalBatchCount"]) != null)
            {
                TotalBatchCount = (int)jToken;
            }

            jToken = jsonObject["licenses"];
            // A "licenses" value that is not an array is ignored and leaves the empty array. Each
            // element is cast to JObject, and VppLicense unwraps any nested "license" key it
            // holds.
            if (jToken != null && jToken is JArray)
            {
                var licenseList = (JArray)jToken;
                var licenses = new List<VppLicense>();
                foreach (JObject licenseObject in licenseList)
                {
                    licenses.Add(new VppLicense(licenseObject));
                }
                Licenses = licenses.ToArray();
            }
        }

        public bool MoreToFollow
        {
            // Returns true until a page carrying a non-empty SinceModifiedToken has been parsed or
            // merged in.
            get { return string.IsNullOrEmpty(SinceModifiedToken); }
        }

        /// <summary>
        /// Appends the other page's licenses after the current ones, in order and without removing
        /// duplicates. Tokens and counts are replaced by the other page's values, not summed. For
        /// example, 3 licenses merged with a page of 2 whose TotalCount is 5 gives 5 licenses and
        /// TotalCount 5.
        /// </summary>
        public void Merge(VppLicenseList vppLicenseList)
        {

            var licenses = new List<VppLicense>(Licenses);

            foreach (var license in vppLicenseList.Licenses)
            {
                licenses.Add(license);
            }

            Licenses = licenses.ToArray();
            BatchToken = vppLicenseList.BatchToken;
            SinceModifiedToken = vppLicenseList.SinceModifiedToken;
            TotalCount = vppLicenseList.TotalCount;
            TotalBatchCount = vppLicenseList.TotalBatchCount;
        }

    }
}
