using System.Configuration;

namespace Galnelor.ValneLix.WorkflowEngine
{
    /// <summary>
    /// The engine's application settings, read from the applicationSettings section of its App.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        /// <summary>Base address of the ValneLix API; ends with "/" as the API paths are appended to it.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:8091/")]
        public string ApplicationUrl
        {
            get { return (string)this["ApplicationUrl"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("30")]
        public int TimerIntervalSeconds
        {
            get { return (int)this["TimerIntervalSeconds"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("10")]
        public int MaxActivitiesPerTimerCycle
        {
            get { return (int)this["MaxActivitiesPerTimerCycle"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("20")]
        public int MaxActivitiesRunningAtOnce
        {
            get { return (int)this["MaxActivitiesRunningAtOnce"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("3")]
        public int NumberOfRetriesWhenProcessesDoesNotStart
        {
            get { return (int)this["NumberOfRetriesWhenProcessesDoesNotStart"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool LogErrorEventsToEventLog
        {
            get { return (bool)this["LogErrorEventsToEventLog"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool LogInformationEventsToEventLog
        {
            get { return (bool)this["LogInformationEventsToEventLog"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool LogWarningEventsToEventLog
        {
            get { return (bool)this["LogWarningEventsToEventLog"]; }
        }
    }
}
