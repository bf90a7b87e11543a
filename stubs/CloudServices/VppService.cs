// Part of the cloud services stand-in: Apple Volume Purchase Program (VPP) under /vpp. Serves the
// service configuration (every service URL points back here), checks the sToken of each command, keeps
// each asset's licences and associates them with serial numbers or client user ids, and answers the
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
            public bool Associated { get { return SerialNumber != null || ClientUserId != null; } }
        }

        private const int InvalidArgument = 9602, LicenseNotFound = 9610, LicenseNotAssociated = 9619, InvalidAuthenticationToken = 9622;

        private readonly string baseUrl;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly string countryCode;
        private readonly List<JObject> assets = new List<JObject>();
        private readonly List<License> licenses = new List<License>();
        private readonly JObject catalogue;
        private string clientContext = "";
        private long nextLicenseId = 1000;

        public string ConfigurationUrl { get { return baseUrl + "VPPServiceConfigSrv"; } }

        /// <summary>
        /// The most licences one manage command may associate (or disassociate).
        /// </summary>
        public int MaxBatchCount { get; set; } = 25;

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
                    new JObject { { "errorNumber", LicenseNotFound }, { "errorMessage", "License not found" } },
                    new JObject { { "errorNumber", LicenseNotAssociated }, { "errorMessage", "License not associated" } },
                    new JObject { { "errorNumber", InvalidAuthenticationToken }, { "errorMessage", "Invalid authentication token" } }) },
                { "maxBatchAssociateLicenseCount", MaxBatchCount },
                { "maxBatchDisassociateLicenseCount", MaxBatchCount },
                { "contentMetadataLookupUrl", baseUrl + "lookup" },
                { "clientConfigSrvUrl", baseUrl + "VPPClientConfigSrv" },
                { "getVPPAssetsSrvUrl", baseUrl + "getVPPAssetsSrv" },
                { "manageVPPLicensesByAdamIdSrvUrl", baseUrl + "manageVPPLicensesByAdamIdSrv" }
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
            license.SerialNumber = license.ClientUserId = null;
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
