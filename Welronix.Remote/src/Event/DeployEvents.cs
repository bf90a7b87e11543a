/*
 * Bit-flag deployment event kinds for packages, deployments, deployment targets, policies,
 * deployment sources and generic packages; each kind holds its own bit, so one mask can select
 * several kinds at once.
 */
using System;

namespace Welronix.Remote.Event
{
    [Flags]
    public enum DeployEvents
    {
        Unknown							= 0,
        PackageAdded					= 0x00001,
        PackageModified					= 0x00002,
        PackageRemoved					= 0x00004,
        DeploymentAdded					= 0x00008,
        DeploymentModified				= 0x00010,
        DeploymentRemoved				= 0x00020,
        DeploymentTargetAdded			= 0x00040,
        DeploymentTargetModified		= 0x00080,
        DeploymentTargetRemoved			= 0x00100,
        DeploymentStarted				= 0x00200,
        DeploymentStopped				= 0x00400,
        DeploymentDeployed				= 0x00800,
        DeploymentFinished				= 0x01000,
        PolicyAdded						= 0x02000,
        PolicyModified					= 0x04000,
        PolicyRemoved					= 0x08000,
        DeploymentSourceAdded			= 0x10000,
        DeploymentSourceModified		= 0x20000,
        DeploymentSourceRemoved			= 0x40000,
        /// <summary>
        /// The generic package kinds continue the bit sequence past 0x40000, so a new kind must
        /// take 0x400000 or higher to stay distinct.
        /// </summary>
        GenericPackageAdded             = 0x80000,
        GenericPackageModified          = 0x100000,
        GenericPackageRemoved           = 0x200000,
    }
}
