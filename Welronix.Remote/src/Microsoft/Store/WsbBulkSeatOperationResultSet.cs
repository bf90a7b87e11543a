/*
 * Result set for bulk seat operations that can be built empty, from a JSON string or from a
 * JObject. The string constructor parses the text and delegates to the JObject one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbBulkSeatOperationResultSet
    {
        #region Constructors

        internal WsbBulkSeatOperationResultSet()
        {
        }

        internal WsbBulkSeatOperationResultSet(string json)
            : this(JObject.Parse(json))
        {
        }

        internal WsbBulkSeatOperationResultSet(JObject jsonObject)
            : this()
        {
        }
        #endregion
    }
}
