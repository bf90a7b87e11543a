using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GalnelorValneLix.Tests.WorkflowEngine
{
    /// <summary>
    /// Runs the workflow engine as a user does, under mono-service against stubs/ValneLixApi, with the
    /// stand-in powershell.exe on its PATH, a local event log and a loopback SMTP listener for its mails.
    /// </summary>
    public class EngineRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "valnelix-engine-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Mails = new List<string>();
        private readonly int _apiPort = TestPaths.FreePort();
        private readonly TcpListener _smtp = new TcpListener(IPAddress.Loopback, 0);
        private Process _api, _engine;

        public EngineRun()
        {
            Directory.CreateDirectory(Folder);
        }

        public static JObject Activity(int id, string path, int status = 0, string processId = null)
        {
            return JObject.FromObject(new
            {
                id, requestId = 10 + id, requestWorkflowId = 20 + id, path, status, processId, serviceAccount = (object)null,
                dateCreated = new DateTime(2024, 5, 6, 10, 30, 0), requestingUserID = "jdoe", serviceName = "New laptop"
            });
        }

        /// <summary>Starts the API over the given activities, then the engine with a one-second timer.</summary>
        public void Start(JArray activities, params string[] answerGarbage)
        {
            _smtp.Start();
            new Thread(ServeSmtp) { IsBackground = true }.Start();
            var settings = new JObject
            {
                ["ValneLixRootFolder"] = Path.Combine(TestPaths.Root, "Galnelor.ValneLix.WorkflowEngine") + "/",
                ["OnErrorMailToAddress"] = "helpdesk@example.org",
                ["WorkflowEngineMailFromAddress"] = "valnelix@example.org",
                ["MailRelayServer"] = "127.0.0.1",
                ["MailRelayPort"] = ((IPEndPoint)_smtp.LocalEndpoint).Port.ToString()
            };
            var data = new JObject
            {
                ["settings"] = settings, ["activities"] = activities, ["roles"] = new JArray("task_2_manage"),
                ["serviceAccounts"] = JArray.Parse("[{'id':1,'accountName':'svc-test','password':'pw'}]"),
                ["answerGarbage"] = new JArray(answerGarbage)
            };
            File.WriteAllText(Path.Combine(Folder, "data.json"), data.ToString());
            _api = TestPaths.StartMono(TestPaths.Output("ValneLixApi.exe"), "\"" + Path.Combine(Folder, "data.json") + "\" " + _apiPort);
            _api.StandardOutput.ReadLine();
            new Thread(() => _api.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();

            string exe = TestPaths.Output("Galnelor.ValneLix.WorkflowEngine.exe");
            XDocument config = XDocument.Load(Path.Combine(TestPaths.Root, "Galnelor.ValneLix.WorkflowEngine", "App.config"));
            foreach (XElement setting in config.Descendants("setting"))
            {
                string name = (string)setting.Attribute("name");
                if (name == "ApplicationUrl") setting.Element("value").Value = "http://127.0.0.1:" + _apiPort + "/";
                if (name == "TimerIntervalSeconds") setting.Element("value").Value = "1";
            }
            config.Save(exe + ".config");
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Folder, "lock") + " " + exe)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["PATH"] = Path.Combine(TestPaths.Root, "stubs", "powershell") + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "eventlog");
            _engine = Process.Start(info);
            _engine.BeginOutputReadLine();
        }

        /// <summary>The API's store, with all the engine wrote.</summary>
        public JObject Dump()
        {
            using (var client = new WebClient())
                return JObject.Parse(client.DownloadString("http://127.0.0.1:" + _apiPort + "/dump"));
        }

        public void WaitFor(Func<JObject, bool> done)
        {
            for (int i = 0; i < 240 && !done(Dump()); i++)
                Thread.Sleep(250);
        }

        public string EventLog()
        {
            string folder = Path.Combine(Folder, "eventlog");
            return Directory.Exists(folder)
                ? string.Concat(Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.ReadAllText))
                : "";
        }

        public void Stop()
        {
            foreach (Process process in new[] { _engine, _api })
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
            _smtp.Stop();
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Folder, true);
        }

        /// <summary>Takes mails as an SMTP server does and keeps each message's text.</summary>
        private void ServeSmtp()
        {
            while (true)
            {
                TcpClient client;
                try { client = _smtp.AcceptTcpClient(); }
                catch (SocketException) { return; }
                using (client)
                {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 localhost");
                    var mail = new StringBuilder();
                    bool inData = false;
                    string line;
                    while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                    {
                        if (inData && line == ".")
                        {
                            lock (Mails) Mails.Add(mail.ToString());
                            mail.Clear();
                            inData = false;
                        }
                        else if (inData)
                        {
                            mail.AppendLine(line);
                            continue;
                        }
                        inData = line.StartsWith("DATA");
                        writer.WriteLine(inData ? "354 Go on" : "250 OK");
                    }
                    writer.WriteLine("221 Bye");
                }
            }
        }
    }
}
