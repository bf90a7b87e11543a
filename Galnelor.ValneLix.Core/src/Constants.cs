/*
 * String constants shared across the program: PowerShell script file names and cache names, the
 * package file extension and data file name, and setting names for scripts, schedules and task
 * runs. Because they are const, their values are compiled into each assembly that reads them, so
 * changing one means rebuilding those assemblies.
 */
namespace Galnelor.ValneLix.Core
{
    public static class Constants
    {
        public const string ApPowershellScriptCacheName = "AP_POWERSHELL_SCRIPT_CACHE";
        public const string IgapCoreScriptCacheKey = "IGAP_CORE_SCRIPT";
        public const string IgapCoreScriptName = "IgapCore.psm1";
        public const string IgapFunctionProxyGeneratorScriptName = "ProxyCommandGenerator.ps1";
        public const string IgapPowershellProxyScriptName = "IgapPowershellProxy.ps1";
        public const string IgapProxyScriptCacheKey = "IGAP_PROXY_SCRIPT";
        public const string PowershellCommandProxyScriptCacheKey = "POWERSHELL_COMMANDS_PROXY_SCRIPT";

        /// <summary>
        /// The extension value includes its leading dot.
        /// </summary>
        public const string PACKAGE_EXTENSION = ".AutomationBook";
        public const string PACKAGE_DATA_FILE = "data.json";

        public const string SCRIPT_LOCATION = "ScriptLocation";
        public const string SCRIPT_PARAMETERS = "ScriptParameters";
        public const string EXPECTED_RETURN_CODE = "ExpectedReturnCode";
        public const string DESCRIPTION = "Description";

        public const string SCHEDULED_TIMES = "ScheduledTimes";
        public const string INTERVAL_MINUTES = "IntervalMinutes";

        public const string SCHEDULED_TASK_USER = "ALVOTO_SCHEDULED_TASK";
        public const string KEEP_LOG_RUN_COUNT = "KeepLogRunCount";
        public const string EXPRESSIONS = "Expressions";
        public const string CONTINUE_ON_TASK_ERROR = "ContinueOnTaskError";
    }
}
