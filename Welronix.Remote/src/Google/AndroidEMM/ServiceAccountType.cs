/*
 * Kind of service account used for Android EMM, with Unknown as the zero default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Remote.Google.AndroidEMM.Enterprises;
using Welronix.Remote.Google.AndroidEMM.Devices;
using Welronix.Remote.Google.AndroidEMM.Users;
using Welronix.Remote.Google.AndroidEMM.ManagedConfigurations;
using Welronix.Remote.Google.AndroidEMM.Products;
using Welronix.Remote.Google.AndroidEMM.Installs;
using Welronix.Remote.Google.AndroidEMM.Entitlements;

namespace Welronix.Remote.Google.AndroidEMM
{
    using Newtonsoft.Json.Linq;

    public enum ServiceAccountType
    {
        Unknown = 0,

        /// <summary>
        /// MSA and ESA get the values 1 and 2 by implicit numbering, so reordering them changes
        /// their integer values.
        /// </summary>
        MSA, /* Managed Google Play account */
        ESA  /* EMM Service Account */
    }
}
