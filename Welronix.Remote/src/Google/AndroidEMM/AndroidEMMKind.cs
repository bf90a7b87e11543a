using Newtonsoft.Json;

namespace Welronix.Remote.Google.AndroidEMM
{
    /// <summary>
    /// Base for types that report a kind name through the Kind property.
    /// </summary>
    public abstract class AndroidEMMKind
    {
        protected internal abstract string Kind { get; }

        /// <summary>
        /// The resource as JSON; types that are sent as request bodies write the API's own shape.
        /// </summary>
        public virtual string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
