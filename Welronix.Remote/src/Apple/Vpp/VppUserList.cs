/*
 * Holds one batch of a VPP user listing parsed from JSON, along with the tokens and counts that
 * came with it. Merge appends a later batch's users and takes over that batch's tokens and counts,
 * which lets a caller build up one list across batches. MoreToFollow reports whether a
 * since-modified token has arrived yet.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Welronix.Remote.Apple.Vpp
{
    public class VppUserList
    {
        public string BatchToken { get; private set; }
        public string SinceModifiedToken { get; private set; }
        public int TotalCount { get; private set; }
        public int TotalBatchCount { get; private set; }
        public VppUser[] Users { get; private set; }

        /// <summary>
        /// Users starts as a zero-length array and both tokens as null, so MoreToFollow is true
        /// until a sinceModifiedToken is parsed or merged in.
        /// </summary>
        internal VppUserList()
        {
            Users = new VppUser[0];
            BatchToken = null;
            SinceModifiedToken = null;
        }

        internal VppUserList(string json)
            : this()
        {
            JObject jsonObject = JObject.Parse(json);
            JToken jsonToken;
            if ((jsonToken = jsonObject["batchToken"]) != null)
            {
                BatchToken = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["sinceModifiedToken"]) != null)
            {
                SinceModifiedToken = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["totalCount"]) != null)
            {
                TotalCount = (int)jsonToken;
            }
            if ((jsonToken = jsonObject["totalBatchCount"]) != null)
            {
                TotalBatchCount = (int)jsonToken;
            }
            if ((jsonToken = jsonObject["users"]) != null && jsonToken is JArray)
            {
                JArray jarray = (JArray)jsonToken;
                List<VppUser> users = new List<VppUser>();
                // Each element must be a JSON object, because the foreach cast throws on any other
                // element; VppUser's license loop skips such elements instead.
                foreach (JObject userObject in jarray)
                {
                    users.Add(new VppUser(userObject));
                }
                Users = users.ToArray();
            }
        }

        /// <summary>
        /// True while SinceModifiedToken is null or empty. Example: a batch carrying only
        /// batchToken reports true, and one carrying a sinceModifiedToken reports false.
        /// </summary>
        public bool MoreToFollow
        {
            get
            {
                return string.IsNullOrEmpty(SinceModifiedToken);
            }
        }

        /// <summary>
        /// Appends vppUserList's users after the current ones, keeping their order, but replaces
        /// the tokens and counts rather than adding them. After merging batches of 3 and 2 users,
        /// Users holds 5 and TotalCount is whatever the second batch reported. A null argument
        /// throws.
        /// </summary>
        public void Merge(VppUserList vppUserList)
        {
            List<VppUser> users = new List<VppUser>(Users);
            foreach (VppUser user in vppUserList.Users)
            {
                users.Add(user);
            }
            Users = users.ToArray();
            BatchToken = vppUserList.BatchToken;
            SinceModifiedToken = vppUserList.SinceModifiedToken;
            TotalCount = vppUserList.TotalCount;
            TotalBatchCount = vppUserList.TotalBatchCount;
        }
    }
}
