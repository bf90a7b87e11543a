// Part of the cloud services stand-in: Apple Volume Purchase Program (VPP) under /vpp. Serves the
// service configuration (every service URL points back here), checks the sToken of each command, registers,
// edits and retires users, keeps each asset's licences and associates them with serial numbers or users,
// lists users and licences in pages (batchToken, sinceModifiedToken), and answers the
// store metadata lookup of its catalogue for requests carrying the itvt cookie.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServices
{
    public class VppService
    {
        private class License
        {
            public long Id;
            public string AdamId;
            public string PricingParam;
            public string SerialNumber;
            public string ClientUserId;
            public int Modified;
            public bool Associated { get { return SerialNumber != null || ClientUserId != null; } }
        }

        private class User
        {
            public long Id;
            public string ClientUserId;
            public string Email;
            public string InviteCode;
            public string Status;
            public int Modified;
        }

        private const int InvalidArgument = 9602, RegisteredUserNotFound = 9609, LicenseNotFound = 9610, LicenseAlreadyAssigned = 9616,
            UserAlreadyRetired = 9618, LicenseNotAssociated = 9619, InvalidAuthenticationToken = 9622;

        private readonly string baseUrl;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly string countryCode;
        private readonly List<JObject> assets = new List<JObject>();
        private readonly List<License> licenses = new List<License>();
        private readonly List<User> users = new List<User>();
        // batchToken -> the items of the listing still to be sent
        private readonly Dictionary<string, List<JObject>> batches = new Dictionary<string, List<JObject>>();
        private readonly JObject catalogue;
        private string clientContext = "";
        private long nextLicenseId = 1000;
        private long nextUserId = 1;
        // Counts every change of a user or licence; a sinceModifiedToken is its value at the end of a listing.
        private int modifications;

        public string ConfigurationUrl { get { return baseUrl + "VPPServiceConfigSrv"; } }

        /// <summary>
        /// The most licences one manage command may associate (or disassociate).
        /// </summary>
        public int MaxBatchCount { get; set; } = 25;

        /// <summary>
        /// Users or licences per page of getUsers and getLicenses.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public VppService(JObject data, string baseUrl)
        {
            this.baseUrl = baseUrl;
            foreach (string token in (JArray)data["sTokens"])
                tokens.Add(token);
            countryCode = (string)data["countryCode"];
            catalogue = (JObject)data["catalogue"];
            foreach (JObject asset in (JArray)data["assets"])
            {
                assets.Add(asset);
                for (int i = 0; i < (int)asset["totalCount"]; i++)
                    licenses.Add(new License { Id = nextLicenseId++, AdamId = (string)asset["adamIdStr"], PricingParam = (string)asset["pricingParam"] });
            }
        }

        /// <summary>
        /// Revokes an sToken, as when the organisation downloads a new one.
        /// </summary>
        public void RevokeToken(string sToken)
        {
            lock (this)
                tokens.Remove(sToken);
        }

        public void Handle(Exchange x)
        {
            if (x.Path == "VPPServiceConfigSrv")
            {
                x.Json(Configuration());
                return;
            }
            if (x.Path == "lookup")
            {
                Lookup(x);
                return;
            }
            JObject body = x.JsonBody();
            if (!tokens.Contains((string)body["sToken"] ?? ""))
            {
                x.Json(Error(InvalidAuthenticationToken, "The sToken is not valid"));
                return;
            }
            switch (x.Path)
            {
                case "VPPClientConfigSrv":
                    if (body["clientContext"] != null)
                        clientContext = (string)body["clientContext"];
                    x.Json(new JObject { { "status", 0 }, { "countryCode", countryCode }, { "clientContext", clientContext } });
                    break;
                case "getVPPAssetsSrv":
                    x.Json(new JObject { { "status", 0 }, { "assets", new JArray(assets.Select(a => Asset(a))) } });
                    break;
                case "manageVPPLicensesByAdamIdSrv":
                    Manage(x, body);
                    break;
                case "registerUserSrv":
                    Register(x, body);
                    break;
                case "getUserSrv":
                    WithUser(x, body, user => x.Json(UserReply(user)));
                    break;
                case "editUserSrv":
                    WithUser(x, body, user =>
                    {
                        if (body["email"] != null)
                            user.Email = (string)body["email"];
                        user.Modified = ++modifications;
                        x.Json(UserReply(user));
                    });
                    break;
                case "retireUserSrv":
                    WithUser(x, body, user => Retire(x, user));
                    break;
                case "getUsersSrv":
                    x.Json(Page(body, "users", since => users.Where(u => u.Modified > since && ((string)body["includeRetired"] != "0" || u.Status != "Retired")).Select(UserJson)));
                    break;
                case "getLicensesSrv":
                    x.Json(Page(body, "licenses", since => Licenses(body).Where(l => l.Modified > since && ((string)body["assignedOnly"] != "true" || l.Associated)).Select(LicenseJson)));
                    break;
                case "associateLicenseSrv":
                    WithUser(x, body, user => AssociateLicense(x, body, user));
                    break;
                case "disassociateLicenseSrv":
                    DisassociateLicense(x, (string)body["licenseId"]);
                    break;
                default:
                    x.Json(404, Error(InvalidArgument, "Unknown service"));
                    break;
            }
        }

        private JObject Configuration()
        {
            return new JObject
            {
                { "status", 0 },
                { "errorCodes", new JArray(
                    new JObject { { "errorNumber", InvalidArgument }, { "errorMessage", "Invalid argument" } },
                    new JObject { { "errorNumber", RegisteredUserNotFound }, { "errorMessage", "Registered user not found" } },
                    new JObject { { "errorNumber", LicenseNotFound }, { "errorMessage", "License not found" } },
                    new JObject { { "errorNumber", LicenseAlreadyAssigned }, { "errorMessage", "License already assigned" } },
                    new JObject { { "errorNumber", UserAlreadyRetired }, { "errorMessage", "User already retired" } },
                    new JObject { { "errorNumber", LicenseNotAssociated }, { "errorMessage", "License not associated" } },
                    new JObject { { "errorNumber", InvalidAuthenticationToken }, { "errorMessage", "Invalid authentication token" } }) },
                { "maxBatchAssociateLicenseCount", MaxBatchCount },
                { "maxBatchDisassociateLicenseCount", MaxBatchCount },
                { "contentMetadataLookupUrl", baseUrl + "lookup" },
                { "clientConfigSrvUrl", baseUrl + "VPPClientConfigSrv" },
                { "getVPPAssetsSrvUrl", baseUrl + "getVPPAssetsSrv" },
                { "manageVPPLicensesByAdamIdSrvUrl", baseUrl + "manageVPPLicensesByAdamIdSrv" },
                { "registerUserSrvUrl", baseUrl + "registerUserSrv" },
                { "getUserSrvUrl", baseUrl + "getUserSrv" },
                { "getUsersSrvUrl", baseUrl + "getUsersSrv" },
                { "editUserSrvUrl", baseUrl + "editUserSrv" },
                { "retireUserSrvUrl", baseUrl + "retireUserSrv" },
                { "getLicensesSrvUrl", baseUrl + "getLicensesSrv" },
                { "associateLicenseSrvUrl", baseUrl + "associateLicenseSrv" },
                { "disassociateLicenseSrvUrl", baseUrl + "disassociateLicenseSrv" }
            };
        }

        private JObject Asset(JObject asset)
        {
            JObject result = (JObject)asset.DeepClone();
            List<License> own = licenses.Where(l => l.AdamId == (string)asset["adamIdStr"]).ToList();
            result["assignedCount"] = own.Count(l => l.Associated);
            result["availableCount"] = own.Count(l => !l.Associated);
            result["retiredCount"] = 0;
            result["totalCount"] = own.Count;
            return result;
        }

        private void Manage(Exchange x, JObject body)
        {
            JObject asset = assets.FirstOrDefault(a => (string)a["adamIdStr"] == (string)body["adamIdStr"]);
            if (asset == null)
            {
                x.Json(Error(LicenseNotFound, "No licences for this adamId"));
                return;
            }
            string[] keys = { "associateSerialNumbers", "associateClientUserIdStrs", "disassociateSerialNumbers", "disassociateClientUserIdStrs", "disassociateLicenseIdStrs" };
            if (keys.Any(k => Ids(body, k).Count() > MaxBatchCount))
            {
                x.Json(Error(InvalidArgument, "Too many licences in one request"));
                return;
            }
            JArray associations = new JArray(), disassociations = new JArray();
            foreach (string kind in new[] { "SerialNumbers", "ClientUserIdStrs" })
            {
                foreach (string id in Ids(body, "associate" + kind))
                    associations.Add(Associate(asset, kind == "SerialNumbers" ? "serialNumber" : "clientUserIdStr", id));
                foreach (string id in Ids(body, "disassociate" + kind))
                    disassociations.Add(Disassociate(asset, kind == "SerialNumbers" ? "serialNumber" : "clientUserIdStr", id));
            }
            foreach (string id in Ids(body, "disassociateLicenseIdStrs"))
                disassociations.Add(Disassociate(asset, "licenseIdStr", id));
            int failed = associations.Concat(disassociations).Count(r => r["errorCode"] != null);
            int total = associations.Count + disassociations.Count;
            JObject result = Asset(asset);
            result["status"] = failed == 0 ? 0 : failed == total ? -1 : -3;
            result["associations"] = associations;
            result["disassociations"] = disassociations;
            x.Json(result);
        }

        private JObject Associate(JObject asset, string targetKey, string id)
        {
            JObject result = new JObject { { targetKey, id } };
            List<License> own = licenses.Where(l => l.AdamId == (string)asset["adamIdStr"]).ToList();
            License license = own.FirstOrDefault(l => Target(l, targetKey) == id) ?? own.FirstOrDefault(l => !l.Associated);
            if (license == null)
            {
                result["errorCode"] = LicenseNotFound;
                result["errorMessage"] = "No licence available";
                return result;
            }
            if (targetKey == "serialNumber")
                license.SerialNumber = id;
            else
                license.ClientUserId = id;
            license.Modified = ++modifications;
            result["licenseIdStr"] = license.Id.ToString();
            return result;
        }

        private JObject Disassociate(JObject asset, string targetKey, string id)
        {
            JObject result = new JObject { { targetKey, id } };
            License license = licenses.FirstOrDefault(l => l.AdamId == (string)asset["adamIdStr"] && l.Associated
                && (targetKey == "licenseIdStr" ? l.Id.ToString() == id : Target(l, targetKey) == id));
            if (license == null)
            {
                result["errorCode"] = LicenseNotAssociated;
                result["errorMessage"] = "Licence not associated";
                return result;
            }
            Release(license);
            return result;
        }

        private void Release(License license)
        {
            license.SerialNumber = license.ClientUserId = null;
            license.Modified = ++modifications;
        }

        /// <summary>
        /// The licences of the adamId, licenseId and pricingParam the request names, if it names them.
        /// </summary>
        private List<License> Licenses(JObject body)
        {
            return licenses.Where(l => (body["adamId"] == null || (string)body["adamId"] == l.AdamId) && (body["licenseId"] == null || (string)body["licenseId"] == l.Id.ToString())
                && (body["pricingParam"] == null || (string)body["pricingParam"] == l.PricingParam)).ToList();
        }

        private void Register(Exchange x, JObject body)
        {
            string clientUserId = (string)body["clientUserIdStr"];
            if (string.IsNullOrEmpty(clientUserId))
            {
                x.Json(Error(InvalidArgument, "clientUserIdStr is required"));
                return;
            }
            User user = users.FirstOrDefault(u => u.ClientUserId == clientUserId);
            if (user == null)
            {
                user = new User { Id = nextUserId++, ClientUserId = clientUserId, InviteCode = Guid.NewGuid().ToString("N") };
                users.Add(user);
            }
            user.Email = (string)body["email"] ?? user.Email;
            user.Status = "Registered";
            user.Modified = ++modifications;
            x.Json(UserReply(user));
        }

        /// <summary>
        /// Runs found with the user the request names by userId or clientUserIdStr, or answers that there is none.
        /// </summary>
        private void WithUser(Exchange x, JObject body, Action<User> found)
        {
            User user = users.FirstOrDefault(u => body["userId"] != null ? (string)body["userId"] == u.Id.ToString() : (string)body["clientUserIdStr"] == u.ClientUserId);
            if (user == null)
                x.Json(Error(RegisteredUserNotFound, "No such user"));
            else
                found(user);
        }

        /// <summary>
        /// A retired user loses its licences.
        /// </summary>
        private void Retire(Exchange x, User user)
        {
            if (user.Status == "Retired")
            {
                x.Json(Error(UserAlreadyRetired, "The user is retired"));
                return;
            }
            foreach (License license in licenses.Where(l => l.ClientUserId == user.ClientUserId))
                Release(license);
            user.Status = "Retired";
            user.Modified = ++modifications;
            x.Json(UserReply(user));
        }

        /// <summary>
        /// Gives the user the licence the request names, or a free one of the asset; a user keeps the licence it has.
        /// </summary>
        private void AssociateLicense(Exchange x, JObject body, User user)
        {
            List<License> named = Licenses(body);
            License license = named.FirstOrDefault(l => l.ClientUserId == user.ClientUserId) ?? named.FirstOrDefault(l => !l.Associated);
            if (user.Status == "Retired" || license == null)
            {
                x.Json(user.Status == "Retired" ? Error(UserAlreadyRetired, "The user is retired")
                    : named.Count == 0 ? Error(LicenseNotFound, "No such licence") : Error(LicenseAlreadyAssigned, "No free licence"));
                return;
            }
            license.ClientUserId = user.ClientUserId;
            license.Modified = ++modifications;
            x.Json(new JObject { { "status", 0 }, { "user", UserJson(user) }, { "license", LicenseJson(license) } });
        }

        private void DisassociateLicense(Exchange x, string licenseId)
        {
            License license = licenses.FirstOrDefault(l => l.Id.ToString() == licenseId);
            if (license == null || !license.Associated)
            {
                x.Json(license == null ? Error(LicenseNotFound, "No such licence") : Error(LicenseNotAssociated, "Licence not associated"));
                return;
            }
            User user = users.FirstOrDefault(u => u.ClientUserId == license.ClientUserId);
            Release(license);
            JObject result = new JObject { { "status", 0 }, { "license", LicenseJson(license) } };
            if (user != null)
                result["user"] = UserJson(user);
            x.Json(result);
        }

        private JObject UserReply(User user)
        {
            return new JObject { { "status", 0 }, { "user", UserJson(user) } };
        }

        private JObject UserJson(User user)
        {
            JObject result = new JObject
            {
                { "userId", user.Id }, { "clientUserIdStr", user.ClientUserId }, { "inviteCode", user.InviteCode }, { "status", user.Status },
                { "licenses", new JArray(licenses.Where(l => l.ClientUserId == user.ClientUserId).Select(LicenseJson)) }
            };
            if (user.Email != null)
                result["email"] = user.Email;
            return result;
        }

        private JObject LicenseJson(License license)
        {
            JObject asset = assets.First(a => (string)a["adamIdStr"] == license.AdamId);
            User user = users.FirstOrDefault(u => license.ClientUserId != null && u.ClientUserId == license.ClientUserId);
            JObject result = new JObject
            {
                { "licenseId", license.Id }, { "adamId", long.Parse(license.AdamId) }, { "pricingParam", license.PricingParam },
                { "status", license.Associated ? "Associated" : "Available" }
            };
            foreach (string key in new[] { "productTypeId", "productTypeName", "isIrrevocable" })
                if (asset[key] != null)
                    result[key] = asset[key];
            if (license.SerialNumber != null)
                result["serialNumber"] = license.SerialNumber;
            if (license.ClientUserId != null)
                result["clientUserIdStr"] = license.ClientUserId;
            if (user != null)
                result["userId"] = user.Id;
            return result;
        }

        /// <summary>
        /// One page of a listing under the given name. A first request selects the items changed after its
        /// sinceModifiedToken (all without one); the rest wait under a batchToken, and the last page carries
        /// the sinceModifiedToken for the next listing.
        /// </summary>
        private JObject Page(JObject body, string name, Func<int, IEnumerable<JObject>> select)
        {
            List<JObject> items;
            string batchToken = (string)body["batchToken"];
            int since;
            if (batchToken != null && batches.TryGetValue(batchToken, out items))
                batches.Remove(batchToken);
            else if (batchToken == null && int.TryParse((string)body["sinceModifiedToken"] ?? "-1", out since))
                items = select(since).ToList();
            else
                return Error(InvalidArgument, "Unknown batchToken or sinceModifiedToken");
            JObject result = new JObject { { "status", 0 }, { name, new JArray(items.Take(PageSize)) } };
            if (items.Count > PageSize)
            {
                batchToken = Guid.NewGuid().ToString("N");
                batches[batchToken] = items.Skip(PageSize).ToList();
                result["batchToken"] = batchToken;
            }
            else
                result["sinceModifiedToken"] = modifications.ToString();
            return result;
        }

        private static string Target(License license, string targetKey)
        {
            return targetKey == "serialNumber" ? license.SerialNumber : license.ClientUserId;
        }

        private static IEnumerable<string> Ids(JObject body, string key)
        {
            JArray ids = body[key] as JArray;
            return ids == null ? Enumerable.Empty<string>() : ids.Select(i => (string)i);
        }

        private static JObject Error(int number, string message)
        {
            return new JObject { { "status", -1 }, { "errorNumber", number }, { "errorMessage", message } };
        }

        /// <summary>
        /// The store's metadata of the catalogue entries named by id, for a request that carries a
        /// valid sToken in the itvt cookie.
        /// </summary>
        private void Lookup(Exchange x)
        {
            string cookie = x.Header("Cookie") ?? "";
            if (!cookie.Split(';').Select(c => c.Trim()).Any(c => c.StartsWith("itvt=") && tokens.Contains(c.Substring(5))))
            {
                x.Json(403, new JObject { { "errorMessage", "Not authorised" } });
                return;
            }
            JObject results = new JObject();
            foreach (string id in (x.Query["id"] ?? "").Split(','))
            {
                JObject app = catalogue[id] as JObject;
                if (app != null)
                    results[id] = app;
            }
            x.Json(new JObject { { "results", results } });
        }
    }
}
