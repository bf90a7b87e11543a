using System.Collections.Specialized;

namespace Welronix.Remote.Microsoft.Store
{
    /// <summary>
    /// Name/value collection tagged with how the parameters are meant to be sent. Only the
    /// QueryString type is read when building request URLs, so other types are ignored there.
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
