// Part of the cloud services stand-in: Google Play EMM API (Android EMM) under /emm. It makes
// enterprise service accounts (RSA key pairs, the private key handed out as PEM in the account's
// service_account JSON), exchanges a signed JWT assertion for a bearer token at /emm/token, serves
// permissions under /emm/permissions/, and under /emm/enterprises/{id}/ serves products, approval, group
// licences and their users, and users with their entitlements, devices, installs and managed configurations
// over an in-memory enterprise. Only the group licences of the data file are bought: a paid product approved
// here has none. Errors use Google's {"error":{"code","message","errors":[...]}} form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

namespace CloudServices
{
    public class EmmService
    {
        private class Enterprise
        {
            public string Id;
            public Dictionary<string, JObject> Users = new Dictionary<string, JObject>();
            public Dictionary<string, JObject> GroupLicenses = new Dictionary<string, JObject>();
            // what users hold, by path under the enterprise: users/{id}/entitlements/{product},
            // users/{id}/devices/{id}[/installs/{product}], users/{id}/managedConfigurationsForUser/{product}, ...
            public Dictionary<string, JObject> Stored = new Dictionary<string, JObject>();
        }

        // collection -> the kind of its list and the list's field
        private static readonly Dictionary<string, string[]> Lists = new Dictionary<string, string[]>
        {
            { "devices", new[] { "devicesListResponse", "device" } },
            { "installs", new[] { "installsListResponse", "install" } },
            { "entitlements", new[] { "entitlementsListResponse", "entitlement" } },
            { "managedConfigurationsForUser", new[] { "managedConfigurationsForUserListResponse", "managedConfigurationForUser" } },
            { "managedConfigurationsForDevice", new[] { "managedConfigurationsForDeviceListResponse", "managedConfigurationForDevice" } }
        };

        // what a user or device has until it is set
        private static readonly Dictionary<string, JObject> Defaults = new Dictionary<string, JObject>
        {
            { "state", new JObject { { "kind", "androidenterprise#deviceState" }, { "accountState", "enabled" } } },
            { "availableProductSet", new JObject { { "kind", "androidenterprise#productSet" }, { "productId", new JArray() }, { "productSetBehavior", "whitelist" } } }
        };

        private readonly string tokenUrl;
        private readonly Dictionary<string, JObject> catalogue = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> permissions = new Dictionary<string, JObject>();
        private readonly Dictionary<string, Enterprise> enterprises = new Dictionary<string, Enterprise>();
        // client_email -> (enterprise id, public key)
        private readonly Dictionary<string, KeyValuePair<string, RSACryptoServiceProvider>> accounts = new Dictionary<string, KeyValuePair<string, RSACryptoServiceProvider>>();
        // access token -> enterprise id
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        /// <summary>
        /// Products per page of products.list.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IEnumerable<string> EnterpriseIds { get { return enterprises.Keys.ToList(); } }

        public EmmService(JObject data, string tokenUrl)
        {
            this.tokenUrl = tokenUrl;
            foreach (JObject product in (JArray)data["products"])
                catalogue[(string)product["productId"]] = product;
            foreach (JObject permission in (JArray)data["permissions"] ?? new JArray())
                permissions[(string)permission["permissionId"]] = permission;
            foreach (JObject e in (JArray)data["enterprises"])
            {
                Enterprise enterprise = new Enterprise { Id = (string)e["id"] };
                foreach (JObject user in (JArray)e["users"])
                    enterprise.Users[(string)user["id"]] = user;
                foreach (JObject license in (JArray)e["groupLicenses"])
                    enterprise.GroupLicenses[(string)license["productId"]] = license;
                foreach (JObject device in (JArray)e["devices"] ?? new JArray())
                    enterprise.Stored["users/" + device["userId"] + "/devices/" + device["androidId"]] = new JObject { { "kind", "androidenterprise#device" }, { "androidId", device["androidId"] }, { "managementType", device["managementType"] } };
                enterprises[enterprise.Id] = enterprise;
            }
        }

        /// <summary>
        /// A new service account of the enterprise, as enterprises.getServiceAccount returns it: the
        /// key's data is the service_account JSON with the PEM private key.
        /// </summary>
        public JObject CreateServiceAccount(string enterpriseId)
        {
            lock (this)
            {
                AsymmetricCipherKeyPair pair = Keys.NewPair();
                string email = "sa" + (accounts.Count + 1) + "@" + enterpriseId.ToLowerInvariant() + ".stub.iam.example";
                accounts[email] = new KeyValuePair<string, RSACryptoServiceProvider>(enterpriseId, Keys.ToRsa((RsaKeyParameters)pair.Public));
                JObject serviceAccount = new JObject
                {
                    { "type", "service_account" }, { "project_id", enterpriseId.ToLowerInvariant() }, { "private_key_id", Guid.NewGuid().ToString("N") },
                    { "private_key", Keys.PrivateKeyPem(pair) }, { "client_email", email }, { "client_id", accounts.Count.ToString() }, { "token_uri", tokenUrl }
                };
                return new JObject
                {
                    { "kind", "androidenterprise#serviceAccount" }, { "name", email },
                    { "key", new JObject { { "kind", "androidenterprise#serviceAccountKey" }, { "id", serviceAccount["private_key_id"] }, { "type", "googleCredentials" }, { "data", serviceAccount.ToString(Formatting.None) } } }
                };
            }
        }

        public void Handle(Exchange x)
        {
            if (x.Path == "token")
            {
                Token(x);
                return;
            }
            string bearer = x.Header("Authorization") ?? "";
            string tokenEnterprise;
            if (!bearer.StartsWith("Bearer ") || !tokens.TryGetValue(bearer.Substring(7), out tokenEnterprise))
            {
                Error(x, 401, "authError", "Invalid Credentials");
                return;
            }
            string[] p = x.Path.Split('/');
            if (p[0] == "permissions" && p.Length == 2)
            {
                JObject permission;
                if (permissions.TryGetValue(p[1], out permission))
                    x.Json(new JObject(permission.Properties()) { { "kind", "androidenterprise#permission" } });
                else
                    Error(x, 404, "notFound", "No permission with ID " + p[1]);
                return;
            }
            Enterprise enterprise;
            if (p[0] != "enterprises" || p.Length < 3 || !enterprises.TryGetValue(p[1], out enterprise))
            {
                Error(x, 404, "notFound", "No such enterprise");
                return;
            }
            if (tokenEnterprise != enterprise.Id)
            {
                Error(x, 403, "forbidden", "The service account is not authorised for enterprise " + enterprise.Id);
                return;
            }
            string path = string.Join("/", p.Skip(2));
            if (p.Length > 3 && p[2] == "users" && (!enterprise.Users.ContainsKey(p[3]) || p.Length > 6 && !enterprise.Stored.ContainsKey(string.Join("/", p.Skip(2).Take(4)))))
            {
                Error(x, 404, "notFound", "No user or device at " + path);
                return;
            }
            string route = x.Method + " " + string.Join("/", p.Skip(2).Select((s, i) => i % 2 == 1 ? "*" : s));
            switch (route)
            {
                case "GET products": Products(x, enterprise); break;
                case "GET products/*": Product(x, p[3], json => x.Json(json)); break;
                case "POST products/*/generateApprovalUrl": Product(x, p[3], json => x.Json(new JObject { { "kind", "androidenterprise#productsGenerateApprovalUrlResponse" }, { "url", "https://127.0.0.1/approve?productId=" + p[3] } })); break;
                case "POST products/*/approve": Product(x, p[3], json => Approve(x, enterprise, p[3])); break;
                case "POST products/*/unapprove": Product(x, p[3], json => Unapprove(x, enterprise, p[3])); break;
                case "GET products/*/permissions": Product(x, p[3], json => x.Json(new JObject { { "kind", "androidenterprise#productPermissions" }, { "productId", p[3] },
                    { "permission", new JArray((json["permissions"] ?? new JArray()).Select(id => new JObject { { "permissionId", id }, { "state", Approved(enterprise, p[3]) ? "accepted" : "required" } })) } })); break;
                case "GET products/*/appRestrictionsSchema": Product(x, p[3], json => x.Json(new JObject { { "kind", "androidenterprise#appRestrictionsSchema" }, { "restrictions", json["appRestrictions"] ?? new JArray() } })); break;
                case "GET groupLicenses": x.Json(List("groupLicensesListResponse", "groupLicense", enterprise.GroupLicenses.Values)); break;
                case "GET groupLicenses/*": GroupLicense(x, enterprise, p[3], license => x.Json(license)); break;
                case "GET groupLicenses/*/users": GroupLicense(x, enterprise, p[3], license => x.Json(List("groupLicenseUsersListResponse", "user",
                    enterprise.Users.Where(u => enterprise.Stored.ContainsKey("users/" + u.Key + "/entitlements/" + p[3])).Select(u => u.Value)))); break;
                case "GET users": x.Json(List("usersListResponse", "user", enterprise.Users.Values.Where(u => (string)u["primaryEmail"] == x.Query["email"]))); break;
                case "POST users": InsertUser(x, enterprise, x.JsonBody()); break;
                case "GET users/*": x.Json(enterprise.Users[p[3]]); break;
                case "PUT users/*": enterprise.Users[p[3]]["displayName"] = x.JsonBody()["displayName"]; x.Json(enterprise.Users[p[3]]); break;
                case "DELETE users/*": DeleteUser(x, enterprise, p[3]); break;
                case "POST users/*/authenticationToken": x.Json(new JObject { { "kind", "androidenterprise#authenticationToken" }, { "token", Guid.NewGuid().ToString("N") } }); break;
                case "POST users/*/token": x.Json(Store(enterprise, path, new JObject { { "kind", "androidenterprise#userToken" }, { "userId", p[3] }, { "token", Guid.NewGuid().ToString("N") } })); break;
                case "PUT users/*/availableProductSet": x.Json(Store(enterprise, path, x.JsonBody())); break;
                case "PUT users/*/devices/*/state": SetState(x, enterprise, path, (string)x.JsonBody()["accountState"]); break;
                case "PUT users/*/entitlements/*":
                    if (Entitle(x, enterprise, p[3], p[5]))
                    {
                        if (x.Query["install"] == "true")
                            foreach (string device in enterprise.Stored.Keys.Where(k => k.StartsWith("users/" + p[3] + "/devices/") && k.Split('/').Length == 4).ToList())
                                Store(enterprise, device + "/installs/" + p[5], Install(p[5]));
                        x.Json(enterprise.Stored[path]);
                    }
                    break;
                case "PUT users/*/devices/*/installs/*": Product(x, p[7], json => { if (Entitle(x, enterprise, p[3], p[7])) x.Json(Store(enterprise, path, Install(p[7]))); }); break;
                case "PUT users/*/managedConfigurationsForUser/*":
                case "PUT users/*/devices/*/managedConfigurationsForDevice/*":
                    Product(x, p[p.Length - 1], json => x.Json(Store(enterprise, path, new JObject(x.JsonBody().Properties()) { ["kind"] = "androidenterprise#managedConfiguration", ["productId"] = p[p.Length - 1] }))); break;
                default:
                    if (p.Length > 4 && p[2] == "users" && (x.Method == "GET" || x.Method == "DELETE" && p[p.Length - 2] != "devices"))
                        Stored(x, enterprise, p, path);
                    else
                        Error(x, 404, "notFound", "Not found");
                    break;
            }
        }

        private static JObject List(string kind, string field, IEnumerable<JObject> items)
        {
            return new JObject { { "kind", "androidenterprise#" + kind }, { field, new JArray(items) } };
        }

        private static JObject Store(Enterprise enterprise, string path, JObject value)
        {
            enterprise.Stored[path] = value;
            return value;
        }

        /// <summary>
        /// Reads what is stored at the path (an item, what a user or device has until it is set, or the list of a
        /// collection) or deletes it.
        /// </summary>
        private void Stored(Exchange x, Enterprise enterprise, string[] p, string path)
        {
            string[] list;
            JObject item;
            if (x.Method == "GET" && Lists.TryGetValue(p[p.Length - 1], out list))
                x.Json(List(list[0], list[1], enterprise.Stored.Where(s => s.Key.StartsWith(path + "/") && s.Key.IndexOf('/', path.Length + 1) < 0).Select(s => s.Value)));
            else if (x.Method == "GET" && (enterprise.Stored.TryGetValue(path, out item) || Defaults.TryGetValue(p[p.Length - 1], out item)))
                x.Json(item);
            else if (x.Method == "DELETE" && Remove(enterprise, path))
                x.Reply(200, null, "");
            else
                Error(x, 404, "notFound", "Nothing at " + path);
        }

        /// <summary>
        /// Removes what is stored at the path; a removed entitlement gives its licence back.
        /// </summary>
        private static bool Remove(Enterprise enterprise, string path)
        {
            string[] p = path.Split('/');
            if (!enterprise.Stored.Remove(path))
                return false;
            if (p.Length == 4 && p[2] == "entitlements")
                enterprise.GroupLicenses[p[3]]["numProvisioned"] = (int)enterprise.GroupLicenses[p[3]]["numProvisioned"] - 1;
            return true;
        }

        /// <summary>
        /// A new EMM-managed user; its accountIdentifier must be new to the enterprise.
        /// </summary>
        private void InsertUser(Exchange x, Enterprise enterprise, JObject user)
        {
            string account = (string)user["accountIdentifier"];
            if (string.IsNullOrEmpty(account) || (string)user["managementType"] != "emmManaged" || enterprise.Users.Values.Any(u => (string)u["accountIdentifier"] == account))
            {
                Error(x, 400, "badRequest", "An EMM-managed user needs an accountIdentifier not yet in use");
                return;
            }
            user["kind"] = "androidenterprise#user";
            user["id"] = Guid.NewGuid().ToString("N");
            enterprise.Users[(string)user["id"]] = user;
            x.Json(user);
        }

        private void DeleteUser(Exchange x, Enterprise enterprise, string userId)
        {
            foreach (string path in enterprise.Stored.Keys.Where(k => k.StartsWith("users/" + userId + "/")).ToList())
                Remove(enterprise, path);
            enterprise.Users.Remove(userId);
            x.Reply(200, null, "");
        }

        private void SetState(Exchange x, Enterprise enterprise, string path, string accountState)
        {
            if (accountState == "enabled" || accountState == "disabled")
                x.Json(Store(enterprise, path, new JObject { { "kind", "androidenterprise#deviceState" }, { "accountState", accountState } }));
            else
                Error(x, 400, "badRequest", "accountState must be enabled or disabled");
        }

        private static JObject Install(string productId)
        {
            return new JObject { { "kind", "androidenterprise#install" }, { "productId", productId }, { "installState", "installPending" } };
        }

        private void Token(Exchange x)
        {
            var form = x.FormBody();
            string assertion = form["assertion"] ?? "";
            string[] parts = assertion.Split('.');
            JObject claims = null;
            KeyValuePair<string, RSACryptoServiceProvider> account = default(KeyValuePair<string, RSACryptoServiceProvider>);
            if (form["grant_type"] == "urn:ietf:params:oauth:grant-type:jwt-bearer" && parts.Length == 3)
            {
                string issuer = (string)JObject.Parse(System.Text.Encoding.UTF8.GetString(Keys.Base64UrlDecode(parts[1])))["iss"];
                if (issuer != null && accounts.TryGetValue(issuer, out account))
                    claims = Keys.VerifyJwt(assertion, account.Value);
            }
            if (claims == null || (string)claims["aud"] != tokenUrl || (long)claims["exp"] < Keys.UnixTime(DateTime.UtcNow))
            {
                x.Json(400, new JObject { { "error", "invalid_grant" }, { "error_description", "Invalid JWT assertion" } });
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = account.Key;
            x.Json(new JObject { { "token_type", "Bearer" }, { "access_token", token }, { "expires_in", 3600 } });
        }

        private void Product(Exchange x, string productId, Action<JObject> found)
        {
            JObject product;
            if (catalogue.TryGetValue(productId, out product))
                found(product);
            else
                Error(x, 404, "notFound", "No product was found for the given ID.");
        }

        private void Products(Exchange x, Enterprise enterprise)
        {
            List<JObject> approved = catalogue.Values.Where(pr => enterprise.GroupLicenses.ContainsKey((string)pr["productId"])
                && (string)enterprise.GroupLicenses[(string)pr["productId"]]["approval"] == "approved").ToList();
            int offset = int.Parse(x.Query["token"] ?? "0");
            JObject result = new JObject { { "kind", "androidenterprise#productsListResponse" }, { "product", new JArray(approved.Skip(offset).Take(PageSize)) } };
            if (offset + PageSize < approved.Count)
                result["tokenPagination"] = new JObject { { "nextPageToken", (offset + PageSize).ToString() } };
            x.Json(result);
        }

        /// <summary>
        /// Approval makes (or renews) the enterprise's group licence of the product: free for a free product; for a
        /// paid one a bulk purchase of nothing, as the account has bought only the licences of the data file.
        /// </summary>
        private void Approve(Exchange x, Enterprise enterprise, string productId)
        {
            JObject body = x.JsonBody();
            JObject license;
            if (!enterprise.GroupLicenses.TryGetValue(productId, out license))
            {
                string kind = (string)catalogue[productId]["productPricing"] == "paid" ? "bulkPurchase" : "free";
                license = new JObject { { "kind", "androidenterprise#groupLicense" }, { "productId", productId }, { "acquisitionKind", kind }, { "numPurchased", 0 }, { "numProvisioned", 0 } };
                enterprise.GroupLicenses[productId] = license;
            }
            license["approval"] = "approved";
            license["permissions"] = (string)body["approvedPermissions"] == "allPermissions" ? "allCurrentAndFutureApproved" : "currentApproved";
            x.Reply(200, null, "");
        }

        private void Unapprove(Exchange x, Enterprise enterprise, string productId)
        {
            if (enterprise.GroupLicenses.ContainsKey(productId))
                enterprise.GroupLicenses[productId]["approval"] = "unapproved";
            x.Reply(200, null, "");
        }

        private static bool Approved(Enterprise enterprise, string productId)
        {
            return enterprise.GroupLicenses.ContainsKey(productId) && (string)enterprise.GroupLicenses[productId]["approval"] == "approved";
        }

        private void GroupLicense(Exchange x, Enterprise enterprise, string productId, Action<JObject> found)
        {
            JObject license;
            if (enterprise.GroupLicenses.TryGetValue(productId, out license))
                found(license);
            else
                Error(x, 404, "notFound", "No group license for product " + productId);
        }

        /// <summary>
        /// Entitles a user through the approved group licence, unless entitled already; a bulk purchase must have a
        /// licence left. Sends the error and answers false where it cannot.
        /// </summary>
        private bool Entitle(Exchange x, Enterprise enterprise, string userId, string productId)
        {
            JObject license = Approved(enterprise, productId) ? enterprise.GroupLicenses[productId] : null;
            string path = "users/" + userId + "/entitlements/" + productId;
            if (license == null)
                Error(x, 400, "productNotApproved", "The product is not approved");
            else if (!enterprise.Stored.ContainsKey(path) && (string)license["acquisitionKind"] == "bulkPurchase" && (int)license["numProvisioned"] >= (int)license["numPurchased"])
                Error(x, 400, "insufficientLicenses", "No licences left for product " + productId);
            else if (!enterprise.Stored.ContainsKey(path))
            {
                Store(enterprise, path, new JObject { { "kind", "androidenterprise#entitlement" }, { "productId", productId }, { "reason", "groupLicense" } });
                license["numProvisioned"] = (int)license["numProvisioned"] + 1;
            }
            return license != null && enterprise.Stored.ContainsKey(path);
        }

        private static void Error(Exchange x, int code, string reason, string message)
        {
            x.Json(code, new JObject
            {
                { "error", new JObject { { "code", code }, { "message", message }, { "errors", new JArray(new JObject { { "domain", "global" }, { "reason", reason }, { "message", message } }) } } }
            });
        }
    }
}
