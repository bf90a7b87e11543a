/*
 * Result codes for remote calls, plus the three shapes a query result can take. Ok (1) is the only
 * positive code and Unknown is 0. Errors are negative and most groups start at a multiple of -100,
 * e.g. device errors at -501 and user errors at -901, so a code's group can be read from its
 * hundreds.
 */
using System;

namespace Welronix.Remote
{
    /// <summary>
    /// Query types are powers of two (1, 2, 4), so they can be tested as bits.
    /// </summary>
    public enum RemoteQueryType { Non = 1, Scalar = 2, Reader = 4 }

    public enum RemoteResult
    {
        /*
         * Generic result codes.
         * 
         *    1 .. 100 : Success
         *  -99 .. -1 : Error 
         */
        Ok = 1,
        /// <summary>
        /// Unknown (0) lies outside both the success and the error range, and it is the value of an
        /// unset result.
        /// </summary>
        Unknown = 0,
        Error = -1,
        Exception = -2,
        ServiceUnavalible = -3,
        IllegalOperation = -4,
        NotFound = -5,
        Terminate = -6,
        NotSupported = -7,
        NoData = -8,
        ConnectionFailure = -9,
        IllegalRoute = -10,
        MethodNotFound = -11,
        SignatureNotFound = -12,
        ResponseHandeled = -13,

        // Session related error codes
        Exists = -20,
        InvalidPassword = -21,
        NeedPin = -22,
        NeedCredentials = -23,
        BackOff = -24,

        // Device action errorcodes
        NoCellInfo = -40,
        NoCoordinates = -41,

        // Communication related errorcodes
        InvalidSession = -101,
        InvalidDeviceSession = -102,
        AuthFailed = -103,
        InsufficentRights = -104,
        FailedToFindService = -105,
        FailedConnectingToHost = -106,
        InvalidHost = -107,

        // Message errorcodes
        InvalidMessage = -201,
        InvalidReplyId = -202,
        Timeout = -203,

        // Method errorcodes
        UnknownMethod = -301,
        IllegalAccess = -302,
        MethodNotSupported = -303,
        ResponseNotSupported = -304,

        // Parameter error codes
        InvalidDataFormat = -401,
        MissingMandatoryData = -402,
        /// <summary>
        /// MaxValue is a parameter error code (-403), not an upper bound of the enumeration.
        /// </summary>
        MaxValue = -403,
        InvalidCallback = -404,

        // Device error codes
        DeviceNotFound = -501,
        DeviceExists = -502,
        DeviceGroupNotFound = -503,
        DeviceGroupExists = -504,
        DeviceArchived = -505,
        DeviceRegistered = -506,
        DeviceNotCompliant = -507,

        // Directory error codes
        NodeNotFound = -601,
        GroupNotEmpty = -602,
        InvalidPath = -603,

        // Service error codes
        FileNotFound = -701,
        IncorrectChecksum = -702,
        FileExists = -703,
        FileGroupExists = -704,

        // Deployment error codes
        PackageNotFound = -801,
        DeploymentNotFound = -802,
        InvalidDeployment = -803,
        InvalidPackage = -804,
        TargetNotFound = -805,
        PolicyNotFound = -806,
        PackageInUse = -807,
        PolicyInUse = -808,

        // User error codes
        UserNotFound = -901,
        UserExists = -902,
        UserGroupNotFound = -903,
        UserGroupExists = -904,
        UserAuthFailed = -905,
        UsernameInvalid = -906,
        UserAccountLocked = -907,
        UserNotCompliant = -908,

        // Domain error codes
        InvalidUserOrKey = -1001,
        InvalidClientLib = -1002,
        NotPrivileged = -1003,
        NoAccess = -1004,
        NotMemberOfDomain = -1005,
        DomainNotFound = -1006,
        DomainLoading = -1007,
        DomainError = -1008,

        // Messaging error codes
        MailboxNotFound = -1101
    }

}
