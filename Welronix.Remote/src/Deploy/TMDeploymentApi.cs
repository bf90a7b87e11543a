/*
 * Deployment contracts: a deployment ties sources (packages, policies or generic packages) to
 * targets, and each source and target carries its own status and status time. Packages share a
 * base of id, domain, flags, category and match conditions. A plain package adds ordered steps,
 * each with an error action and named parameters, a policy adds a string of data, and a generic
 * package adds an RSet. The enumerations give node kinds, flags, status, per-step error handling
 * and priority.
 */
using System;
using System.Collections.Generic;
using Welronix.Common;
using Welronix.Collection;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.Statistics;
using Welronix.Xml;

namespace Welronix.Remote.Deploy
{
    /// <summary>
    /// Node types are bits, so a mix such as User | DeviceGroup = 0x9 fits in one value.
    /// </summary>
    [FlagsAttribute]
    public enum DeploymentNodeType
    {
        Unknown = 0x0,
        User = 1,
        Device = 0x2,
        UserGroup = 0x4,
        DeviceGroup = 0x8,
        Tag = 0x10
    }

    public enum DeploymentFlag
    {
        None = 0x0,
        RedeployOnFileChange = 0x1,
        Generic = 0x2
    }
    
    /// <summary>
    /// Status values run in sequence from 0x0 to 0xA rather than as bits, so one value holds one
    /// status.
    /// </summary>
    public enum DeployStatus
    {
        Unknown = 0x0,
        Created = 0x1,
        Scheduled = 0x2,
        Activated = 0x3,
        Processing = 0x4,
        Finished = 0x5,
        Stopped = 0x6,
        Error = 0x7,
        Archived = 0x8,
        FinishedWithErrors = 0x9,
        Invalid = 0xA
    }

    /// <summary>
    /// Each package step picks one of these through OnError; Ignore (0) is the default.
    /// </summary>
    public enum ErrorAction
    {
        Ignore = 0,
        AbortSrc = 1,
        AbortDep = 2
    }

    [FlagsAttribute]
    public enum PackageFlag
    {
        None = 0x0,
        AutoArchive = 0x1,
        ReadOnly = 0x2,
        Enabled = 0x4
    }

    /// <summary>
    /// Package, Policy and GenericPackage take 1, 2 and 3 by counting on from 0.
    /// </summary>
    public enum SourceType
    {
        Unknwon = 0x0,
        Package,
        Policy,
        GenericPackage
    }

    [FlagsAttribute]
    public enum TargetFlag
    {
        Unknown = 0x0,
        Redeploy = 0x1,
        Generated = 0x2
    }

    /// <summary>
    /// Generic package types are bits, e.g. Mail | Wifi = 0xC.
    /// </summary>
    [FlagsAttribute]
    public enum GenericPackageType
    {
        Unknown = 0x0,
        Application = 0x1,
        Security = 0x2,
        Mail = 0x4,
        Wifi = 0x8,
        Passcode = 0x10
    }

    /// <summary>
    /// NotSupported is 0, so a default result reads as not supported rather than as success.
    /// </summary>
    public enum PackageTranslationResult
    {
        NotSupported = 0,
        Success = 1,
        Error = 2
    }

    /// <summary>
    /// Unknown (0) is the default, so an unset priority is neither Normal nor Critical.
    /// </summary>
    public enum DeploymentPriority
    {
        Unknown = 0,
        Normal = 1,
        Critical = 2
    }

    public interface IDeployment
    {
        string Id { get; }
        string Domain { get; }
        string Name { get; }
        string Description { get; }
        DeployStatus Status { get; }
        string Category { get; }
        DeploymentFlag Flags { get; }
        long StartTime { get; }
        bool AutoArchive { get; }
        DeploymentPriority Priority { get; }

        List<DeploymentSource> SourceList { get; }
        List<DeploymentTarget> TargetList { get; }

        void ClearTargets();
        void AddTarget(DeploymentTarget target);
        void UpdateTarget(DeploymentTarget target);
        void RemoveTarget(DeploymentTarget target);
        /// <summary>
        /// Takes zero or more statuses through params, e.g. GetNumTargets(DeployStatus.Finished,
        /// DeployStatus.Error).
        /// </summary>
        int GetNumTargets(params DeployStatus[] status);
        void AddRange(DeploymentTarget[] targets);
        bool HasSources(string deviceProfileId);
    }

    public interface IDeploymentSource
    {
        string Id { get; }
        string Name { get; }
        string Profile { get; }
        SourceType SourceType { get; }
        DeployStatus Status { get; }
        DateTime StatusTime { get; }
        int Order { get; }
    }

    public interface IDeploymentTarget
    {
        string Id { get; }
        string Name { get; }
        bool ReDeploy { get; }
        TargetType TargetType { get; }
        DeployStatus Status { get; }
        DateTime StatusTime { get; }
    }

    public interface IPackageBase
    {
        string Id { get; }
        string Domain { get; }
        string Name { get; }
        string Description { get; }
        EntityType EntityType { get; }
        PackageFlag Flags { get; }
        string Category { get; }

        void SetConditions(IEnumerable<DynamicMatch> list);
        void AddCondition(DynamicMatch dm);
        void ClearConditions();
    }

    public interface IPackage : IPackageBase
    {
        string Profile { get; }
        PackageStep[] PackageSteps { get; }
    }

    public interface IGenericPackage : IPackageBase
    {
        GenericPackageType GenericPackageType { get; }
        /// <summary>
        /// Generic packages hold their content as an RSet, where a policy holds a string.
        /// </summary>
        Welronix.RSet.RSet Data { get; }
    }

    public interface IPolicy : IPackageBase
    {
        string Profile { get; }
        string Data { get; }
    }

    public interface IPackageStep
    {
        int Order { get; }
        string Action { get; }
        ErrorAction OnError { get; }
        bool Validate { get; }
        string RemoteFilePath { get; }
        string LocalFilePath { get; }

        /// <summary>
        /// Parameters are looked up by name and returned as object, so the caller must cast the
        /// result.
        /// </summary>
        object GetParam(string name);
        void SetParam(string name, object value);
        void ClearParams();

        /// <summary>
        /// The parameters are a list of name/value pairs, and a list does not by itself prevent the
        /// same name from appearing twice.
        /// </summary>
        List<Pair<string, object>> Parameters { get; }
    }
}
