// Part of the cloud services stand-in: Apple Device Enrollment Program (DEP) under /dep. Checks the
// OAuth 1.0a (HMAC-SHA1) signature of the session request, hands out session tokens, pages through the
// devices with cursors, reports changes since a cursor (sync), gives device details, disowns devices, and
// keeps profiles and their assignments.
// Errors are JSON strings such as "EXPIRED_CURSOR".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudServices
{
    public class DepService
    {
        private class Cursor
        {
            public int Offset;
            public int ChangeSeq;
            public DateTime Issued;
        }

        private class Change
        {
            public int Seq;
            public string Serial;
            public string OpType;
            public DateTime Date;
        }

        private readonly JObject credentials;
        private readonly JObject account;
        private readonly List<JObject> devices = new List<JObject>();
        private readonly List<Change> changes = new List<Change>();
        private readonly Dictionary<string, Cursor> cursors = new Dictionary<string, Cursor>();
        private readonly Dictionary<string, JObject> profiles = new Dictionary<string, JObject>();
        private readonly HashSet<string> sessions = new HashSet<string>();
        private int changeSeq;

        /// <summary>
        /// How long a cursor stays usable (Apple: 7 days).
        /// </summary>
        public TimeSpan CursorLifetime { get; set; } = TimeSpan.FromDays(7);

        /// <summary>
        /// The server token file content: consumer_key, consumer_secret, access_token, access_secret.
        /// </summary>
        public string CredentialsJson { get { return credentials.ToString(); } }

        public DepService(JObject data)
        {
            credentials = (JObject)data["credentials"];
            account = (JObject)data["account"];
            foreach (JObject device in (JArray)data["devices"])
                devices.Add(device);
        }

        /// <summary>
        /// A device newly assigned to this server; the next sync reports it as added.
        /// </summary>
        public void AddDevice(JObject device)
        {
            lock (this)
            {
                device["profile_status"] = "empty";
                devices.Add(device);
                Changed((string)device["serial_number"], "added");
            }
        }

        public void Handle(Exchange x)
        {
            if (x.Path == "session")
            {
                if (!ValidSignature(x))
                {
                    x.Json(401, "UNAUTHORIZED");
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                sessions.Add(token);
                x.Json(new JObject { { "auth_session_token", token } });
                return;
            }
            if (!sessions.Contains(x.Header("X-ADM-Auth-Session") ?? ""))
            {
                x.Json(401, "UNAUTHORIZED");
                return;
            }
            string route = x.Method + " " + x.Path;
            switch (route)
            {
                case "GET account": x.Json(account); break;
                case "POST server/devices": FetchDevices(x, x.JsonBody()); break;
                case "POST devices/sync": SyncDevices(x, x.JsonBody()); break;
                case "POST profile": DefineProfile(x, x.JsonBody()); break;
                case "PUT profile/devices": AssignProfile(x, x.JsonBody()); break;
                case "GET profile": FetchProfile(x, x.Query["profile_uuid"]); break;
                case "POST devices": EachDevice(x, (serial, device) => device == null
                    ? new JObject { { "response_status", "NOT_FOUND" } } : new JObject(device.Properties()) { { "response_status", "SUCCESS" } }); break;
                case "POST devices/disown": EachDevice(x, (serial, device) => Disown(device)); break;
                case "DELETE profile/devices": EachDevice(x, (serial, device) => RemoveProfile(device)); break;
                default: x.Json(404, "NOT_FOUND"); break;
            }
        }

        private void FetchDevices(Exchange x, JObject body)
        {
            int limit = Limit(body);
            int offset = 0;
            if (body["cursor"] != null)
            {
                Cursor cursor = Lookup(x, (string)body["cursor"]);
                if (cursor == null)
                    return;
                offset = cursor.Offset;
            }
            List<JObject> page = devices.Skip(offset).Take(limit).ToList();
            x.Json(DeviceList(page.Select(d => (JObject)d.DeepClone()), NewCursor(offset + page.Count, changeSeq), offset + page.Count < devices.Count));
        }

        private void SyncDevices(Exchange x, JObject body)
        {
            if (body["cursor"] == null)
            {
                x.Json(400, "CURSOR_REQUIRED");
                return;
            }
            Cursor cursor = Lookup(x, (string)body["cursor"]);
            if (cursor == null)
                return;
            List<Change> pending = changes.Where(c => c.Seq > cursor.ChangeSeq).ToList();
            List<Change> page = pending.Take(Limit(body)).ToList();
            IEnumerable<JObject> reported = page.Select(c =>
            {
                JObject device = (JObject)(devices.FirstOrDefault(d => (string)d["serial_number"] == c.Serial) ?? new JObject { { "serial_number", c.Serial } }).DeepClone();
                device["op_type"] = c.OpType;
                device["op_date"] = c.Date;
                return device;
            });
            int seq = page.Count > 0 ? page.Last().Seq : cursor.ChangeSeq;
            x.Json(DeviceList(reported, NewCursor(devices.Count, seq), pending.Count > page.Count));
        }

        private void DefineProfile(Exchange x, JObject profile)
        {
            if (string.IsNullOrEmpty((string)profile["url"]))
            {
                x.Json(400, "CONFIG_URL_REQUIRED");
                return;
            }
            if (string.IsNullOrEmpty((string)profile["profile_name"]))
            {
                x.Json(400, "CONFIG_NAME_REQUIRED");
                return;
            }
            string uuid = Guid.NewGuid().ToString("N").ToUpperInvariant();
            JArray serials = profile["devices"] as JArray ?? new JArray();
            profile.Remove("devices");
            profile["profile_uuid"] = uuid;
            profiles[uuid] = profile;
            x.Json(new JObject { { "profile_uuid", uuid }, { "devices", Assign(uuid, serials) } });
        }

        private void AssignProfile(Exchange x, JObject body)
        {
            string uuid = (string)body["profile_uuid"];
            if (string.IsNullOrEmpty(uuid))
            {
                x.Json(400, "PROFILE_UUID_REQUIRED");
                return;
            }
            if (!profiles.ContainsKey(uuid))
            {
                x.Json(400, "PROFILE_NOT_FOUND");
                return;
            }
            JArray serials = body["devices"] as JArray;
            if (serials == null || serials.Count == 0)
            {
                x.Json(400, "DEVICE_ID_REQUIRED");
                return;
            }
            x.Json(new JObject { { "profile_uuid", uuid }, { "devices", Assign(uuid, serials) } });
        }

        private JObject Assign(string uuid, JArray serials)
        {
            return Each(serials, (serial, device) =>
            {
                if (device == null)
                    return "NOT_ACCESSIBLE";
                device["profile_uuid"] = uuid;
                device["profile_status"] = "assigned";
                device["profile_assign_time"] = DateTime.UtcNow;
                Changed(serial, "modified");
                return "SUCCESS";
            });
        }

        /// <summary>
        /// Answers {"devices":{serial: result}} for the serial numbers of the request body.
        /// </summary>
        private void EachDevice(Exchange x, Func<string, JObject, JToken> result)
        {
            JArray serials = x.JsonBody()["devices"] as JArray;
            if (serials == null || serials.Count == 0)
                x.Json(400, "DEVICE_ID_REQUIRED");
            else
                x.Json(new JObject { { "devices", Each(serials, result) } });
        }

        /// <summary>
        /// result(serial, device) for each serial number, the device null where this server has none.
        /// </summary>
        private JObject Each(JArray serials, Func<string, JObject, JToken> result)
        {
            JObject results = new JObject();
            foreach (string serial in serials.Select(s => (string)s))
                results[serial] = result(serial, devices.FirstOrDefault(d => (string)d["serial_number"] == serial));
            return results;
        }

        private string Disown(JObject device)
        {
            if (device == null)
                return "NOT_ACCESSIBLE";
            devices.Remove(device);
            Changed((string)device["serial_number"], "deleted");
            return "SUCCESS";
        }

        private string RemoveProfile(JObject device)
        {
            if (device == null || device["profile_uuid"] == null)
                return device == null ? "NOT_ACCESSIBLE" : "FAILED";
            device.Remove("profile_uuid");
            device["profile_status"] = "removed";
            Changed((string)device["serial_number"], "modified");
            return "SUCCESS";
        }

        /// <summary>
        /// The profile as defined, with the serial numbers of the devices it is assigned to.
        /// </summary>
        private void FetchProfile(Exchange x, string uuid)
        {
            JObject profile;
            if (string.IsNullOrEmpty(uuid))
                x.Json(400, "PROFILE_UUID_REQUIRED");
            else if (!profiles.TryGetValue(uuid, out profile))
                x.Json(400, "PROFILE_NOT_FOUND");
            else
                x.Json(new JObject(profile.Properties()) { { "devices", new JArray(devices.Where(d => (string)d["profile_uuid"] == uuid).Select(d => d["serial_number"])) } });
        }

        private void Changed(string serial, string opType)
        {
            changes.Add(new Change { Seq = ++changeSeq, Serial = serial, OpType = opType, Date = DateTime.UtcNow });
        }

        private static int Limit(JObject body)
        {
            int limit = body["limit"] != null ? (int)body["limit"] : 100;
            return Math.Max(1, Math.Min(limit, 1000));
        }

        private Cursor Lookup(Exchange x, string id)
        {
            Cursor cursor;
            if (!cursors.TryGetValue(id ?? "", out cursor))
            {
                x.Json(400, "INVALID_CURSOR");
                return null;
            }
            if (DateTime.UtcNow - cursor.Issued >= CursorLifetime)
            {
                x.Json(400, "EXPIRED_CURSOR");
                return null;
            }
            return cursor;
        }

        private string NewCursor(int offset, int seq)
        {
            string id = Guid.NewGuid().ToString("N");
            cursors[id] = new Cursor { Offset = offset, ChangeSeq = seq, Issued = DateTime.UtcNow };
            return id;
        }

        private static JObject DeviceList(IEnumerable<JObject> page, string cursor, bool more)
        {
            return new JObject
            {
                { "cursor", cursor },
                { "fetched_until", DateTime.UtcNow },
                { "more_to_follow", more },
                { "devices", new JArray(page) }
            };
        }

        /// <summary>
        /// Recomputes the HMAC-SHA1 signature (RFC 5849) over the request as received, with the
        /// secrets of this server's token.
        /// </summary>
        private bool ValidSignature(Exchange x)
        {
            string header = x.Header("Authorization") ?? "";
            if (!header.StartsWith("OAuth "))
                return false;
            Dictionary<string, string> oauth = new Dictionary<string, string>();
            foreach (string part in header.Substring(6).Split(','))
            {
                string[] kv = part.Trim().Split(new[] { '=' }, 2);
                if (kv.Length == 2)
                    oauth[kv[0]] = Uri.UnescapeDataString(kv[1].Trim('"'));
            }
            string signature;
            if (!oauth.TryGetValue("oauth_signature", out signature) || (string)credentials["consumer_key"] != Get(oauth, "oauth_consumer_key")
                || (string)credentials["access_token"] != Get(oauth, "oauth_token") || Get(oauth, "oauth_signature_method") != "HMAC-SHA1")
                return false;
            List<KeyValuePair<string, string>> parameters = oauth.Where(p => p.Key != "oauth_signature" && p.Key != "realm").ToList();
            foreach (string key in x.Query.AllKeys)
                parameters.Add(new KeyValuePair<string, string>(key, x.Query[key]));
            string normalized = string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)).OrderBy(s => s, StringComparer.Ordinal));
            string baseString = x.Method + "&" + Uri.EscapeDataString(x.Url.GetLeftPart(UriPartial.Path)) + "&" + Uri.EscapeDataString(normalized);
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString((string)credentials["consumer_secret"]) + "&" + Uri.EscapeDataString((string)credentials["access_secret"]))))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))) == signature;
        }

        private static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }
    }
}
