/*
 * Enumerations for connection security mode, the result of a master operation, string match kinds
 * and server options.
 */
using System;
using System.Net.Security;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using Welronix.Common;
using Welronix.Xml;

namespace Welronix.Remote
{
    public enum SecurityMode
    {
        None                    = 0x00000000,
        SSL_Server_Authentication  = 0x00000001,     // Server authenticates, client is anonymous
        SSL_Client_Authentication  = 0x00000002,     // Both server and client are authenticated
        Any                     = 0x00000004
    }

    public enum MasterResult
    {
        Unknown = 0x00000000,
        Ok = 0x00000001,
        /// <summary>
        /// Error and ConnectionFailure follow Ok implicitly, so they are 2 and 3.
        /// </summary>
        Error,
        ConnectionFailure
    }

    /// <summary>
    /// Match kinds start at 1, so a default value (0) matches none of them.
    /// </summary>
    public enum MatchType
    {
        equal = 0x00000001,
        equal_cs = 0x00000002,
        notequal = 0x00000004,
        contains = 0x00000008,
        startswith = 0x00000010,
        endswith = 0x00000020
    }

    [FlagsAttribute]
    public enum ServerOption
    {
        /// <summary>
        /// None is the only option defined, so every named option value is 0.
        /// </summary>
        None = 0x00000000
    }
}
