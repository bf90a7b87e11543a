/*
 * Parses a package set response into its id and a list of WsbProductPackageDetails, one per
 * element of productPackages. Each entry is built by that class's JObject constructor, including
 * its own dependency recursion.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbProductPackageSet
    {
        public string PackageSetId { get; private set; }
        public WsbProductPackageDetails[] ProductPackages { get; private set; }

        /// <summary>
        /// The package list starts empty, so it stays non-null when productPackages is absent or
        /// not an array.
        /// </summary>
        internal WsbProductPackageSet() {
            ProductPackages = new WsbProductPackageDetails[0];
        }

        /// <summary>
        /// Malformed JSON makes JObject.Parse throw here before any property is set.
        /// </summary>
        internal WsbProductPackageSet(string json) : this(JObject.Parse(json)) {
        }

        /// <summary>
        /// packageSetId defaults to an empty string when it is missing or null.
        /// </summary>
        internal WsbProductPackageSet(JObject jsonObject) : this()
        {
            #region SCHEMA
            /*
                "packageSetId" : "0388acbd-7096-40b4-ab32-276e495fd45c",
                "productPackages" : [
                    {
                        "packageId" : "string",
                        "location" : "http://example.org/cage/xbox.xap",
                        "packageFullName" : "Microsoft.HelloWorld",
                        "packageIdentityName" : "Microsoft.HelloWorld",
                        "fileSize" : 3315,
                        "packageFormat" : "appx",
                        "architectures" : [ "x86" ],
                        "platforms" : [
                            {
                                "platformName" : "Windows.Mobile",
                                "architectures" : [ "x86" ],
                                "minVersion":{
                                    "major":5,
                                    "minor":0,
                                    "build":1,
                                    "revision":3
                                },
                                "maxTestedVersion":{
                                    "major":5,
                                    "minor":10,
                                    "build":2,
                                    "revision":1
                                }
                            }
                        ],
                        "packageRank" : 10,
                        "frameworkDependencyPackages":[]
                    }
                ]
            */
            #endregion
            PackageSetId = (string)jsonObject["packageSetId"] ?? "";

            JToken token = jsonObject["productPackages"];
            JToken child = token;
            if (token != null && child is JArray)
            {
                JArray productPackages = (JArray)child;
                List<WsbProductPackageDetails> productPackageList = new List<WsbProductPackageDetails>();
                // The foreach casts each element to JObject, so a non-object element throws
                // InvalidCastException. Order is kept, so ProductPackages[i] matches the i-th JSON
                // entry.
                foreach (JObject details in productPackages)
                {
                    productPackageList.Add(new WsbProductPackageDetails(details));
                }
                ProductPackages = productPackageList.ToArray();
            }
        }
    }
}
