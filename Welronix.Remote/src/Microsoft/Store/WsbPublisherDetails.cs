/*
 * Holds a publisher's name and website, read from publisherName and publisherWebsite and each
 * empty when missing or null; the parameterless constructor leaves both null.
 */
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Microsoft.Store
{
    public class WsbPublisherDetails
    {
        public string Name { get; private set; }
        public string Website { get; private set; }

        internal WsbPublisherDetails() {
        }

        internal WsbPublisherDetails(JObject jsonObject)
            : this()
        {
            #region SCHEMA
            /*
                "publisherName" : "Microsoft Corporation",
                "publisherWebsite" : "http://www.microsoft.com"
            */
            #endregion
            Name = (string)jsonObject["publisherName"] ?? "";
            Website = (string)jsonObject["publisherWebsite"] ?? "";
        }
    }
}
