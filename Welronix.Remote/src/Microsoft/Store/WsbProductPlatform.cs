/*
 * Parses one platform entry into a name, an architecture flag set and two Version values. Product
 * details and package details both use it, passing each element of their platform arrays to the
 * JObject constructor. Missing keys leave the defaults set by the private constructor: an empty
 * name, Unknown architectures and Version 0.0.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbProductPlatform
    {
        public WsbProductArchitectures Architectures { get; private set; }
        public string PlatformName { get; private set; }
        public Version MinVersion { get; private set; }
        public Version MaxTestedVersion { get; private set; }

        private WsbProductPlatform() {
            Architectures = WsbProductArchitectures.Unknown;
            PlatformName = "";
            MinVersion = new Version();
            MaxTestedVersion = new Version();
        }

        internal WsbProductPlatform(JObject jsonObject)
            : this()
        {
            #region SCHEMA
            /*
                "platformName" : "Windows.Universal",
                "architectures" : [ "x86", "x64" ],
                "minVersion" : 
                {
                    "major" : 10,
                    "minor" : 0,
                    "build" : 10240,
                    "revision" : 0
                },
                "maxTestedVersion" : 
                {
                    "major" : 10,
                    "minor" : 0,
                    "build" : 10240,
                    "revision" : 0
                }
            */
            #endregion
            PlatformName = (string)jsonObject["platformName"] ?? "";

            JToken node = jsonObject["architectures"]; JToken child = node;
            // Same mapping as in package details: each exact lowercase name ORs its flag in, and
            // other names are ignored.
            if (node != null && child is JArray)
            {
                foreach (JToken token in (JArray)child)
                {
                    switch ((string)token)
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
            // All four members are read with int casts, so each must be present and numeric;
            // {10,0,10240,0} gives Version 10.0.10240.0. A negative component makes the Version
            // constructor throw ArgumentOutOfRangeException.
            node = jsonObject["minVersion"]; child = node;
            if (node != null && child is JObject)
            {
                JObject minVersion = (JObject)child;
                int major = (int)minVersion["major"];
                int minor = (int)minVersion["minor"];
                int build = (int)minVersion["build"];
                int revision = (int)minVersion["revision"];

                MinVersion = new Version(major, minor, build, revision);
            }
            // Built the same way as MinVersion and left at 0.0 when absent; the two versions are
            // not compared with each other.
            node = jsonObject["maxTestedVersion"]; child = node;
            if (node != null && child is JObject)
            {
                JObject maxTestedVersion = (JObject)child;
                int major = (int)maxTestedVersion["major"];
                int minor = (int)maxTestedVersion["minor"];
                int build = (int)maxTestedVersion["build"];
                int revision = (int)maxTestedVersion["revision"];

                MaxTestedVersion = new Version(major, minor, build, revision);
            }
        }
    }
}
