/*
 * Runs as a Windows service, or from a console when started interactively, that polls a REST API
 * on a timer and launches queued activities as local child processes. Each timer tick stops the
 * timer, runs one cycle under a lock, then restarts it. A cycle post-handles finished activities,
 * checks the running ones' processes, fetches ready activities, trims them to the configured
 * limits and starts each as an .exe or as a PowerShell script through a proxy script, reporting
 * status and process id back to the API. All API traffic goes through two helpers that return null
 * or an empty list instead of throwing. State is static: the base address on the shared
 * HttpClient, the root folder, the cached XSRF token pair and the _doWork flag.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galnelor.ValneLix.API.Dtos;
using Galnelor.ValneLix.Domain;


using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.ServiceProcess;
using System.Timers;
using System.Security;

namespace Galnelor.ValneLix.WorkflowEngine
{
    /// <summary>
    /// All working state is static, so the timer callback, Main and the helper methods share one
    /// set of fields regardless of which instance is running.
    /// </summary>
    public class WorkflowEngine : ServiceBase
    {
        /// <summary>
        /// Empty until the first cycle; ExecuteWorkflows fetches it whenever it is blank, and the
        /// proxy script path is derived from it at the same moment.
        /// </summary>
        public static string RalleToRootFolder { get; set; }

        /// <summary>
        /// Serializes ExecuteWorkflows between timer callbacks; the extra cycle that Main runs in
        /// interactive mode is not taken under this lock.
        /// </summary>
        private static readonly object Lockobject = new object();
        /// <summary>
        /// Set only in interactive mode; Log uses it to decide whether to echo messages to the
        /// console in color.
        /// </summary>
        private static bool _debugMode = false;
        private static System.Timers.Timer _timer;
        /// <summary>
        /// False while a cycle is in progress, so a tick that arrives then skips its work; reset to
        /// true at the end of a cycle or by the timer callback's catch block.
        /// </summary>
        private static bool _doWork = true;
        private static int _maxActivitiesPerCykle = 0;
        private static DateTime _serviceLastRunTime = DateTime.MinValue;
        private static string _proxyScriptPath = string.Empty;
        /// <summary>
        /// Cached "token:cookie" string from the session endpoint; fetched once when empty and
        /// reused for every later write request.
        /// </summary>
        private static string _apToken = string.Empty;
        /// <summary>
        /// Only its BaseAddress is used; every request is built as a string URL from it and sent
        /// with HttpWebRequest.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Log cuts event log messages to this many characters, e.g. a 40000-character exception
        /// dump is written as its first 31800 characters.
        /// </summary>
        private const int MaxEventLogMessageSize = 31800;

        private System.ComponentModel.IContainer components = null;

        public WorkflowEngine()
        {
            Client.BaseAddress = new Uri(Settings.Default.ApplicationUrl);

            InitializeComponent();
        }
        static void Main(string[] args)
        {
            var service = new WorkflowEngine();
            // When launched from a console, OnStart starts the timer and one cycle runs at once so
            // there is no wait for the first tick; the timer keeps firing in the background until
            // a key is pressed.
            if (Environment.UserInteractive)
            {
                _debugMode = true;

                service.OnStart(args);
                // ExecuteWorkflows sets _doWork to false on entry, so a tick that fires during
                // this first cycle skips its own run.
                ExecuteWorkflows();

                Console.WriteLine("Press any key to stop the program");
                Console.Read();
                service.OnStop();
            }
            else
            {
                // Run as service
                Run(service);
            }
        }
        /// <param name="retry">number of time to retry if fails</param>
        private static void GetRalleToRootFolder(int retry)
        {
            // Each attempt waits 60 seconds, so the first cycle's argument of 60 allows roughly an
            // hour before the process exits with -1.
            if (retry == 0)
            {
                Log(EventLogEntryType.Error, "Max attempts to get root folder from ValneLix API reached. Terminating process...", typeof(WorkflowEngine), -1, -1);
                Environment.Exit(-1);
            }
            // Blocks the first cycle until a non-blank root folder is returned; _proxyScriptPath
            // is built from this value right after, so it must end with a path separator.
            RalleToRootFolder = InvokeWebRequestObject<string>($"{Client.BaseAddress}api/Setting/ValneLixRootFolder/SettingValueByName");
            if (string.IsNullOrWhiteSpace(RalleToRootFolder))
            {
                Log(EventLogEntryType.Error, "Failed to get root folder from ValneLix API.", typeof(WorkflowEngine), -1, -1);
                System.Threading.Thread.Sleep(60 * 1000);
                // Each retry is a recursive call, so with the argument of 60 the stack grows by at
                // most 60 frames; a failed API call returns null, which the blank check above
                // treats the same as an empty setting.
                GetRalleToRootFolder(retry - 1);
            }
        }
        protected override void OnStart(string[] args)
        {
            _timer = new System.Timers.Timer();

            // Set up a timer that triggers at the configured interval.
            _timer.Enabled = true;
            // The setting is in seconds; Timer.Interval is in milliseconds, so a setting of 30
            // gives 30000.
            _timer.Interval = Settings.Default.TimerIntervalSeconds * 1000;
            // Although AutoReset is on, the callback stops the timer for the duration of each
            // cycle and restarts it afterwards, so cycles never overlap and the next interval
            // counts from the end of the previous cycle.
            _timer.AutoReset = true;
            _timer.Elapsed += _timer_Elapsed;

            _maxActivitiesPerCykle = Settings.Default.MaxActivitiesPerTimerCycle;

            _serviceLastRunTime = DateTime.Now;

            _timer.Start();
        }
        /// <summary>
        /// Runs on a thread-pool thread. Any exception escaping a cycle is caught here, and the
        /// finally block restarts the timer even after the catch returns.
        /// </summary>
        private static void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Stopped first so a cycle that runs longer than the interval is not entered a
                // second time by the next tick.
                _timer.Stop();
                if (_doWork)
                {
                    lock (Lockobject)
                    {
                        ExecuteWorkflows();
                    }
                }
            }
            catch (Exception ex)
            {
                // ExecuteWorkflows only sets _doWork back to true on normal completion; without
                // this reset one exception would leave the flag false and every later tick would
                // do nothing.
                _doWork = true;
                Log(EventLogEntryType.Error, "An error occurred in _timer_Elapsed that might hang the service. Exception: " + ex.Message + " ", typeof(WorkflowEngine), -1, -1);
                return;
            }
            finally
            {
                _timer.Start();
            }
        }

        /// <summary>
        /// Runs one polling cycle. The order matters: finished activities are post-handled first,
        /// then the running list is fetched and checked, and only then are new activities started,
        /// capped first by the per-cycle limit and then by the free running slots.
        /// </summary>
        private static void ExecuteWorkflows()
        {
            // Any exception thrown below leaves this flag false; the timer callback's catch block
            // is what resets it.
            _doWork = false;

            // The root folder is fetched on the first cycle, not in the constructor, so the service
            // starts while the API is still unreachable.
            if (string.IsNullOrWhiteSpace(RalleToRootFolder))
            {
                GetRalleToRootFolder(60);
                // The proxy path is built only here, right after the root folder is fetched, and
                // .ps1 activities are launched through that script.
                _proxyScriptPath = RalleToRootFolder + "CoreScripts\\IgapPowershellProxy.ps1";
            }

            HandleFinishedRequestActivities();

            var requestActivities = GetRequestActivities();
            KillNotRespondingActivities(requestActivities);

            var requestActivitiesToRun = GetActivitiesToRun();
            // Example: 25 ready activities with MaxActivitiesPerTimerCycle 10 leaves the first 10
            // in the order the API returned them.
            if (requestActivitiesToRun.Count > Settings.Default.MaxActivitiesPerTimerCycle)
            {
                requestActivitiesToRun = requestActivitiesToRun.Take(Settings.Default.MaxActivitiesPerTimerCycle).ToList();
            }

            // This count comes from the list fetched before the hung-process check, so an activity
            // killed in this cycle still takes up a slot until the next cycle.
            var numberOfRunningRequestActivities = requestActivities.Count;
            // Example: MaxActivitiesRunningAtOnce 8 with 5 running and 10 ready starts 3. If more
            // are running than the maximum, the difference is negative and Take with a negative
            // count yields an empty list.
            if (requestActivitiesToRun.Count > Settings.Default.MaxActivitiesRunningAtOnce - numberOfRunningRequestActivities)
            {
                Log(EventLogEntryType.Information, $"{numberOfRunningRequestActivities} activities running, max is configured to {Settings.Default.MaxActivitiesRunningAtOnce}. Only {Settings.Default.MaxActivitiesRunningAtOnce - numberOfRunningRequestActivities} new activities will be started.", typeof(WorkflowEngine), -1, -1);
                requestActivitiesToRun = requestActivitiesToRun.Take(Settings.Default.MaxActivitiesRunningAtOnce - numberOfRunningRequestActivities).ToList();
            }

            foreach (var requestActivity in requestActivitiesToRun)
            {
                try
                {
                    // Started is reported before launch; if the launch fails, the activity status
                    // is overwritten with Error and its workflow is also set to Error.
                    UpdateRestRequestActivityStatus(requestActivity.Id, RequestActionStatus.Started, $"Set status to Started for request activity with Id {requestActivity.Id}...");
                    var isSuccess = ExecuteActivity(requestActivity);
                    if (!isSuccess)
                    {
                        UpdateRestRequestActivityStatus(requestActivity.Id, RequestActionStatus.Error, $"Problem occured while executing request activity with Id {requestActivity.Id}. Setting status to Error...");
                        UpdateRestRequestWorkflowStatus(requestActivity.RequestWorkflowId, ServiceInstanceRequestStatus.Error, $"Problem occured while executing request activity with Id {requestActivity.Id}. Setting status to Error...");
                    }
                }
                catch (Exception ex)
                {
                    UpdateRestRequestActivityStatus(requestActivity.Id, RequestActionStatus.Error, $"Problem occured while executing request activity with Id {requestActivity.Id}. Setting status to Error...");
                    UpdateRestRequestWorkflowStatus(requestActivity.RequestWorkflowId, ServiceInstanceRequestStatus.Error, $"Problem occured while executing request activity with Id {requestActivity.Id}. Setting status to Error...");
                    Log(EventLogEntryType.Error, $"An unexpected error occured while executing request activity with Id {requestActivity.Id}. Exception: {ex}", typeof(WorkflowEngine), requestActivity.Id, -1);
                    SendLogInfoMail(requestActivity.Id, requestActivity.RequestId);
                }
            }

            _doWork = true;
        }

        /// <summary>
        /// Posts the ids as a JSON array, e.g. [12,15], and returns whatever list the endpoint
        /// answers, or an empty list when the call or parsing fails.
        /// </summary>
        private static List<RestRequestActivityExtended> GetNotCompletedRequestActivities(List<RestRequestActivityExtended> requestsWithError)
        {
            var url = Client.BaseAddress + "api/RequestActivity/NotCompleted";
            return InvokeWebRequestList<RestRequestActivityExtended>(url, "POST", JsonConvert.SerializeObject(requestsWithError.Select(l => l.Id).ToList())) ?? new List<RestRequestActivityExtended>();
        }

        private static List<RestRequestActivityExtended> GetRequestActivities()
        {
            var url = Client.BaseAddress + "api/RequestActivity/Running";
            return InvokeWebRequestList<RestRequestActivityExtended>(url) ?? new List<RestRequestActivityExtended>();
        }

        /// <summary>
        /// For each running activity that has a process id, the id is looked up among local
        /// processes. Unresponsive processes are killed and reported as Error. Activities whose
        /// process no longer exists are collected and checked against the API afterwards.
        /// </summary>
        private static void KillNotRespondingActivities(List<RestRequestActivityExtended> requestActivities)
        {
            var requestsWithError = new List<RestRequestActivityExtended>();
            foreach (var requestActivity in requestActivities)
            {
                if (requestActivity != null && !string.IsNullOrEmpty(requestActivity.ProcessId))
                {
                    try
                    {
                        // Process.GetProcessById throws ArgumentException when no process with
                        // that id is running, which is what the catch below relies on.
                        var process = Process.GetProcessById(Convert.ToInt32(requestActivity.ProcessId));
                        if (!process.Responding)
                        {
                            Log(EventLogEntryType.Error, $"The process (process id: {requestActivity.ProcessId}) for request activity {requestActivity.Id} is not responding. Killing process, setting activity status to Error...", typeof(WorkflowEngine), requestActivity.Id, requestActivity.RequestId);
                            process.Kill();
                            var logMsg = $"The process (process id: {requestActivity.ProcessId}) for request activity {requestActivity.Id} is not responding. Killing process, setting activity status to Error...";
                            UpdateRestRequestActivityStatus(requestActivity.Id, RequestActionStatus.Error, logMsg);
                            UpdateRestRequestWorkflowStatus(requestActivity.RequestWorkflowId, ServiceInstanceRequestStatus.Error, logMsg);
                            SendLogInfoMail(requestActivity.Id, requestActivity.RequestId);
                        }
                    }
                    catch (ArgumentException)
                    {
                        // the process is not running
                        requestsWithError.Add(requestActivity);
                    }
                }
            }
            // Only activities whose process has vanished are passed on;
            // CheckRequestActivityCompletedStatus marks as Error just those that the API still
            // lists as not completed.
            if (requestsWithError.Count > 0)
            {
                CheckRequestActivityCompletedStatus(requestsWithError);
            }
        }

        /// <summary>
        /// Each activity returned by the not-completed query is logged, set to Error together with
        /// its workflow, and mailed about.
        /// </summary>
        private static void CheckRequestActivityCompletedStatus(List<RestRequestActivityExtended> requestsWithError)
        {
            var requestsNotCompleted = GetNotCompletedRequestActivities(requestsWithError);
            foreach (var requestWithError in requestsNotCompleted)
            {
                Log(EventLogEntryType.Error, $"Unknown error when checking the process (process id: {requestWithError.ProcessId}) for request activity {requestWithError.Id}. Setting status to Error for the activity. Error:", typeof(WorkflowEngine), requestWithError.Id, requestWithError.RequestId);
                var logMsg = $"Unknown error when checking the process (process id: {requestWithError.ProcessId}) for request activity {requestWithError.Id}. Setting status to Error for the activity. Error:";
                UpdateRestRequestActivityStatus(requestWithError.Id, RequestActionStatus.Error, logMsg);
                UpdateRestRequestWorkflowStatus(requestWithError.RequestWorkflowId, ServiceInstanceRequestStatus.Error, logMsg);
                SendLogInfoMail(requestWithError.Id, requestWithError.RequestId);
            }
        }

        /// <summary>
        /// For each finished activity id, e.g. 42, the role "task_42_manage" is fetched and deleted
        /// when it exists. ProcessId is then set to 'Processed', so the id no longer looks like a
        /// live process.
        /// </summary>
        private static void HandleFinishedRequestActivities()
        {
            var url = Client.BaseAddress + "api/RequestActivity/FinishedWaitingForPostHandling";
            var requestActivitiesReadyForPostHandling = InvokeWebRequestList<RestRequestActivityExtended>(url) ?? new List<RestRequestActivityExtended>();
            foreach (var requestActivity in requestActivitiesReadyForPostHandling.Select(requestActivity => requestActivity.Id))
            {
                var task = InvokeWebRequestObject<RestAuthorizationRole>($"{Client.BaseAddress}api/AuthorizationRole/task_{requestActivity}_manage");
                if (task.Exists)
                {
                    InvokeWebRequestObject<RestAuthorizationRole>($"{Client.BaseAddress}api/AuthorizationRole/task_{requestActivity}_manage", "DELETE");
                    Console.WriteLine($"Successfully removed task role with for RequestActivity with id {requestActivity}.");
                }
                // The body is a single-quoted string literal; Json.NET reads single-quoted strings
                // as strings.
                InvokeWebRequestObject<string>($"{Client.BaseAddress}{string.Format("api/RequestActivity/{0}/SetProcessId", requestActivity)}", "PUT", "'Processed'");
                Console.WriteLine($"Successfully set ProcessId to 'Processed' for RequestActivity with id {requestActivity}");
            }
        }

        /// <summary>
        /// Sends {"status":...,"logMessage":...}; Json.NET writes the enum as its numeric value by
        /// default. The API response, or an empty line on failure, is echoed to the console.
        /// </summary>
        private static void UpdateRestRequestActivityStatus(int requestActivityId, RequestActionStatus status, string logMessage)
        {
            var restCallString = $"{Client.BaseAddress}api/RequestActivity/{requestActivityId}/UpdateStatus";
            dynamic postData = new { status, logMessage };
            var postDataString = JsonConvert.SerializeObject(postData);
            Console.WriteLine($"{InvokeWebRequestObject<string>(restCallString, "PUT", postDataString)}");
        }

        private static void UpdateRestRequestWorkflowStatus(int requestWorkflowId, ServiceInstanceRequestStatus status, string logMessage)
        {
            var restCallString = $"{Client.BaseAddress}api/RequestWorkflow/{requestWorkflowId}/UpdateStatus";
            dynamic postData = new { status, logMessage };
            var postDataString = JsonConvert.SerializeObject(postData);
            Console.WriteLine($"{InvokeWebRequestObject<string>(restCallString, "PUT", postDataString)}");
        }

        private static List<RestRequestActivityExtended> GetActivitiesToRun()
        {
            string url = Client.BaseAddress + "api/RequestActivity/ReadyToRun";
            return InvokeWebRequestList<RestRequestActivityExtended>(url) ?? new List<RestRequestActivityExtended>();
        }

        /// <summary>
        /// Builds the start info for one activity. When the activity names a service account, the
        /// account is fetched, the user is granted window station and desktop access, and the
        /// password is copied into a SecureString. Any failure in that step logs and returns false
        /// before a process is launched.
        /// </summary>
        private static bool ExecuteActivity(RestRequestActivityExtended ra)
        {
            var startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.LoadUserProfile = true;

            if (ra.ServiceAccount != null)
            {
                try
                {
                    var restServiceAccount = InvokeWebRequestObject<RestServiceAccount>($"{Client.BaseAddress}api/ServiceAccount/{ra.ServiceAccount.Id}");
                    var serviceAccount = restServiceAccount.GetServiceAccount();

                    startInfo.UserName = serviceAccount.AccountName;

                    IndentityImpersonationHelper.GrantAccessToWindowStationAndDesktop(startInfo.UserName);

                    var password = serviceAccount.GetPassword();

                    var securePassword = new SecureString();
                    password.ToCharArray().ToList().ForEach(c => securePassword.AppendChar(c));

                    startInfo.Password = securePassword;

                    Log(EventLogEntryType.Information, "Using service account " + startInfo.UserName, typeof(WorkflowEngine), ra.Id, ra.RequestId);
                }
                catch (Exception ex)
                {
                    Log(EventLogEntryType.Error, $"Failed to run activity with id {ra.Id} using service account {startInfo.UserName}. Exception: {ex}", typeof(WorkflowEngine), ra.Id, ra.RequestId);
                    return false;
                }
            }
            // The extension comparison below is case-sensitive, so ".PS1" falls to the default
            // branch. A path with no dot makes LastIndexOf return -1 and Substring throw;
            // ExecuteWorkflows' catch turns that into Error.
            var fileExtension = ra.Path.Substring(ra.Path.LastIndexOf('.')); // e.g. ".exe", ".bat", ".ps1", etc
            switch (fileExtension)    // automaticly checking filetype
            {
                case ".exe":
                    // Example: activity 42 runs its executable with the single argument "/id:42".
                    startInfo.Arguments = "/id:" + ra.Id;
                    startInfo.FileName = ra.Path;
                    break;
                case ".ps1":
                    startInfo.FileName = "powershell.exe";
                    // Example: activity 42 with path C:\s\a.ps1 runs powershell.exe
                    // -NonInteractive & '<proxy path>' /id:42 'C:\s\a.ps1'. Quotes are doubled
                    // because single-quoted PowerShell strings escape ' as '', e.g. O'Neil becomes
                    // 'O''Neil'.
                    startInfo.Arguments = $"-NonInteractive & '{_proxyScriptPath.Replace("'", "''")}' /id:{ra.Id} '{ra.Path.Replace("'", "''")}'";
                    break;
                default:
                    Log(EventLogEntryType.Error, "Unknown request activity type: " + ra.Path, typeof(WorkflowEngine), ra.Id, ra.RequestId);
                    return false;
            }

            return ExecuteActivity(ra, startInfo);
        }

        /// <summary>
        /// Starts the process, retrying while Start returns null; with the retry setting at 3,
        /// Start is called up to 4 times. Reaching the throw lands in the catch below, which logs,
        /// mails and returns false.
        /// </summary>
        private static bool ExecuteActivity(RestRequestActivityExtended ra, ProcessStartInfo startInfo)
        {
            Process process = null;
            try
            {
                process = Process.Start(startInfo);
                int numberOfTries = 0;
                //sometimes start returns null and same process needs to be started multiple times before process gets created
                while (process == null && numberOfTries < Settings.Default.NumberOfRetriesWhenProcessesDoesNotStart)
                {
                    numberOfTries++;
                    Log(EventLogEntryType.Warning, $"The command 'Process.Start(startInfo)' returned null. Try {numberOfTries} of {Settings.Default.NumberOfRetriesWhenProcessesDoesNotStart}", typeof(WorkflowEngine), ra.Id, ra.RequestId);
                    process = Process.Start(startInfo);
                }
                if (process == null)
                    throw new Exception($"The command 'Process.Start(startInfo)' returned null ({Settings.Default.NumberOfRetriesWhenProcessesDoesNotStart} retries made).");

                // Command start logging
                Log(EventLogEntryType.Information, "Started activity with id: " + ra.Id.ToString() + "\nFilename: " + ra.Path + "\nProcess Id: " + process.Id.ToString(), typeof(WorkflowEngine), ra.Id, ra.RequestId);

                // The process id is stored through the API so later cycles can find the process in
                // KillNotRespondingActivities.
                var restCallString = $"{Client.BaseAddress}{string.Format("api/RequestActivity/{0}/SetProcessId", ra.Id)}";
                var processId = process.Id.ToString();
                Console.WriteLine($"{InvokeWebRequestObject<string>(restCallString, "PUT", processId)}");
                return true;
            }
            catch (Exception e)
            {
                Log(EventLogEntryType.Error, "Error running activity with id:" + ra.Id.ToString() + "\nFilename: " + ra.Path + "\nError: " + e.ToString(), typeof(WorkflowEngine), ra.Id, ra.RequestId);
                SendLogInfoMail(ra.Id, ra.RequestId);
                return false;
            }
            finally
            {
                // Dispose only releases this handle; the child process keeps running and is
                // tracked afterwards only by the stored id.
                if (process != null)
                    process.Dispose();
            }
        }

        /// <summary>
        /// Send error log mail
        /// </summary>
        /// <param name="activityId"></param>
        /// <param name="requestId"></param>
        public static void SendLogInfoMail(int activityId, int requestId)
        {
            try
            {
                var ra = GetRestRequestActivityExtended(activityId);
                if (ra != null)
                {
                    MailMessage mailMessage = new MailMessage();
                    var to = InvokeWebRequestObject<string>($"{Client.BaseAddress}api/Setting/OnErrorMailToAddress/SettingValueByName");
                    mailMessage.To.Add(to);
                    var from = InvokeWebRequestObject<string>($"{Client.BaseAddress}api/Setting/WorkflowEngineMailFromAddress/SettingValueByName");
                    mailMessage.From = new MailAddress(from);
                    mailMessage.Subject = $"An activity error has occured in ValneLix (Request ID: {requestId})";

                    // Body example: "Order date: 2020-01-31 14:05", then the requesting user id,
                    // the service name and the activity path, each on its own line.
                    var bodyText = $"Order date: {ra.DateCreated.ToString("yyyy-MM-dd HH:mm")}" + Environment.NewLine;
                    bodyText += $"Requesting user id: {ra.RequestingUserID}" + Environment.NewLine;
                    bodyText += $"Service: {ra.ServiceName}";
                    bodyText += Environment.NewLine;
                    bodyText += $"Activity: {ra.Path}" + Environment.NewLine;
                    mailMessage.Body = bodyText;

                    var logs = GetActivityLogsForRequest(requestId);
                    // One line per log entry in the form "yyyy-MM-dd HH:mm: message"; no
                    // attachment is added when there are no entries.
                    var logsAsString = string.Join(Environment.NewLine, logs.Select(l => l.Timestamp.ToString("yyyy-MM-dd HH:mm") + ": " + l.Message).ToArray());
                    if (!string.IsNullOrEmpty(logsAsString))
                    {
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(logsAsString);
                        System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes);
                        mailMessage.Attachments.Add(new System.Net.Mail.Attachment(stream, "errorLog.txt"));
                    }

                    var mailRelayServer = InvokeWebRequestObject<string>($"{Client.BaseAddress}api/Setting/MailRelayServer/SettingValueByName");
                    var smtpClient = new SmtpClient(mailRelayServer);

                    // test and continue with the service account
                    var mailRelayServiceAccount = InvokeWebRequestObject<string>($"{Client.BaseAddress}api/Setting/MailRelayServiceAccount/SettingValueByName");
                    if (!string.IsNullOrWhiteSpace(mailRelayServiceAccount))
                    {
                        // The account name is embedded in a $filter query with single quotes
                        // doubled, so a name such as O'Neil becomes 'O''Neil'.
                        var serviceAccount = InvokeWebRequestList<RestServiceAccount>(Client.BaseAddress + "api/ServiceAccount?$filter=accountName eq '" + mailRelayServiceAccount.Replace("'", "''") + "'");
                        // An empty result falls back to the process's default network credentials;
                        // otherwise the first matching account's name and password are used.
                        if (serviceAccount.Count < 1)
                        {
                            Log(EventLogEntryType.Information, "No service account with name " + mailRelayServiceAccount + " found. Using default network credentials.", typeof(WorkflowEngine), -1, -1);
                            smtpClient.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        else
                        {
                            var sa = serviceAccount.First().GetServiceAccount();
                            var credential = new NetworkCredential(sa.AccountName, sa.GetPassword());
                            smtpClient.Credentials = credential;
                        }
                    }
                    else
                    {
                        smtpClient.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }

                    // Port
                    var port = 25;
                    // TryParse sets the out value to 0 on failure, so port has to be reassigned to
                    // 25 here.
                    if (!int.TryParse(InvokeWebRequestObject<string>($"{Client.BaseAddress}api/Setting/MailRelayPort/SettingValueByName"), out port))
                    {
                        Log(EventLogEntryType.Error, "Failed to parse value of setting 'MailRelayPort' as a integer value. Using default value ('25').", typeof(WorkflowEngine), -1, -1);
                        port = 25;
                    }
                    smtpClient.Port = port;

                    // Mail enable SSL
                    var enableSsl = false;
                    // On failure TryParse leaves false, which is already the intended default, so
                    // no reassignment is needed.
                    if (!bool.TryParse(InvokeWebRequestObject<string>($"{Client.BaseAddress}api/Setting/MailRelayEnableSSL/SettingValueByName"), out enableSsl))
                    {
                        Log(EventLogEntryType.Error, "Failed to parse value of setting 'MailRealyEnableSSL' as a boolean value. Using default value ('false').", typeof(WorkflowEngine), -1, -1);
                    }
                    smtpClient.EnableSsl = enableSsl;

                    // Send mail
                    smtpClient.Send(mailMessage);
                }

                Log(EventLogEntryType.Information, "Activity error mail sent.", typeof(WorkflowEngine), activityId, requestId);
            }
            catch (Exception x)
            {
                Log(EventLogEntryType.Error, "Failed to send activity error mail. Error: " + x.ToString(), typeof(WorkflowEngine), activityId, requestId);
            }
        }

        /// <summary>
        /// Returns the request's log entries, or an empty list when the call or parsing fails.
        /// </summary>
        private static List<ActivityLog> GetActivityLogsForRequest(int requestId)
        {
            var logs = InvokeWebRequestList<ActivityLog>($"{Client.BaseAddress}api/Request/{requestId}/ActivityLog");
            return logs ?? new List<ActivityLog>();
        }

        /// <summary>
        /// Writes a message to up to three sinks: the ActivityLog API, the console in interactive
        /// mode, and the Windows event log filtered by per-severity settings. The web helpers pass
        /// shouldLogToApi false so that a failed API call does not log itself through another API
        /// call. Severities other than Error, Information and Warning reach only the API.
        /// </summary>
        public static void Log(EventLogEntryType severity, string message, Type source, int activityId, int requestId_notUsed, bool shouldLogToApi = true)
        {
            if (shouldLogToApi)
            {
                // Timestamp is local time in the current culture's default format.
                var activityLog = new RestActivityLog()
                {
                    RequestActivity = new RestRequestActivity() { Id = activityId },
                    Message = message,
                    Timestamp = DateTime.Now.ToString(),
                    Severity = (int)severity,
                    RunTicker = null
                };

                var restCallString = Client.BaseAddress + "api/ActivityLog";
                var postData = JsonConvert.SerializeObject(activityLog);
                Console.WriteLine(InvokeWebRequestObject<RestActivityLog>(restCallString, "POST", postData));
            }
            if (_debugMode)
            {
                if (severity == EventLogEntryType.Error)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("ERROR: " + DateTime.Now.ToShortTimeString());
                    Console.ResetColor();
                    Console.WriteLine(message);
                }
                else if (severity == EventLogEntryType.Information)
                {
                    Console.ForegroundColor = ConsoleColor.DarkGreen;
                    Console.WriteLine("INFORMATION: " + DateTime.Now.ToShortTimeString());
                    Console.ResetColor();
                    Console.WriteLine(message);
                }
                else if (severity == EventLogEntryType.Warning)
                {
                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                    Console.WriteLine("WARNING: " + DateTime.Now.ToShortTimeString());
                    Console.ResetColor();
                    Console.WriteLine(message);
                }
            }
            // The event source is named after the type's full name and is created under the
            // Application log on first use; creating a source requires administrative rights.
            if (!EventLog.SourceExists(source.ToString()))
            {
                EventLog.CreateEventSource(source.ToString(), "Application");
            }

            // Messages shorter than the limit pass unchanged; longer ones keep only their first
            // 31800 characters.
            var messageToLog = message.Length < MaxEventLogMessageSize ? message : message.Substring(0, MaxEventLogMessageSize);
            if ((severity == EventLogEntryType.Error && Settings.Default.LogErrorEventsToEventLog) ||
                (severity == EventLogEntryType.Information && Settings.Default.LogInformationEventsToEventLog) ||
                (severity == EventLogEntryType.Warning && Settings.Default.LogWarningEventsToEventLog))
            {
                EventLog.WriteEntry(source.ToString(), messageToLog, severity);
            }
        }

        #region API calls

        /// <summary>
        /// Returns the activity with extra details, or null when the call or parsing fails.
        /// </summary>
        private static RestRequestActivityExtended GetRestRequestActivityExtended(int RestRequestActivityExtendedId)
        {
            return InvokeWebRequestObject<RestRequestActivityExtended>($"{Client.BaseAddress}api/RequestActivityExtended/{RestRequestActivityExtendedId}");
        }

        /// <summary>
        /// Sends one request with Windows default credentials and deserializes the whole response
        /// body as T. PUT or POST with a body, and any DELETE, also carry the XSRF cookies and
        /// header and write the body, which is empty when postData is null. Any failure, including
        /// a non-success status, which makes GetResponse throw, is logged without the API and
        /// returns null.
        /// </summary>
        public static T InvokeWebRequestObject<T>(string url, string method = "GET", string postData = null) where T : class
        {
            var resultJson = string.Empty;

            try
            {
                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = method.ToUpper();
                request.ContentType = "application/json";
                request.UseDefaultCredentials = true;
                // These comparisons are case-sensitive, while the method sent is upper-cased, so
                // "put" would go out as PUT without a body or tokens.
                if ((method == "PUT" || method == "POST") && postData != null ||
                         method == "DELETE")
                {
                    // Returns an anonymous object, read dynamically here for its two values; the
                    // first call fetches and caches the token string.
                    dynamic token = GetAPToken();

                    request.CookieContainer = new CookieContainer();
                    // Both cookies are scoped to the request host and the root path, and the token
                    // is also repeated in the X-XSRF-TOKEN header.
                    request.CookieContainer.Add((Cookie)Activator.CreateInstance(
                        typeof(Cookie),
                        "XSRF-TOKEN",
                        token.XSRFToken,
                        "/",
                        request.RequestUri.Host));
                    request.CookieContainer.Add((Cookie)Activator.CreateInstance(
                        typeof(Cookie),
                        "XSRF-COOKIE",
                        token.XSRFCookie,
                        "/",
                        request.RequestUri.Host));
                    request.Headers.Add("X-XSRF-TOKEN", token.XSRFToken);

                    using (var stream = new StreamWriter(request.GetRequestStream()))
                    {
                        stream.Write(postData);
                        stream.Flush();
                    }
                }

                var response = (HttpWebResponse)request.GetResponse();
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    resultJson = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log(EventLogEntryType.Error, "Failed to connect to API uri: '" + url + "' with method '" + method + "'. Exception: " + ex.Message, typeof(WorkflowEngine), -1, -1, false);
                return default(T);
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(resultJson);
            }
            catch (Exception ex)
            {
                Log(EventLogEntryType.Error, "Error parsing JSON after invoking api: '" + url + "' with method '" + method + "'. Exception: " + ex.Message, typeof(WorkflowEngine), -1, -1, false);
                return default(T);
            }
        }

        /// <summary>
        /// Like InvokeWebRequestObject, but it sends no XSRF cookies or header, and it expects an
        /// object wrapping a "records" array, e.g. {"records":[{...},{...}]}. A bare array or a
        /// missing "records" key throws during parsing and yields an empty list, as does any
        /// connection failure, so callers never receive null.
        /// </summary>
        public static List<T> InvokeWebRequestList<T>(string url, string method = "GET", string postData = null) where T : class
        {
            var resultJson = string.Empty;

            try
            {
                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = method.ToUpper();
                request.ContentType = "application/json";
                request.UseDefaultCredentials = true;

                if ((method == "PUT" || method == "POST") && postData != null ||
                         method == "DELETE")
                {
                    using (var stream = new StreamWriter(request.GetRequestStream()))
                    {
                        stream.Write(postData);
                        stream.Flush();
                    }
                }


                var response = (HttpWebResponse)request.GetResponse();
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    resultJson = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log(EventLogEntryType.Error, "Failed to connect to API uri: '" + url + "' with method '" + method + "'. Exception: " + ex.Message, typeof(WorkflowEngine), -1, -1, false);
                return new List<T>();
            }

            try
            {
                var jObject = JsonConvert.DeserializeObject<JObject>(resultJson);
                return jObject.Value<JArray>("records").ToObject<List<T>>();
            }
            catch (Exception ex)
            {
                Log(EventLogEntryType.Error, "Error parsing JSON after invoking api: '" + url + "' with method '" + method + "'. Exception: " + ex.Message, typeof(WorkflowEngine), -1, -1, false);
                return new List<T>();
            }
        }

        /// <summary>
        /// Splits the cached "token:cookie" string, e.g. "abc:def" gives XSRFToken "abc" and
        /// XSRFCookie "def". The value is fetched with a GET, which does not request a token
        /// itself, so there is no loop, and it is kept for the life of the process.
        /// </summary>
        private static object GetAPToken()
        {
            if (string.IsNullOrEmpty(_apToken))
            {
                _apToken = InvokeWebRequestObject<string>($"{Client.BaseAddress}api/session/tokens");
            }
            var parts = _apToken.Split(':');
            return new
            {
                XSRFToken = parts[0],
                XSRFCookie = parts[1]
            };
        }
        #endregion

        /// <summary>
        /// Standard container disposal followed by the ServiceBase cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name the service control manager uses for this service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "ValneLix Workflow Engine";
        }

    }
}
