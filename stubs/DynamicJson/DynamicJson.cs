// Stand-in for Codeplex.Data.DynamicJson (not served): the members Welronix.Remote calls. Parse reads
// the text with Newtonsoft.Json; an object or array is handed back as a DynamicJson whose members are
// read by name (wdata.location.lat), and a leaf value comes back as a plain .NET value.
using System;
using System.Dynamic;
using Newtonsoft.Json.Linq;

namespace Codeplex.Data
{
    public class DynamicJson : DynamicObject
    {
        private readonly JToken token;

        private DynamicJson(JToken token)
        {
            this.token = token;
        }

        public static dynamic Parse(string json)
        {
            return ToValue(JToken.Parse(json));
        }

        /// <summary>
        /// True when this object has a member of that name.
        /// </summary>
        public bool IsDefined(string name)
        {
            JObject o = token as JObject;
            return o != null && o.Property(name) != null;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            JObject o = token as JObject;
            JToken member = o != null ? o[binder.Name] : null;
            result = member != null ? ToValue(member) : null;
            return member != null;
        }

        private static object ToValue(JToken t)
        {
            JValue v = t as JValue;
            return v != null ? v.Value : new DynamicJson(t);
        }
    }
}
