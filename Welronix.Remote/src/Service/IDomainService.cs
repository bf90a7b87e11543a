/*
 * Domain service contract and its enums: service kind, backup and extender settings, device
 * schedule, per-service status values and DEP assignment policy; a service is XML-serializable,
 * cloneable, checksummed and can be updated from another instance.
 */
using System;
using Welronix.Common;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Service
{
    public enum DomainServiceType {
        /// <summary>
        /// Service kinds are powers of two from 1 to 32, yet the enum is not marked Flags.
        /// </summary>
        Unknown = 0,
        Extender = 1,
        AppleDEP = 2,
        DevicePush = 4,
        AppleVPP = 8,
        WindowsStore = 16,
        AndroidEMM = 32 
    }

    public enum BackupSchedule
	{
		Scheduled,
		Immediately
	}

    public enum ExtenderReportLevel
    {
        None = 0,
        Normal = 1,
        Always = 2
    }

    public enum DeviceScheduleType
    {
        Daily = 1,
        Weekly = 7,
    }

	public interface IDomainService : Welronix.Xml.IXmlReadWrite, ICloneable
    {
        long StorageId { get; set; }
        string ServiceId { get; set; }

        DomainServiceType ServiceType { get; }
        string ServiceTypeDescription { get; }

        bool AllowMultiple { get; }
        bool AllowExecute { get; }
        bool AllowDelete { get; }
        bool AutoCreate { get; }

        ServiceScheduleConfig ScheduleConfig { get; set; }

        string Name { get; set; }
        bool Enabled { get; set; }
        bool Archived { get; set; }

        /// <summary>
        /// GetChecksum gives a long value for the service; Update takes another service and reports
        /// the outcome as a bool.
        /// </summary>
        long GetChecksum();
        bool Update(IDomainService s);
        void OnXmlWrite(System.Xml.XmlNode node);
        void OnXmlRead(System.Xml.XmlNode node);
    }

    public enum DepServiceStatus
    {
        /// <summary>
        /// Shared names carry different integers across the status enums: Error is 5 here, 4 in the
        /// VPP and Android EMM lists, and 3 in the Windows Store list.
        /// </summary>
        Unknown,
        NotConfigured,
        CertificateIssued,
        TokenReceived,
        Operational,
        Error
    }

    public enum VppServiceStatus
    {
        Unknown,
        NotConfigured,
        TokenReceived,
        Operational,
        Error
    }

    public enum WindowsStoreServiceStatus
    {
        Unknown,
        NotConfigured,
        Operational,
        Error
    }

    public enum DepAssignmentPolicy {
        None,
        User,
        FullCredentials
    }

    public enum AndroidEmmServiceStatus
    {
        Unknown,
        NotConfigured,
        AwaitingCompletion,
        Operational,
        Error
    }
}
