/*
 * Parses one package entry of a package response. It recurses into frameworkDependencyPackages, so
 * each dependency is itself a full WsbProductPackageDetails with its own dependencies.
 * Architecture names are folded into a flag value and the package format into an enum;
 * unrecognized names add no flag and leave the format at Unknown. Platforms become
 * WsbProductPlatform objects. Scalar strings default to empty, while Location, FileSize and
 * PackageRank are assigned only when their keys are present.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbProductPackageDetails
    {
        public string ContentId { get; private set; }
        public string PackageId { get; private set; }
        public string Location { get; private set; }
        public string PackageFullName { get; private set; }
        public string PackageIdentityName { get; private set; }
        public long FileSize { get; private set; }
        public int PackageRank { get; private set; }
        public WsbProductArchitectures Architectures { get; private set; }
        public WsbProductPackageFormat PackageFormat { get; private set; }
        public WsbProductPlatform[] Platforms { get; private set; }
        public WsbProductPackageDetails[] DependencyPackages { get; private set; }

        /// <summary>
        /// Arrays start empty and both enums at Unknown. Location is not set here, so it stays null
        /// when the JSON has no location key.
        /// </summary>
        internal WsbProductPackageDetails()
        {
            Architectures = WsbProductArchitectures.Unknown;
            PackageFormat = WsbProductPackageFormat.Unknown;
            Platforms = new WsbProductPlatform[0];
            DependencyPackages = new WsbProductPackageDetails[0];
        }

        internal WsbProductPackageDetails(string json)
            : this(JObject.Parse(json))
        {
        }

        /// <summary>
        /// Takes one JSON object. The string constructor parses text into it, while the package set
        /// parser and this constructor's own recursion pass objects directly.
        /// </summary>
        internal WsbProductPackageDetails(JObject jsonObject)
            : this()
        {
            #region SCHEMA
            /*
                "contentId":"764e7e7f-cb77-4e8b-b203-9facf2d6185a<AppID=__.f0e94a32-f4c0-47bf-8b88-f1c480475266>",
                "packageId":"764e7e7f-cb77-4e8b-b203-9facf2d6185a<AppID=__.f0e94a32-f4c0-47bf-8b88-f1c480475266>?packageRank=100&arch=x86",
                "location":"http://download.microsoft.com/download/d/d/c/ddcd7189-53e4-4f41-aa51-42b0c38a42ae/Insider_10240_x86_ENU.appx",
                "packageFullName":"Microsoft.WindowsInsiderPreview_10.0.10240.0_x86__8wekyb3d8bbwe",
                "packageIdentityName":"Microsoft.WindowsInsiderPreview",
                "fileSize":0,
                "architectures":["x86"],
                "packageFormat":"appx",
                "platforms":
                [
                  {
                    "platformName":"Windows.Universal",
                    "architectures":["x86"],
                    "minVersion":{"major":10,"minor":0,"build":10240,"revision":0},
                    "maxTestedVersion":{"major":10,"minor":0,"build":10240,"revision":0}
                  }
                ],
                "packageRank":100,
                "frameworkDependencyPackages":
                [
                  {
                    "contentId":null,
                    "packageId":null,
                    "location":null,
                    "packageFullName":"Microsoft.NET.CoreRuntime.1.1_1.1.22614.1_x86__8wekyb3d8bbwe",
                    "packageIdentityName":"Microsoft.NET.CoreRuntime.1.1",
                    "fileSize":31000000,
                    "architectures":["x86"],
                    "packageFormat":"appx",
                    "platforms":
                    [
                      {
                        "platformName":"Windows.Universal",
                        "architectures":["x86"],
                        "minVersion":{"major":10,"minor":0,"build":0,"revision":0},
                        "maxTestedVersion":{"major":10,"minor":0,"build":0,"revision":0}
                      }
                    ],
                    "packageRank":0,
                    "frameworkDependencyPackages":[]
                  },
                  {
                    "contentId":null,
                    "packageId":null,
                    "location":"https://bsfiles.microsoft.com/fileset/764e7e7f-cb77-4e8b-b203-9facf2d6185a/Microsoft.VCLibs.x86.12.00.appx<AppID=__.f0e94a32-f4c0-47bf-8b88-f1c480475266>?packageRank=0&arch=x86",
                    "packageFullName":"Microsoft.VCLibs.140.00_14.0.22605.1_x86__8wekyb3d8bbwe",
                    "packageIdentityName":"Microsoft.VCLibs.140.00",
                    "fileSize":8535000,
                    "architectures":["x86"],
                    "packageFormat":"appx",
                    "platforms":
                    [
                      {
                        "platformName":"Windows.Universal",
                        "architectures":["x86"],
                        "minVersion":{"major":10,"minor":0,"build":10240,"revision":0},
                        "maxTestedVersion":{"major":10,"minor":0,"build":10240,"revision":0}
                      }
                    ],
                    "packageRank":0,
                    "frameworkDependencyPackages":[]
                  }
                ]
            */
            #endregion

            #region DependencyPackages
            JToken token = jsonObject["frameworkDependencyPackages"], child = token;
            // Read only when it is an array. Each element is parsed by this same constructor, so
            // the nesting depth follows the JSON, and a non-object element makes the cast throw
            // InvalidCastException.
            if (token != null && child is JArray)
            {
                List<WsbProductPackageDetails> resultList = new List<WsbProductPackageDetails>();
                foreach (JToken childToken in (JArray)child)
                {
                    resultList.Add(new WsbProductPackageDetails((JObject)childToken));
                }
                DependencyPackages = resultList.ToArray();
            }
            #endregion

            #region Architectures
            token = jsonObject["architectures"]; child = token;
            if (token != null && child is JArray)
            {
                foreach (JToken childToken in (JArray)child)
                {
                    // Names match case-sensitively and each one ORs its flag in, so ["x86","x64"]
                    // yields Unknown | x86 | x64, while "X86" or "arm64" adds nothing.
                    switch ((string)childToken)
                    {
                        case "neutral":
                            this.Architectures |= WsbProductArchitectures.Neutral;
                            break;

                        case "x86":
                            this.Architectures |= WsbProductArchitectures.x86;
                            break;

                        case "x64":
                            this.Architectures |= WsbProductArchitectures.x64;
                            break;

                        case "arm":
                            this.Architectures |= WsbProductArchitectures.Arm;
                            break;
                    }
                }
            }
            #endregion

            #region PackageFormat
            token = jsonObject["packageFormat"];
            if (token != null)
            {
                // Only the exact strings appx, appxBundle and xap are recognized; a JSON null or
                // any other string keeps Unknown.
                switch ((string)token)
                {
                    case "appx":
                        this.PackageFormat = WsbProductPackageFormat.Appx;
                        break;

                    case "appxBundle":
                        this.PackageFormat = WsbProductPackageFormat.AppxBundle;
                        break;

                    case "xap":
                        this.PackageFormat = WsbProductPackageFormat.Xap;
                        break;
                }
            }
            #endregion

            #region Platforms
            token = jsonObject["platforms"]; child = token;
            if (token != null && child is JArray)
            {
                List<WsbProductPlatform> resultList = new List<WsbProductPlatform>();
                foreach (JToken childToken in (JArray)child)
                {
                    resultList.Add(new WsbProductPlatform((JObject)childToken));
                }
                Platforms = resultList.ToArray();
            }
            #endregion

            ContentId = (string)jsonObject["contentId"] ?? "";
            PackageId = (string)jsonObject["packageId"] ?? "";
            token = jsonObject["location"];
            // A JSON null location becomes an empty string, but an absent key leaves Location
            // null, unlike the other string properties.
            if (token != null)
            {
                this.Location = (string)token ?? "";
            }
            PackageFullName = (string)jsonObject["packageFullName"] ?? "";
            PackageIdentityName = (string)jsonObject["packageIdentityName"] ?? "";
            // Absent keys leave FileSize and PackageRank at 0. Present values go through
            // Json.NET's numeric casts, which throw when the value cannot convert to the target
            // type.
            token = jsonObject["fileSize"];
            if (token != null)
            {
                this.FileSize = (long)token;
            }
            token = jsonObject["packageRank"];
            if (token != null)
            {
                this.PackageRank = (int)token;
            }
        }
    }
}
