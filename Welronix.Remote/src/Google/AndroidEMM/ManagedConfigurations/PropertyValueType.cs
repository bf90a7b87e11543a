using System;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.ManagedConfigurations
{
    public enum PropertyValueType
    {
        /** The property is stored as a boolean. */
        Bool,

        /** The property is stored as an integer. */
        Integer,

        /** The property is stored as an string. */
        String,

        /** The property is stored as an array of strings. */
        StringArray,

        /** The property is stored as embedded scalar properties. */
        Bundle,

        /** The property is stored as an array of embedded properties. */
        BundleArray,
    }
}
