/*
 * Represents a VPP user parsed from JSON in which the fields may sit at the top level or inside a
 * "user" object, with licenses built from a nested array. The public constructors do the parsing.
 * The protected ones give derived types an empty default or a copy of an existing user.
 * AsLicensedUser passes this instance to VppLicensedUser.FromUser.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welronix.Remote.Apple.Vpp
{
    public class VppUser
    {
        public long UserId { get; private set; }
        public string ClientUserId { get; private set; }
        public string Email { get; private set; }
        public string StoreIdHash { get; private set; }
        public string InviteCode { get; private set; }
        public string InviteUrl { get; private set; }
        public VppUserStatus Status { get; private set; }
        public VppLicense[] Licenses { get; private set; }

        /// <summary>
        /// Status starts at None and Licenses as a zero-length array, so callers get an empty array
        /// instead of null when the JSON has no licenses.
        /// </summary>
        protected VppUser()
        {
            Status = VppUserStatus.None;
            Licenses = new VppLicense[0];
        }

        /// <summary>
        /// Licenses is assigned by reference, so the copy and the source share one array.
        /// </summary>
        protected VppUser(VppUser vppUser)
        {
            UserId = vppUser.UserId;
            ClientUserId = vppUser.ClientUserId;
            Email = vppUser.Email;
            StoreIdHash = vppUser.StoreIdHash;
            InviteCode = vppUser.InviteCode;
            InviteUrl = vppUser.InviteUrl;
            Status = vppUser.Status;
            Licenses = vppUser.Licenses;
        }

        public VppUser(string json)
            : this(JObject.Parse(json))
        {

        }

        public VppUser(JObject jsonObject)
            : this()
        {
            // When a "user" key exists, every field is read from that nested object instead of the
            // top level; a "user" value that is not a JSON object makes the cast throw.
            JToken jsonToken = jsonObject["user"];
            if (jsonToken != null)
            {
                jsonObject = (JObject)jsonToken;
            }
            if ((jsonToken = jsonObject["userId"]) != null)
            {
                // The explicit long conversion accepts a JSON number or a numeric string and
                // throws on other text.
                UserId = (long)jsonToken;
            }
            if ((jsonToken = jsonObject["clientUserIdStr"]) != null)
            {
                ClientUserId = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["email"]) != null)
            {
                Email = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["itsIdHash"]) != null)
            {
                StoreIdHash = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["inviteUrl"]) != null)
            {
                InviteUrl = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["inviteCode"]) != null)
            {
                InviteCode = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["status"]) != null)
            {
                string strVal = (string)jsonToken;
                VppUserStatus result;
                // Enum.TryParse matches member names case-sensitively and also accepts numeric
                // strings; an empty or unmatched value leaves Status at None.
                if (!string.IsNullOrEmpty(strVal) && Enum.TryParse<VppUserStatus>(strVal, out result)) 
                {
                    Status = result;
                }
            }
            // A non-array value is ignored, and an empty array keeps the zero-length default.
            // Elements that are not objects are skipped, so [{…}, "x"] yields one license.
            if ((jsonToken = jsonObject["licenses"]) != null && jsonToken is JArray)
            {
                JArray jArr = (JArray)jsonToken;
                if (jArr.Count > 0)
                {
                    List<VppLicense> licenses = new List<VppLicense>();
                    foreach (JToken token in jArr)
                    {
                        if (token is JObject)
                        {
                            licenses.Add(new VppLicense((JObject)token));
                        }
                    }
                    Licenses = licenses.ToArray();
                }
            }
        }

        /// <summary>
        /// Uses a null session.
        /// </summary>
        public VppLicensedUser AsLicensedUser()
        {
            return AsLicensedUser(null);
        }

        public VppLicensedUser AsLicensedUser(VppSession vppSession)
        {
            return VppLicensedUser.FromUser(this, vppSession);
        }
    }
}
