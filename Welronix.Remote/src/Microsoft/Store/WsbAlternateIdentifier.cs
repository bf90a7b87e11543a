/*
 * Builds an alternate identifier from a Newtonsoft JSON object: the "type" string selects the enum
 * member and the "value" string becomes Value. The private constructor runs first and sets the
 * defaults that parsing falls back on.
 */
using System;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbAlternateIdentifier
    {
        public WsbAlternateIdentifierType Type { get; private set; }
        public string Value { get; private set; }

        /// <summary>
        /// This is called only through this() in the JSON constructor, so every instance starts as
        /// Unknown with an empty value before parsing.
        /// </summary>
        private WsbAlternateIdentifier()
        {
            Type = WsbAlternateIdentifierType.Unknown;
            Value = "";
        }

        internal WsbAlternateIdentifier(Newtonsoft.Json.Linq.JObject jsonObject) : this()
        {
            // The JSON spelling "LegacyWindowsStoreProductId" maps to the member named
            // LegacyWindowStoreProductId.
            string type = (string)jsonObject["type"];
            if (type != null)
            {
                // Matching is exact and case-sensitive, so a missing or unlisted type leaves Type
                // at Unknown.
                switch (type)
                {
                    case "LegacyWindowsStoreProductId":
                        Type = WsbAlternateIdentifierType.LegacyWindowStoreProductId;
                        break;
                    case "LegacyWindowsPhoneProductId":
                        Type = WsbAlternateIdentifierType.LegacyWindowsPhoneProductId;
                        break;
                    case "RedirectToThresholdProductId":
                        Type = WsbAlternateIdentifierType.RedirectToThresholdProductId;
                        break;
                }
            }
            // A missing value becomes empty, so Value is never null.
            Value = (string)jsonObject["value"] ?? "";

        }
    }
}
