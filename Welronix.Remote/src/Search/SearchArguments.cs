/*
 * Renders search arguments as one string in which the order of fields and entity types doesn't
 * matter.
 */
using System.Collections.Generic;
using System.Linq;
using Welronix.Util;

namespace Welronix.Remote.Search
{
    public class SearchArguments
    {
        public List<string> SearchFields { get; set; }
        public List<string> SearchQuery { get; set; }
        public List<string> EntityTypes { get; set; }
        public int Limit { get; set; }
        public bool SearchThroughEverything { get; set; }

        public override string ToString()
        {
            List<string> sfs = SearchFields != null && SearchFields.Count != 0 ? SearchFields : null;
            List<string> ets = EntityTypes != null && EntityTypes.Count != 0 ? EntityTypes : null;

            // Fields and entity types are sorted and dash-joined, so ["name","id"] gives
            // "id-name". Empty or null lists pass null instead. Query terms keep their given
            // order.
            return
                "sf={0}-et={1}-limit={2}-q={3}-all={4}".FormatWith(
                    sfs == null ? null : sfs.OrderBy(x => x).Aggregate((i, j) => i + "-" + j),
                    ets == null ? null : ets.OrderBy(x => x).Aggregate((i, j) => i + "-" + j), Limit,
                    string.Join("-", SearchQuery), SearchThroughEverything);

        }

    }
}
