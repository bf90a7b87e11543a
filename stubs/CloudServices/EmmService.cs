// Part of the cloud services stand-in: Google Play EMM API (Android EMM) under /emm. It makes
// enterprise service accounts (RSA key pairs, the private key handed out as PEM in the account's
// service_account JSON), exchanges a signed JWT assertion for a bearer token at /emm/token, and under
// /emm/enterprises/{id}/ serves products, approval, group licences and their users, and entitlements
// over an in-memory enterprise. Errors use Google's {"error":{"code","message","errors":[...]}} form.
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
            // product id -> user ids entitled through the group licence
            public Dictionary<string, List<string>> Entitled = new Dictionary<string, List<string>>();
        }

        private readonly string tokenUrl;
        private readonly Dictionary<string, JObject> catalogue = new Dictionary<string, JObject>();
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
            foreach (JObject e in (JArray)data["enterprises"])
            {
                Enterprise enterprise = new Enterprise { Id = (string)e["id"] };
                foreach (JObject user in (JArray)e["users"])
                    enterprise.Users[(string)user["id"]] = user;
                foreach (JObject license in (JArray)e["groupLicenses"])
                {
                    enterprise.GroupLicenses[(string)license["productId"]] = license;
                    enterprise.Entitled[(string)license["productId"]] = new List<string>();
                }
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
            string route = x.Method + " " + string.Join("/", p.Skip(2).Select((s, i) => i % 2 == 1 ? "*" : s));
            switch (route)
            {
                case "GET products": Products(x, enterprise); break;
                case "GET products/*": Product(x, p[3], json => x.Json(json)); break;
                case "POST products/*/generateApprovalUrl": Product(x, p[3], json => x.Json(new JObject { { "kind", "androidenterprise#productsGenerateApprovalUrlResponse" }, { "url", "https://127.0.0.1/approve?productId=" + p[3] } })); break;
                case "POST products/*/approve": Product(x, p[3], json => Approve(x, enterprise, p[3])); break;
                case "GET groupLicenses/*": GroupLicense(x, enterprise, p[3], license => x.Json(license)); break;
                case "GET groupLicenses/*/users": GroupLicense(x, enterprise, p[3], license => x.Json(new JObject { { "kind", "androidenterprise#groupLicenseUsersListResponse" }, { "user", new JArray(enterprise.Entitled[p[3]].Select(u => enterprise.Users[u])) } })); break;
                case "PUT users/*/entitlements/*": Entitle(x, enterprise, p[3], p[5]); break;
                default: Error(x, 404, "notFound", "Not found"); break;
            }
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
        /// Approval makes (or renews) the enterprise's free group licence of the product.
        /// </summary>
        private void Approve(Exchange x, Enterprise enterprise, string productId)
        {
            JObject body = x.JsonBody();
            JObject license;
            if (!enterprise.GroupLicenses.TryGetValue(productId, out license))
            {
                license = new JObject { { "kind", "androidenterprise#groupLicense" }, { "productId", productId }, { "acquisitionKind", "free" }, { "numPurchased", 0 }, { "numProvisioned", 0 } };
                enterprise.GroupLicenses[productId] = license;
                enterprise.Entitled[productId] = new List<string>();
            }
            license["approval"] = "approved";
            license["permissions"] = (string)body["approvedPermissions"] == "allPermissions" ? "allCurrentAndFutureApproved" : "currentApproved";
            x.Reply(200, null, "");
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
        /// Entitles a user through the group licence; a bulk purchase must have a licence left.
        /// </summary>
        private void Entitle(Exchange x, Enterprise enterprise, string userId, string productId)
        {
            JObject license;
            if (!enterprise.Users.ContainsKey(userId))
            {
                Error(x, 404, "notFound", "No user with ID " + userId);
                return;
            }
            if (!enterprise.GroupLicenses.TryGetValue(productId, out license) || (string)license["approval"] != "approved")
            {
                Error(x, 400, "productNotApproved", "The product is not approved");
                return;
            }
            List<string> entitled = enterprise.Entitled[productId];
            if (!entitled.Contains(userId))
            {
                if ((string)license["acquisitionKind"] == "bulkPurchase" && (int)license["numProvisioned"] >= (int)license["numPurchased"])
                {
                    Error(x, 400, "insufficientLicenses", "No licences left for product " + productId);
                    return;
                }
                entitled.Add(userId);
                license["numProvisioned"] = (int)license["numProvisioned"] + 1;
            }
            x.Json(new JObject { { "kind", "androidenterprise#entitlement" }, { "productId", productId }, { "reason", "groupLicense" } });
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
