using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalnelorValneLix.Tests.WorkflowEngine
{
    public class WorkflowEngineTests : IClassFixture<WorkflowEngineTests.Run>
    {
        /// <summary>
        /// One engine run over four activities: 1 a ready .exe (run as a service account) that ends without
        /// completing, 2 a finished one, 3 of an unknown file type, 4 without an extension, whose request's
        /// activity logs the API answers with garbage.
        /// </summary>
        public class Run : EngineRun
        {
            public readonly string Exe;
            public readonly JObject Store;

            public Run()
            {
                Exe = Path.Combine(Folder, "activity.exe");
                File.WriteAllText(Exe, "#!/bin/sh\necho \"$$ $*\" > \"$0.args\"\n");
                Process.Start("chmod", "+x " + Exe).WaitForExit();
                var activities = new JArray(Activity(1, Exe), Activity(2, Exe, 1, "4242"),
                    Activity(3, Path.Combine(Folder, "activity.bat")), Activity(4, "noextension"));
                activities[0]["serviceAccount"] = new JObject { ["id"] = 1 };
                try
                {
                    Start(activities, "api/Request/14/ActivityLog");
                    WaitFor(d => Mails.Count >= 2 && (string)d["activities"][1]["processId"] == "Processed"
                        && d["activities"].All(a => (int)a["status"] != 0 && (int)a["status"] != 4));
                    Store = Dump();
                }
                finally
                {
                    Stop();
                }
            }
        }

        private readonly Run _run;

        public WorkflowEngineTests(Run run)
        {
            _run = run;
        }

        private int[] Statuses(string kind, int id)
        {
            return _run.Store["statusLog"].Where(s => (string)s["kind"] == kind && (int)s["id"] == id).Select(s => (int)s["status"]).ToArray();
        }

        private string Log(int activityId)
        {
            return string.Join("\n", _run.Store["activityLogs"].Where(l => (int)l["requestActivity"]["id"] == activityId).Select(l => (string)l["message"]));
        }

        private string Mail(int requestId)
        {
            return _run.Mails.Single(m => m.Contains("Subject: An activity error has occured in ValneLix (Request ID: " + requestId + ")"));
        }

        [Fact]
        public void StartsAReadyExeAndSetsItToErrorWhenItsProcessEndsWithoutCompleting()
        {
            string[] args = File.ReadAllText(_run.Exe + ".args").Trim().Split(' ');
            Assert.Equal("/id:1", args[1]);
            Assert.Equal(args[0], (string)_run.Store["activities"][0]["processId"]);
            Assert.Equal(new[] { 4, 2 }, Statuses("RequestActivity", 1));
            Assert.Equal(new[] { 5 }, Statuses("RequestWorkflow", 21));
            Assert.Contains("Using service account svc-test", Log(1));
            Assert.Contains("Started activity with id: 1", Log(1));
            Assert.Contains("Started activity with id: 1", _run.EventLog());
            string mail = Mail(11);
            Assert.Contains("Activity: " + _run.Exe, mail);
            Assert.Contains("errorLog.txt", mail);
        }

        [Fact]
        public void RemovesTheTaskRoleOfAFinishedActivityAndMarksItProcessed()
        {
            Assert.Empty(_run.Store["roles"]);
            Assert.Equal("Processed", (string)_run.Store["activities"][1]["processId"]);
            Assert.Empty(Statuses("RequestActivity", 2));
        }

        [Fact]
        public void SetsActivitiesThatCannotRunToErrorAndTakesAGarbledListAsEmpty()
        {
            Assert.Equal(new[] { 4, 2 }, Statuses("RequestActivity", 3));
            Assert.Equal(new[] { 5 }, Statuses("RequestWorkflow", 23));
            Assert.Contains("Unknown request activity type: " + Path.Combine(_run.Folder, "activity.bat"), Log(3));
            Assert.Equal(new[] { 4, 2 }, Statuses("RequestActivity", 4));
            Assert.Contains("ArgumentOutOfRangeException", Log(4));
            Assert.Contains("Error parsing JSON after invoking api: 'http://", _run.EventLog());
            Assert.DoesNotContain("errorLog.txt", Mail(14));
        }

        [Fact]
        public void IsBuiltAtOnceWhileTheApiIsUnreachable()
        {
            // Nothing answers on the default ApplicationUrl in the test host; the root folder is
            // fetched on the first cycle, so the service manager is not kept waiting.
            Assert.True(Task.Run(() => new global::Galnelor.ValneLix.WorkflowEngine.WorkflowEngine()).Wait(10000));
        }

        [Fact]
        public void RunsAPowerShellActivityThroughTheProxy()
        {
            using (var run = new EngineRun())
            {
                string script = Path.Combine(run.Folder, "activity.ps1");
                File.WriteAllText(script, "param($Id)\nSet-Content -Path \"$PSCommandPath.args\" -Value $Id\n");
                run.Start(new JArray(EngineRun.Activity(5, script)));
                run.WaitFor(d => File.Exists(script + ".args") && File.ReadAllText(script + ".args").Trim().Length > 0);
                Assert.Equal("/id:5", File.ReadAllText(script + ".args").Trim());
            }
        }
    }
}
