/*
 * Session kind and client kind flags, an obsolete network type set, and the ISession contract that
 * gives identity, host, roles, signatures, counters and system info for a session.
 */
using System;
using Welronix.Common;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Session
{
    [Flags]
    public enum SessionType
    {
        /// <summary>
        /// Unknown is 1, not 0, so a zeroed SessionType has no named value.
        /// </summary>
        Unknown = 1,	//Obfuscation of internal session types to avoid leaking of authentication method selection	
        Device = 2,		//CVM device login
        User = 4,		//CVMNG user login or certificate login
        Service = 8,    //CVMNG service login
        Server = 16
    }

    [Flags]
    public enum ClientType
    {
        /// <summary>
        /// Client kinds leave bits 0x01, 0x08 and 0x800 unused; each named kind is one bit, so
        /// Manager | WebAPI is 0x06.
        /// </summary>
        Unknown					= 0,
        Manager					= 0x00000002,
        WebAPI					= 0x00000004,
        Messaging				= 0x00000010,
        Administrator           = 0x00000020,
        Server					= 0x00000040,
        Selfservice				= 0x00000080,
        Gateway					= 0x00000100,
        OMA						= 0x00000200,
        DomainAdministrator     = 0x00000400,
        Custom                  = 0x00001000,
        RemoteUserAgent         = 0x00002000,
        ClusterManager          = 0x00004000,
        Sce                     = 0x00008000
    }

    /// <summary>
    /// Marked Obsolete; its bits run from Csd at 0x01 to SCEP at 0x2000.
    /// </summary>
    [Flags]
    [Obsolete]
    public enum NetworkType
    {
        Unknown				= 0,
        Csd					= 0x00000001,
        Gprs				= 0x00000002,	
        Cradled				= 0x00000004,	
        Edge				= 0x00000008,	
        Umts				= 0x00000010,
        Cellular			= 0x00000020,
        Ethernet			= 0x00000040,
        Wifi				= 0x00000080,
        NIC                 = 0x00000100,
        Unimodem            = 0x00000200,
        VPN                 = 0x00000400,
        Proxy               = 0x00000800,
        OMA                 = 0x00001000,
        SCEP                = 0x00002000,
    }


    public interface ISession
    {
        /// <summary>
        /// GetCounter takes a name and a create flag and returns a Counter.
        /// </summary>
        Counter GetCounter(string name, bool create);

        Welronix.Remote.Event.EventGroup[] EventGroups { get; }

        WelronixHost Host { get; }
        WelronixHost[] ExHost { get; }

        string CultureId { get; }

        string[] Roles { get; }
        string SessionSignature { get; }
        string[] Signatures { get; }
        /// <summary>
        /// Roles can be checked by the standard role enum or by a name string, and signatures by
        /// string.
        /// </summary>
        bool HasSignature(string signature);

        bool HasRole(User.StdRoles r);
        bool HasRole(string role);

        Collection.Pair<string, object>[] SystemInfo { get; }
        T GetSystemInfoValue<T>(string key);
        /// <summary>
        /// The second overload takes a fallback value of T for the key.
        /// </summary>
        T GetSystemInfoValue<T>(string key, T defaultValue);

        string Version { get; }
        string SessionId { get; }
        string Domain { get; }
        string UId { get; }
        SessionType SessionType { get; }
        ClientType ClientType { get; }
        DateTime StartTime { get; }
        bool Relay { get; }
        string GetUniqueName();
    }
}
