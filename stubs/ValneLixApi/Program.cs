// Stand-in for the ValneLix REST API that the workflow engine calls. It serves the endpoints of
// WorkflowEngine.cs on 127.0.0.1:PORT over an in-memory store loaded from a JSON file (see example.json):
// settings, activities, workflows, authorization roles, service accounts and activity logs. Lists are
// wrapped in {"records":[...]}, writes need the XSRF token of the tokens endpoint, every status change is
// kept in "statusLog", and GET /dump returns the whole store, with what the engine wrote.
// POST /API/Encrypt and /API/Decrypt take {"value":...}: AES with a key made at start, the IV and an
// HMAC-SHA256 of IV and cipher text sent with it, so a value not encrypted here is refused.
// Paths listed in the file's "answerGarbage" are answered with text that is not JSON.
// Usage: mono ValneLixApi.exe <data file> <port>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValneLixApi
{
    public static class Program
    {
        // RequestActionStatus values of the Domain.
        private const int Waiting = 0, Complete = 1, Started = 4;

        private static readonly string XsrfToken = Guid.NewGuid().ToString("N");
        private static readonly string XsrfCookie = Guid.NewGuid().ToString("N");
        private static readonly Aes Cipher = Aes.Create();
        private static readonly HMACSHA256 Mac = new HMACSHA256();
        private static JObject _store;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ValneLixApi.exe <data file> <port>");
                return 2;
            }
            _store = JObject.Parse(File.ReadAllText(args[0]));
            foreach (string table in new[] { "activities", "workflows", "roles", "serviceAccounts", "activityLogs", "statusLog", "answerGarbage" })
            {
                if (_store[table] == null)
                    _store[table] = new JArray();
            }
            if (_store["settings"] == null)
                _store["settings"] = new JObject();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[1]) + "/");
            listener.Start();
            Console.WriteLine("ValneLix API stand-in on http://127.0.0.1:" + args[1] + "/");
            while (true)
                Serve(listener.GetContext());
        }

        private static void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream))
                body = reader.ReadToEnd();
            // Slashes at either end are dropped, so "//api/session/tokens" is "/api/session/tokens".
            string path = request.Url.AbsolutePath.Trim('/');
            string method = request.HttpMethod;
            int status = 200;
            string answer;
            try
            {
                if (_store["answerGarbage"].Any(g => Is((string)g, path)))
                    answer = "<html><body>Server Error</body></html>";
                else if (method != "GET" && !path.EndsWith("/NotCompleted", StringComparison.OrdinalIgnoreCase) && !HasXsrfToken(request))
                {
                    status = 403;
                    answer = Text("The XSRF token is missing or wrong.");
                }
                else
                {
                    lock (_store)
                        answer = Answer(method, path.Split('/'), request.QueryString["$filter"], body);
                    if (answer == null)
                    {
                        status = 404;
                        answer = Text("Not found: " + method + " " + path);
                    }
                }
            }
            catch (Exception e)
            {
                status = 400;
                answer = Text(e.Message);
            }
            Console.WriteLine(method + " " + request.Url.PathAndQuery + " " + status);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static bool HasXsrfToken(HttpListenerRequest request)
        {
            Cookie cookie = request.Cookies["XSRF-COOKIE"];
            return request.Headers["X-XSRF-TOKEN"] == XsrfToken && cookie != null && cookie.Value == XsrfCookie;
        }

        /// <summary>The answer to a request, or null when nothing is found there.</summary>
        private static string Answer(string method, string[] p, string filter, string body)
        {
            if (p.Length == 1 && Is(p[0], "dump") && method == "GET")
                return _store.ToString();
            if (p.Length < 2 || !Is(p[0], "api"))
                return null;
            string resource = p[1];
            string action = p.Length > 3 ? p[3] : null;

            if (Is(resource, "Setting") && p.Length == 4 && Is(action, "SettingValueByName") && method == "GET")
            {
                JToken value = ((JObject)_store["settings"]).GetValue(p[2], StringComparison.OrdinalIgnoreCase);
                return value == null ? null : JsonConvert.SerializeObject((string)value);
            }
            if (Is(resource, "session") && p.Length == 3 && Is(p[2], "tokens") && method == "GET")
                return JsonConvert.SerializeObject(XsrfToken + ":" + XsrfCookie);

            if (Is(resource, "Encrypt") && p.Length == 2 && method == "POST")
                return Text(Encrypt((string)Value(JObject.Parse(body), "value")));
            if (Is(resource, "Decrypt") && p.Length == 2 && method == "POST")
                return Text(Decrypt((string)Value(JObject.Parse(body), "value")));

            if (Is(resource, "RequestActivity") && p.Length == 3)
            {
                var activities = _store["activities"];
                if (Is(p[2], "FinishedWaitingForPostHandling") && method == "GET")
                    return Records(activities.Where(a => (int)a["status"] == Complete && (string)a["processId"] != "Processed"));
                if (Is(p[2], "Running") && method == "GET")
                    return Records(activities.Where(a => (int)a["status"] == Started));
                if (Is(p[2], "ReadyToRun") && method == "GET")
                    return Records(activities.Where(a => (int)a["status"] == Waiting));
                if (Is(p[2], "NotCompleted") && method == "POST")
                {
                    var ids = JArray.Parse(body).Select(id => (int)id).ToList();
                    return Records(activities.Where(a => ids.Contains((int)a["id"]) && (int)a["status"] != Complete));
                }
            }
            if (Is(resource, "RequestActivity") && p.Length == 4 && method == "PUT")
            {
                JToken activity = Find("activities", p[2]);
                if (activity == null)
                    return null;
                if (Is(action, "SetProcessId"))
                {
                    // The engine sends a bare number or 'Processed'.
                    activity["processId"] = body.Trim().Trim('\'', '"');
                    return Text("ProcessId of request activity " + p[2] + " set to " + activity["processId"]);
                }
                if (Is(action, "UpdateStatus"))
                    return UpdateStatus("RequestActivity", activity, body);
            }
            if (Is(resource, "RequestWorkflow") && p.Length == 4 && Is(action, "UpdateStatus") && method == "PUT")
            {
                JToken workflow = Find("workflows", p[2]);
                if (workflow == null)
                {
                    workflow = new JObject { ["id"] = int.Parse(p[2]) };
                    ((JArray)_store["workflows"]).Add(workflow);
                }
                return UpdateStatus("RequestWorkflow", workflow, body);
            }
            if (Is(resource, "RequestActivityExtended") && p.Length == 3 && method == "GET")
                return Find("activities", p[2])?.ToString();

            if (Is(resource, "AuthorizationRole") && p.Length == 3)
            {
                var roles = (JArray)_store["roles"];
                JToken role = roles.FirstOrDefault(r => Is((string)r, p[2]));
                if (method == "DELETE")
                    role?.Remove();
                else if (method != "GET")
                    return null;
                return new JObject { ["name"] = p[2], ["exists"] = role != null && method == "GET" }.ToString();
            }

            if (Is(resource, "ServiceAccount") && method == "GET")
            {
                if (p.Length == 3)
                    return Find("serviceAccounts", p[2])?.ToString();
                if (p.Length == 2)
                    return Records(_store["serviceAccounts"].Where(a => Matches(a, filter)));
            }

            if (Is(resource, "Request") && p.Length == 4 && Is(action, "ActivityLog") && method == "GET")
            {
                int requestId = int.Parse(p[2]);
                var activityIds = _store["activities"].Where(a => (int)a["requestId"] == requestId).Select(a => (int)a["id"]).ToList();
                return Records(_store["activityLogs"].Where(l => activityIds.Contains((int)l["requestActivity"]["id"])));
            }
            if (Is(resource, "ActivityLog") && p.Length == 2 && method == "POST")
            {
                var posted = JObject.Parse(body);
                var logs = (JArray)_store["activityLogs"];
                var log = new JObject
                {
                    ["id"] = logs.Count + 1,
                    ["requestActivity"] = new JObject { ["id"] = (int)Value(Value(posted, "RequestActivity"), "Id") },
                    ["message"] = Value(posted, "Message"),
                    // Sent as DateTime.Now.ToString() in the engine's culture, which is this machine's.
                    ["timestamp"] = DateTime.Parse((string)Value(posted, "Timestamp")),
                    ["severity"] = Value(posted, "Severity"),
                    ["runTicker"] = Value(posted, "RunTicker")
                };
                logs.Add(log);
                return log.ToString();
            }
            return null;
        }

        private static string Encrypt(string value)
        {
            Cipher.GenerateIV();
            byte[] data = Encoding.UTF8.GetBytes(value);
            byte[] sealedData = Cipher.IV.Concat(Cipher.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).ToArray();
            return Convert.ToBase64String(sealedData.Concat(Mac.ComputeHash(sealedData)).ToArray());
        }

        private static string Decrypt(string text)
        {
            byte[] all = Convert.FromBase64String(text);
            byte[] sealedData = all.Take(all.Length - 32).ToArray();
            if (sealedData.Length < 32 || !Mac.ComputeHash(sealedData).SequenceEqual(all.Skip(sealedData.Length)))
                throw new CryptographicException("The value was not encrypted here or has been changed.");
            byte[] data = Cipher.CreateDecryptor(Cipher.Key, sealedData.Take(16).ToArray()).TransformFinalBlock(sealedData, 16, sealedData.Length - 16);
            return Encoding.UTF8.GetString(data);
        }

        private static string UpdateStatus(string kind, JToken entity, string body)
        {
            var update = JObject.Parse(body);
            entity["status"] = Value(update, "status");
            ((JArray)_store["statusLog"]).Add(new JObject
            {
                ["kind"] = kind,
                ["id"] = entity["id"],
                ["status"] = entity["status"],
                ["logMessage"] = Value(update, "logMessage")
            });
            return Text("Status of " + kind + " " + entity["id"] + " set to " + entity["status"]);
        }

        /// <summary>An OData filter of the form "name eq 'value'" (quotes doubled); none matches all.</summary>
        private static bool Matches(JToken item, string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return true;
            int eq = filter.IndexOf(" eq '", StringComparison.Ordinal);
            if (eq < 0 || !filter.EndsWith("'"))
                throw new ArgumentException("Unsupported $filter: " + filter);
            string value = filter.Substring(eq + 5, filter.Length - eq - 6).Replace("''", "'");
            return string.Equals((string)Value((JObject)item, filter.Substring(0, eq).Trim()), value, StringComparison.OrdinalIgnoreCase);
        }

        private static JToken Find(string table, string id)
        {
            return _store[table].FirstOrDefault(item => (string)item["id"] == id);
        }

        private static JToken Value(JToken item, string name)
        {
            return ((JObject)item).GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static string Records(System.Collections.Generic.IEnumerable<JToken> items)
        {
            return new JObject { ["records"] = new JArray(items) }.ToString();
        }

        private static string Text(string text)
        {
            return JsonConvert.SerializeObject(text);
        }

        private static bool Is(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
