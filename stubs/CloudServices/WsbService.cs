// Part of the cloud services stand-in: Microsoft Store for Business under /wsb. The token endpoint
// (client credentials) issues RS256 JWTs signed with the stand-in's certificate, which the OpenID
// discovery document and key list publish; the V1 API checks those tokens and serves the inventory
// (paged, modifiedSince), product details, localized details, packages and offline licences, and the
// seats of a product or a user; it assigns seats within the seat capacity and reclaims them.
// Errors are JSON {"message": ...} with an HTTP error status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServices
{
    public class WsbService
    {
        private readonly string baseUrl;
        private readonly Keys keys;
        private readonly JObject clients;
        private readonly List<JObject> products = new List<JObject>();

        public string OpenIdConfigurationUrl { get { return baseUrl + "openid-configuration"; } }
        public string KeysUrl { get { return baseUrl + "keys"; } }

        public WsbService(JObject data, string baseUrl, Keys keys)
        {
            this.baseUrl = baseUrl;
            this.keys = keys;
            clients = (JObject)data["clients"];
            foreach (JObject product in (JArray)data["products"])
                products.Add(product);
        }

        public void Handle(Exchange x)
        {
            switch (x.Path)
            {
                case "token": Token(x); return;
                case "openid-configuration": x.Json(new JObject { { "issuer", baseUrl }, { "token_endpoint", baseUrl + "token" }, { "jwks_uri", KeysUrl } }); return;
                case "keys": x.Json(new JObject { { "keys", new JArray(new JObject { { "kty", "RSA" }, { "use", "sig" }, { "kid", keys.X5t }, { "x5t", keys.X5t }, { "x5c", new JArray(Convert.ToBase64String(keys.Certificate.RawData)) } }) } }); return;
            }
            string bearer = x.Header("Authorization") ?? "";
            JObject claims = bearer.StartsWith("Bearer ") ? Keys.VerifyJwt(bearer.Substring(7), (System.Security.Cryptography.RSACryptoServiceProvider)keys.Certificate.PublicKey.Key) : null;
            if (claims == null || (long)claims["exp"] < Keys.UnixTime(DateTime.UtcNow))
            {
                Error(x, 401, "Authentication failed");
                return;
            }
            string[] p = x.Path.Split('/');
            if (p[0] != "V1" || p.Length < 2)
            {
                Error(x, 404, "Not found");
                return;
            }
            if (p[1] == "Inventory" && p.Length == 2)
            {
                Inventory(x);
                return;
            }
            if (p[1] == "Users" && p.Length == 4 && p[3] == "Seats")
            {
                string upn = Uri.UnescapeDataString(p[2]);
                x.Json(Page(x, "seats", products.SelectMany(e => e["seats"].Cast<JObject>().Where(s => (string)s["assignedTo"] == upn).Select(s => Seat(e, s))).ToList(), s => s));
                return;
            }
            JObject product = p.Length >= 4 ? products.FirstOrDefault(e => (string)e["productId"] == p[2] && (string)e["skuId"] == p[3]) : null;
            if (product == null)
            {
                Error(x, 404, "Product not found");
                return;
            }
            string route = x.Method + " " + p[1] + (p.Length > 4 ? "/" + p[4] : "") + (p.Length > 5 ? "/*" : "");
            switch (route)
            {
                case "GET Products": x.Json(Details(product)); break;
                case "GET Products/LocalizedDetails/*": Localized(x, product, p[5]); break;
                case "GET Inventory/Seats": Seats(x, product); break;
                case "GET Inventory/Seats/*": SeatReply(x, product, ActiveSeat(product, Uri.UnescapeDataString(p[5])), 404, "No seat of " + p[5]); break;
                case "POST Inventory/Seats/*": SeatReply(x, product, Assign(product, Uri.UnescapeDataString(p[5])), 409, "No seats available for product " + product["productId"]); break;
                case "DELETE Inventory/Seats/*": SeatReply(x, product, Reclaim(product, Uri.UnescapeDataString(p[5])), 404, "No seat of " + p[5]); break;
                case "POST Inventory/Seats": BulkSeats(x, product); break;
                case "GET Products/Packages": x.Json(new JObject { { "packageSetId", product["productId"] + "/" + product["skuId"] }, { "productPackages", product["packages"] ?? new JArray() } }); break;
                case "GET Products/Packages/*": Package(x, product, p[5], package => x.Json(package)); break;
                case "POST Products/OfflineLicense/*": Package(x, product, p[5], package => OfflineLicense(x, product, claims, package)); break;
                default: Error(x, 404, "Not found"); break;
            }
        }

        private void Token(Exchange x)
        {
            var form = x.FormBody();
            string secret = (string)clients[form["client_id"] ?? ""];
            if (form["grant_type"] != "client_credentials" || secret == null || secret != form["client_secret"])
            {
                x.Json(401, new JObject { { "error", "invalid_client" }, { "error_description", "Unknown client or wrong secret" } });
                return;
            }
            DateTime now = DateTime.UtcNow;
            JObject header = new JObject { { "typ", "JWT" }, { "alg", "RS256" }, { "x5t", keys.X5t } };
            JObject claims = new JObject
            {
                { "aud", form["resource"] }, { "iss", baseUrl }, { "iat", Keys.UnixTime(now) }, { "nbf", Keys.UnixTime(now) },
                { "exp", Keys.UnixTime(now.AddHours(1)) }, { "appid", form["client_id"] }
            };
            x.Json(new JObject { { "token_type", "Bearer" }, { "access_token", keys.SignJwt(header, claims) }, { "expires_in", "3600" } });
        }

        private void Inventory(Exchange x)
        {
            string[] types = x.Query.GetValues("licenseTypes") ?? new[] { "online", "offline" };
            DateTime since = DateTime.MinValue;
            if (x.Query["modifiedSince"] != null && !DateTime.TryParse(x.Query["modifiedSince"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out since))
            {
                Error(x, 400, "Invalid modifiedSince");
                return;
            }
            x.Json(Page(x, "inventoryEntries", products.Where(e => types.Contains((string)e["licenseType"]) && ((DateTime)e["lastModified"]).ToUniversalTime() >= since).ToList(), Entry));
        }

        /// <summary>
        /// One page of items, each as toJson writes it, under the given name: maxResults from the
        /// continuationToken offset, with the next token while more follow.
        /// </summary>
        private static JObject Page(Exchange x, string name, List<JObject> items, Func<JObject, JObject> toJson)
        {
            int offset = int.Parse(x.Query["continuationToken"] ?? "0");
            int max = int.Parse(x.Query["maxResults"] ?? "25");
            JObject result = new JObject { { name, new JArray(items.Skip(offset).Take(max).Select(toJson)) } };
            if (offset + max < items.Count)
                result["continuationToken"] = (offset + max).ToString();
            return result;
        }

        private static JObject Key(JObject product)
        {
            return new JObject { { "productId", product["productId"] }, { "skuId", product["skuId"] } };
        }

        private static JObject Entry(JObject product)
        {
            JArray seats = (JArray)product["seats"];
            return new JObject
            {
                { "productKey", Key(product) }, { "seatCapacity", product["seatCapacity"] },
                { "availableSeats", (int)product["seatCapacity"] - seats.Count(s => (string)s["state"] == "active") },
                { "lastModified", product["lastModified"] }, { "licenseType", product["licenseType"] },
                { "distributionPolicy", "open" }, { "status", "active" }
            };
        }

        private static JObject Details(JObject product)
        {
            JObject details = (JObject)product["details"].DeepClone();
            details["productKey"] = Key(product);
            return details;
        }

        private void Localized(Exchange x, JObject product, string language)
        {
            JObject localized = product["localized"][language] as JObject;
            if (localized == null)
            {
                Error(x, 404, "No details in language " + language);
                return;
            }
            localized = (JObject)localized.DeepClone();
            localized["language"] = language;
            x.Json(localized);
        }

        private void Seats(Exchange x, JObject product)
        {
            x.Json(Page(x, "seats", product["seats"].Cast<JObject>().ToList(), s => Seat(product, s)));
        }

        private static JObject Seat(JObject product, JObject seat)
        {
            JObject result = (JObject)seat.DeepClone();
            result["productKey"] = Key(product);
            return result;
        }

        private static JObject ActiveSeat(JObject product, string user)
        {
            return product["seats"].Cast<JObject>().FirstOrDefault(s => (string)s["assignedTo"] == user && (string)s["state"] == "active");
        }

        /// <summary>
        /// The user's active seat, made while the seat capacity allows; null when no seat is left.
        /// </summary>
        private static JObject Assign(JObject product, string user)
        {
            JArray seats = (JArray)product["seats"];
            JObject seat = ActiveSeat(product, user);
            if (seat == null && seats.Count(s => (string)s["state"] == "active") < (int)product["seatCapacity"])
            {
                seat = new JObject { { "assignedTo", user }, { "dateAssigned", DateTime.UtcNow }, { "state", "active" } };
                seats.Add(seat);
                product["lastModified"] = DateTime.UtcNow;
            }
            return seat;
        }

        /// <summary>
        /// The user's seat, revoked; null when the user has none.
        /// </summary>
        private static JObject Reclaim(JObject product, string user)
        {
            JObject seat = ActiveSeat(product, user);
            if (seat != null)
            {
                seat["state"] = "revoked";
                product["lastModified"] = DateTime.UtcNow;
            }
            return seat;
        }

        private static void SeatReply(Exchange x, JObject product, JObject seat, int status, string message)
        {
            if (seat == null)
                Error(x, status, message);
            else
                x.Json(Seat(product, seat));
        }

        /// <summary>
        /// Assigns or reclaims the seats of the users named by username; each one answers its seat or an error.
        /// </summary>
        private static void BulkSeats(Exchange x, JObject product)
        {
            string action = x.Query["seatAction"];
            if (action != "assign" && action != "reclaim")
            {
                Error(x, 400, "seatAction must be assign or reclaim");
                return;
            }
            x.Json(new JObject { { "seatDetails", new JArray((x.Query.GetValues("username") ?? new string[0]).Select(user =>
            {
                JObject seat = action == "assign" ? Assign(product, user) : Reclaim(product, user);
                return seat != null ? Seat(product, seat) : new JObject { { "assignedTo", user }, { "message", action == "assign" ? "No seats available" : "No seat" } };
            })) } });
        }

        private static void Package(Exchange x, JObject product, string packageId, Action<JObject> found)
        {
            JObject package = (product["packages"] ?? new JArray()).Cast<JObject>().FirstOrDefault(k => (string)k["packageId"] == packageId || (string)k["contentId"] == packageId);
            if (package == null)
                Error(x, 404, "No package " + packageId);
            else
                found(package);
        }

        /// <summary>
        /// An offline licence of an offline product's package: a token signed with the stand-in's key,
        /// naming the product, the content and the client that asked.
        /// </summary>
        private void OfflineLicense(Exchange x, JObject product, JObject claims, JObject package)
        {
            if ((string)product["licenseType"] != "offline")
            {
                Error(x, 400, "Product " + product["productId"] + " has no offline licences");
                return;
            }
            string instance = Guid.NewGuid().ToString();
            JObject license = new JObject { { "productKey", Key(product) }, { "contentId", package["contentId"] }, { "licenseInstanceId", instance }, { "requestorId", claims["appid"] } };
            license["licenseBlob"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(keys.SignJwt(new JObject { { "typ", "JWT" }, { "alg", "RS256" } }, (JObject)license.DeepClone())));
            x.Json(license);
        }

        private static void Error(Exchange x, int status, string message)
        {
            x.Json(status, new JObject { { "message", message } });
        }
    }
}
