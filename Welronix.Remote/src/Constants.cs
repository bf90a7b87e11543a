using System;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Remote.Data;
using Welronix.Remote.Device;
using Welronix.Remote.Deploy;

namespace Welronix.Remote
{
    public enum MetadataRowStoreType
    {
        String = 0,
        StringEx = 1
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogDomainAction
    {
        NotUsed = 0,

        /// <summary>
        /// Each log action enum keeps its own numeric band, so a stored action code identifies its
        /// area on its own; new values must stay inside 7000..7099.
        /// </summary>
        DomainCreate = 7000,
		DomainEnable = 7001,
		DomainDisable = 7002,
		DomainDelete = 7003,
		DomainUpdate = 7004,
		DomainLoad = 7005,
		DomainUnLoad = 7006,
		DomainDeploymentsEnable = 7007,
		DomainRCEUpdate = 7008,
		DomainCertAdded = 7009,
		DomainScheduleRemovedItem = 7010,
		DomainScheduleExecuteItem = 7011,
		DomainReScheduleItem = 7012,
		DomainUserRoleUpdated = 7020,
		DomainRuleRemovePartnership = 7030,
		DomainExport = 7080,

        /// <summary>
        /// Highest value in the band; new domain actions go below it, not after it.
        /// </summary>
        General = 7099 // These need to be the last ones
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogEntity
    {
        NotUsed = 0,
        Device = 0x1,
        File = 0x2,
        User = 0x4,
        Deployment = 0x8,
        Package = 0x10,
        Policy = 0x20,
        FileDir = 0x40,
        DeviceGroup = 0x80,
        UserGroup = 0x100,
        Domain = 0x200,
        Backup = 0x400,
        System = 0x800,
        Support = 0x1000,
        GenericPackage = 0x2000
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogFileAction
    {
        NotUsed = 0,

        FileUpload = 2000,
        FileDownload = 2001,
        FileModify = 2002,
        FileDelete = 2003,
        FileCopy = 2004,
        FileMove = 2005,
        FileImport = 2010,

        General = 2099
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogFileDirAction
    {
        NotUsed = 0,

        DirCreate = 2100,
        DirDelete = 2101,
        DirModify = 2102,

        General = 2199
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogGenericPackageAction
    {
        /// <summary>
        /// PackageCreated sits at 5100 while General is 5099, so this enum's General equals
        /// LogPackageAction.General and the two cannot be told apart by number alone.
        /// </summary>
        NotUsed = 0,

        PackageCreated = 5100,
        PackageModified = 5101,
        PackageRemove = 5102,

        General = 5099
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogPackageAction
    {
        NotUsed = 0,

        PackageCreated = 5000,
        PackageModified = 5001,
        PackageRemove = 5002,

        /// <summary>
        /// Shares 5099 with LogGenericPackageAction.General.
        /// </summary>
        General = 5099
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogPolicyAction
    {
        NotUsed = 0,

        PolicyCreated = 6000,
        PolicyModified = 6001,
        PolicyRemove = 6002,

        General = 6099
    }
    
    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogSearch
    {
        None = 0,
        Source,
        Target,
        SourceAndTarget,
        SourceOrTarget,
        All
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogSupportAction
    {
        NotUsed = 0,

        SupportCaseCreated = 1400,
        SupportCaseModify = 1401,
        SupportCaseDelete = 1402,
        SupportSessionAdd = 1410,
        SupportSessionModify = 1411,

        General = 1499
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogSystemAction
    {
        NotUsed = 0,

        SystemStart = 8000,
        SystemBackup = 8010,
        CertGenerated = 8020,
        CertAdded = 8021,
        SetDeviceComponent = 8030,
        DeleteDeviceComponent = 8031,

        General = 8099
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogUserAction
    {
        NotUsed = 0,

        UserCreate = 3000,
        UserLogin = 3001,
        UserLogout = 3002,
        UserModify = 3003,
        UserRemove = 3004,
        UserAdd = 3005,
        UserDelete = 3006,
        UserAddDevice = 3007,
        UserDeviceUpdate = 3008,
        UserLocked = 3009,
        UserCertCreated = 3010,
        UserChangePassword = 3011,
        UserUnLocked = 3012,

        UserSyncBlacklist = 3020,
        UserSyncWhitelist = 3021,
        UserSyncClearBlacklist = 3022,
        UserSyncClearWhitelist = 3023,
        UserSyncEnable = 3024,
        UserSyncDisable = 3025,
        UserSyncRemovePartnership = 3026,

        UserTerminateSession = 3030,
		UserCreateDomain = 3040,

		General = 3099
    }

    // Do not change!
    // Used in Database.Log table. Additional entries are appended in the end.
    public enum LogUserGroupAction
    {
        NotUsed = 0,

        UserGroupCreate = 3100,
        UserGroupModify = 3101,
        UserGroupMove = 3102,
        UserGroupDelete = 3103,

        General = 3199
    }

    /// <summary>
    /// Combinable bits; test with a bitwise AND rather than equality.
    /// </summary>
    [FlagsAttribute]
    public enum NodeAttribute
    {
        None = 0x0,
        ReadOnly = 0x1,
        Fixed = 0x2,
        NoDelete = 0x4,
        Global = 0x8,
        Hidden = 0x10,
        Archived = 0x20,
        Virtual = 0x40
    }

    [FlagsAttribute]
    public enum WelronixAttributeFlag
    {
        None = 0,
        CSVImport = 1,
        Condition = 2,
        Search = 4,
        Change = 8,
        CSVImportKey = 16
    }

    public enum TargetType
    {
        /// <summary>
        /// The misspelled name is part of the public enum; renaming it breaks callers and any
        /// name-based serialization.
        /// </summary>
        Unknwon = 0,
        Device = 1
    }

    public enum TaskInfoType
    {
        Unknown = 0x0,
        Normal = 0x1,
        Finished = 0x2,
        Failed = 0x3
    }

    internal enum SearchOperation
    {
        None = 0,
        Or = 1,
        And = 2,
        Not = 3
    }

    internal enum SelectorMatchTest
    {
        /// <summary>
        /// Member names are lower case, so any text parsed into or written from these members must
        /// match that case.
        /// </summary>
        equal = 0,
        notequal = 1,
        contains = 2,
        startswith = 3
    }

    internal enum SelectorMatchType
    {
        metadata = 0,
        user = 1
    }
}
