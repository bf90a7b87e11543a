using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbInventoryResultSet
    {
        #region Public properties

        public String ContinuationToken { get; private set; }

        public List<WsbInventoryEntryDetails> InventoryEntries { get; private set; }

        #endregion

        #region Constructors

        internal WsbInventoryResultSet()
        {
            this.InventoryEntries = new List<WsbInventoryEntryDetails>();
            this.ContinuationToken = null;
        }

        public WsbInventoryResultSet(string json) : this(JObject.Parse(json))
        {
        }

        public WsbInventoryResultSet(JObject jsonObject) : this()
        {
            JToken json = jsonObject["inventoryEntries"];
            // A JSON element that is not an object makes the cast throw. An entry without a
            // product key throws WsbException, which aborts the whole page.
            if (json != null && (json is JArray))
            {
                JArray inventoryEntries = (JArray)json;
                List<WsbInventoryEntryDetails> entryList = new List<WsbInventoryEntryDetails>();
                foreach (var entry in inventoryEntries)
                {
                    entryList.Add(new WsbInventoryEntryDetails((JObject)entry));
                }
                this.InventoryEntries = entryList;
            }

            json = jsonObject["continuationToken"];
            if (json != null)
            {
                // A null or empty token means this is the last page, as reflected by MoreToFollow.
                this.ContinuationToken = (string)json;
            }
        }

        #endregion

        public bool MoreToFollow
        {
            get
            {
                return (!String.IsNullOrEmpty(this.ContinuationToken));
            }
        }

        /// <summary>
        /// Merges data from the inventory result set into the current instance.
        /// Usually, subsequences calls to the inventory APIs return a batch + token, reflecting that all available inventory entries could not be fit in the original response. 
        /// This method helps in gathering the information in one package before presenting it to user.
        /// </summary>
        /// <param name="inventoryResultSet">Inventory result set contiaining data to be rendered into the existing response set.</param>
        /// <remarks>The method assumes the following:
        /// 1. At least one response is received before this method is used to merge with subsequent responses 
        /// 2. The request shall not have a filter on Uri or ProductKey, as the response to such a request would be a single inventory entry. Thus, there is no reason to merge anything.
        /// 3. All subsequent calls to EAPI uri shall use the most recent ContinuationToken.
        /// </remarks>
        internal void Merge(WsbInventoryResultSet inventoryResultSet)
        {
            // Builds a new list instead of appending in place, so a list obtained earlier from
            // InventoryEntries is not changed.
            List<WsbInventoryEntryDetails> iel = new List<WsbInventoryEntryDetails>(InventoryEntries);
            foreach (var ie in inventoryResultSet.InventoryEntries)
            {
                iel.Add(ie);
            }
            InventoryEntries = iel;
            // The token is replaced, not kept, so the last merged page decides whether more pages
            // follow.
            ContinuationToken = inventoryResultSet.ContinuationToken;
        }

    }
}
