/*
 * Internal enum naming the five HTTP request methods for Android EMM calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM
{
    internal enum AndroidEMMRequestMethod
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE
    }
}
