using Newtonsoft.Json;

namespace Welronix.Remote.Google.AndroidEMM
{
    /// <summary>
    /// Base for types that report a kind name through the Kind property.
    /// </summary>
    public abstract class AndroidEMMKind
    {
        protected internal abstract string Kind { get; }
    }
}
