using System.Collections.Specialized;

namespace Welronix.Remote.Microsoft.Store
{
    /// <summary>
    /// Name/value collection tagged with how the parameters are meant to be sent: QueryString
    /// parameters become the query, Resource parameters parts of the path.
    /// </summary>
    public class WsbParameters : NameValueCollection
    {
        public WsbParametersType ParametersType { get; set; }

        public WsbParameters(WsbParametersType parametersType)
        {
            this.ParametersType = parametersType;
        }
    }
}
