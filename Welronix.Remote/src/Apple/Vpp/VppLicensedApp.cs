/*
 * Builds a store app record by looking up an adam id over HTTP at a store lookup URL, then
 * attaches VPP licenses, asset counts, or both. The parsing constructor reads the first entry of
 * the lookup's "results" and throws VppException when there is an error message, no results key or
 * no results. FromLicense groups licenses by adam id and makes one synchronous lookup per group.
 * FromAdamId and FromAsset do a single synchronous lookup, and FromAssetAsync runs the async
 * lookups in parallel. The count properties take their figures either from the attached licenses
 * or from the asset totals. XmlRead and XmlWrite store the VPP fields on top of the base StoreApp
 * element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;
using Welronix.Remote.App;
using Welronix.Xml;

namespace Welronix.Remote.Apple.Vpp
{
    public class VppLicensedApp : StoreApp
    {
        protected internal const string XMLNODENAME = "vpplicensedapp";
        /// <summary>
        /// These are the fallbacks for the lookup query: country "us" when no country code is given
        /// and there is no session, and language "en" when no language is given.
        /// </summary>
        private const string defaultCountry = "us";
        private const string defaultLanguage = "en";
        /// <summary>
        /// Store lookup used when the service configuration names none.
        /// </summary>
        public static string DefaultServiceUrl { get; set; } = "https://uclient-api.itunes.apple.com/WebObjects/MZStorePlatform.woa/wa/lookup";

        public string Kind { get; private set; }
        public string FormattedPrice { get; private set; }
        public long AdamId { get; private set; }

        public Boolean DeviceAssignable { get; private set; }
        public Boolean IsIrrevocable { get; private set; }
        public int AssignedLicenseCount
        {
            get
            {
                // The licenses are used only when their count equals the asset's total. For
                // example, a total of 10 with 10 licenses, 3 of them Available, gives 7. A total
                // of 10 with only 4 licenses attached gives the stored asset figure. With no asset
                // and no licenses, 0 equals 0 and counting over the empty array gives 0.
                if (totalLicenseCountFromAsset == Licenses.Length)
                {
                    return Licenses.Count(l => l.Status != VppLicenseStatus.Available);
                }
                else {
                    return assignedLicenseCountFromAsset;
                }
            }
        }

        public VppLicense[] Licenses { get; private set; }
        /// <summary>
        /// Set only by the not-found constructor, and read through HasError when FromAssetAsync
        /// filters its results.
        /// </summary>
        private VppError Error { get; set; }

        /// <summary>
        /// Copied from a VppAsset. They stay 0 for apps built from licenses alone. XmlRead restores
        /// only the assigned count, so after an XML read the total and available counts are 0.
        /// </summary>
        private int assignedLicenseCountFromAsset;
        private int availableLicenseCountFromAsset;
        private int totalLicenseCountFromAsset;

        #region IStoreApp

        public override int TotalLicenseCount
        {
            get
            {
                return totalLicenseCountFromAsset;
            }
        }

        public override int AvailableLicenseCount
        {
            get
            {
                // Uses the same rule as AssignedLicenseCount: licenses with status Available are
                // counted when their number equals the asset total, and the asset's available
                // figure is used otherwise.
                if (totalLicenseCountFromAsset == Licenses.Length)
                {
                    return Licenses.Count(l => l.Status == VppLicenseStatus.Available);
                }
                else {
                    return availableLicenseCountFromAsset;
                }
            }
        }

        public override StoreLicenseKind LicenseKind
        {
            get
            {
                // Every app is Required. Free is added only when Price is exactly 0, so a price of
                // 0 gives Required | Free and a price of 0.99 gives Required alone.
                StoreLicenseKind kind = StoreLicenseKind.Required;
                if (Price == 0) kind |= StoreLicenseKind.Free;
                return kind;
            }
        }

        #endregion

        /// <summary>
        /// The empty Licenses array keeps the count properties and XmlWrite from reading a null
        /// array on apps that never get licenses.
        /// </summary>
        protected internal VppLicensedApp() : base(StoreOrigin.AppStore)
        {
            Licenses = new VppLicense[] { };
        }

        /// <summary>
        /// Builds the placeholder for an adam id the store did not find. Only AdamId and Error are
        /// set, and every store field keeps its default.
        /// </summary>
        private VppLicensedApp(long adamId, VppError vppError) : this()
        {
            AdamId = adamId;
            Error = vppError;
        }

        private VppLicensedApp(JObject jsonObject, VppLicense[] vppLicenses, VppAsset vppAsset = null) : this()
        {
            JToken jToken;

            // Error checks run in this order: a service "errorMessage" is thrown as given, then a
            // missing "results" key is thrown, then an empty "results" is thrown with the
            // ResultNotFound code that callers test for.
            if ((jToken = jsonObject["errorMessage"]) != null)
                throw new VppException((string)jToken);

            if ((jToken = jsonObject["results"]) == null)
                throw new VppException("Expected results array");

            if (!jToken.HasValues)
                throw new VppException(VppErrorCode.ResultNotFound, "iTunes lookup failed. App not found");

            // Treats "results" as an object keyed by id and takes the value of its first property.
            // Any further results are ignored.
            jsonObject = (JObject)((JProperty)jToken.First).Value;

            var artwork = jsonObject["artwork"];
            if (artwork != null && artwork is JObject)
            {
                string artworkUrl = (string)((JObject)artwork)["url"];
                if (!String.IsNullOrEmpty(artworkUrl))
                {
                    // Fills the template placeholders {w}, {h} and {f} to ask for a 512 by 512
                    // JPEG image.
                    ArtworkUrl = artworkUrl.Replace("{w}", "512").Replace("{h}", "512").Replace("{f}", "jpeg");
                }
            }

            if ((jToken = jsonObject["kind"]) != null)
            {
                Kind = (string)jToken;
            }

            var offers = jsonObject["offers"];
            if (offers != null && offers is JArray)
            {
                var offerArray = (JArray)offers;
                // Only the first offer is read. Its nested "version.display", "priceFormatted" and
                // "price" fill Version, FormattedPrice and Price.
                if (offerArray.Count > 0)
                {
                    Version = (string)offerArray[0]["version"]["display"];
                    FormattedPrice = (string)offerArray[0]["priceFormatted"];
                    Price = (float)offerArray[0]["price"];
                }
            }

            var softwareInfo = jsonObject["softwareInfo"];
            if (softwareInfo != null && softwareInfo is JObject)
            {
                Publisher = (string)((JObject)softwareInfo)["seller"];
            }

            if ((jToken = jsonObject["name"]) != null)
            {
                Name = (string)jToken;
            }

            if ((jToken = jsonObject["minimumOSVersion"]) != null)
            {
                MinOsVersion = (string)jToken;
            }

            var descriptionInfo = jsonObject["description"];
            if (descriptionInfo != null && descriptionInfo is JObject)
            {
                Description = (string)((JObject)descriptionInfo)["standard"];
            }

            if ((jToken = jsonObject["bundleId"]) != null)
            {
                BundleId = (string)jToken;
            }

            if ((jToken = jsonObject["id"]) != null)
            {
                AdamId = (long)jToken;
            }

            var firstPublished = jsonObject["releaseDate"];
            if (firstPublished != null)
            {
                DateTime dt;
                // TryParse uses the current culture. A date string it cannot read leaves
                // FirstPublished unchanged instead of throwing, and the same holds for
                // LastPublished.
                if (DateTime.TryParse((string)firstPublished, out dt))
                {
                    FirstPublished = dt;
                }
            }

            var lastPublished = jsonObject["latestVersionReleaseDate"];
            if (lastPublished != null)
            {
                DateTime dt;
                if (DateTime.TryParse((string)lastPublished, out dt))
                {
                    LastPublished = dt;
                }
            }

            var deviceFamilies = jsonObject["deviceFamilies"];
            if (deviceFamilies != null && deviceFamilies is JArray)
            {
                AppPlatform platforms = AppPlatform.None;
                // Flags are OR-combined. For example, ["iphone","ipad"] gives iOSiPhone | iOSiPad,
                // and any unmatched family adds Other. When the array is absent, Platform is left
                // as the base set it.
                foreach (var deviceFamily in (JArray)deviceFamilies)
                {
                    var device = (string)deviceFamily;
                    if (device.Equals("iphone"))
                    {
                        platforms |= AppPlatform.iOSiPhone;
                    }
                    else if (device.Equals("ipad"))
                    {
                        platforms |= AppPlatform.iOSiPad;
                    }
                    else if (device.Equals("ipod"))
                    {
                        platforms |= AppPlatform.iOSiPod;
                    }
                    else {
                        platforms |= AppPlatform.Other;
                    }
                }

                Platform = platforms;
            }

            // A null license array is replaced with an empty one, which the count properties rely
            // on.
            Licenses = vppLicenses ?? new VppLicense[] { };

            // The async lookup path passes the asset here, so its counts and flags are set in the
            // same step as the store data.
            if (vppAsset != null)
            {
                assignedLicenseCountFromAsset = vppAsset.AssignedCount;
                availableLicenseCountFromAsset = vppAsset.AvailableCount;
                totalLicenseCountFromAsset = vppAsset.TotalCount;
                DeviceAssignable = vppAsset.DeviceAssignable;
                IsIrrevocable = vppAsset.IsIrrevocable;
            }

        }

        private bool HasError
        {
            get
            {
                return Error != null;
            }
        }

        /// <summary>
        /// Stores the given array reference as it is, without copying. From then on the count
        /// properties compare the asset total against the new array's length.
        /// </summary>
        public void SetLicenses(VppLicense[] newLicenses)
        {
            Licenses = newLicenses;
        }

        public static VppLicensedApp[] FromLicense(VppLicenseList vppLicenses, VppSession vppSession)
        {
            if (vppLicenses == null)
                throw new VppException("VppLicensesList must not be null");

            return FromLicense(vppLicenses.Licenses, vppSession);
        }

        /// <summary>
        /// Groups by AdamId and makes one synchronous lookup per distinct id, attaching every
        /// license of that id to the app. For example, licenses with ids 1, 1, 2, 3, 3 give three
        /// lookups and three apps. A null or empty input gives an empty array without any request.
        /// </summary>
        public static VppLicensedApp[] FromLicense(VppLicense[] vppLicenses, VppSession vppSession)
        {
            if (vppLicenses == null || vppLicenses.Length == 0)
                return new VppLicensedApp[] { };

            var groups = vppLicenses.GroupBy(l => l.AdamId);
            var vppApps = new List<VppLicensedApp>();

            foreach (var group in groups)
            {
                try
                {
                    // The country is resolved from the session, or "us" without one, and the
                    // default language is used. No asset is passed, so the counts come from the
                    // licenses only when the asset total of 0 equals their number.
                    vppApps.Add(new VppLicensedApp(LookupItunesApp(group.Key, vppSession, null, defaultLanguage), group.ToArray(), null));
                }
                catch (VppException ex)
                {
                    // A ResultNotFound drops only that group's app. Any other VppException stops
                    // the whole call and discards the apps already built.
                    if (ex.VppError.ErrorCode != VppErrorCode.ResultNotFound)
                    {
                        throw ex;
                    }
                    // Otherwise ignore 
                }
            }

            return vppApps.ToArray();
        }

        public static VppLicensedApp FromAsset(VppAsset vppAsset, VppSession vppSession)
        {
            // FromAdamId returns null on any failure, so a null here covers both a store miss and
            // a network or parse error. It throws only for an adam id of 0 or less.
            var vppLicensedapp = VppLicensedApp.FromAdamId(vppAsset.AdamId, vppSession);
            if (vppLicensedapp == null)
            {
                return null;
            }

            vppLicensedapp.assignedLicenseCountFromAsset = vppAsset.AssignedCount;
            vppLicensedapp.availableLicenseCountFromAsset = vppAsset.AvailableCount;
            vppLicensedapp.totalLicenseCountFromAsset = vppAsset.TotalCount;
            vppLicensedapp.DeviceAssignable = vppAsset.DeviceAssignable;
            vppLicensedapp.IsIrrevocable = vppAsset.IsIrrevocable;

            return vppLicensedapp;
        }

        public static async Task<List<VppLicensedApp>> FromAssetAsync(VppAsset[] vppAssets, VppSession vppSession)
        {

            // Starts one async lookup per asset at the same time. A not-found lookup comes back as
            // an error placeholder and is filtered out, while any other failure faults the whole
            // await. The apps that remain keep the order of the input assets.
            var vppApps = await Task.WhenAll(vppAssets.Select(va => VppLicensedApp.FromAdamIdAsync(va, vppSession)));

            return vppApps
                .Where(vla => !vla.HasError).ToList();
        }

        public static async Task<VppLicensedApp> FromAdamIdAsync(VppAsset vppAsset, VppSession vppSession, string countryCode = null, string languageCode = defaultLanguage)
        {
            try
            {
                return await LookupItunesAppAsync(vppAsset, vppSession, countryCode, languageCode);
            }
            catch (VppException ex)
            {
                // Turns a not-found lookup into a placeholder that carries the error, so that one
                // missing app does not fail FromAssetAsync.
                if (ex.VppError.ErrorCode == VppErrorCode.ResultNotFound)
                {
                    return new VppLicensedApp(vppAsset.AdamId, ex.VppError);
                }
                else
                {
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions that are not VppException reach this handler. It writes their
                // stack trace to the console and rethrows them.
                Console.WriteLine(ex.StackTrace);
                throw ex;
            }

        }

        public static VppLicensedApp FromAdamId(long adamId, VppSession vppSession, string countryCode = null, string languageCode = defaultLanguage)
        {
            // This check runs outside the try block, so an invalid id is thrown to the caller
            // instead of being swallowed.
            if (adamId <= 0)
                throw new VppException("A valid adam id must be provided");

            VppLicensedApp item = null;
            try
            {
                // The lookup is called with a null country and the default language, so the
                // country comes from the session or falls back to "us". Any failure, including not
                // found, is written to the console, and the method returns null.
                item = new VppLicensedApp(LookupItunesApp(adamId, vppSession, null, defaultLanguage), null);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }

            return item;
        }

        /// <summary>
        /// Asynchronously sends a GET request to the lookup URL, sending the session token as a
        /// cookie. It requires status 200, a JSON content type and a non-empty body, then builds
        /// the app with the asset's counts. Every failure reaches the caller as a VppException.
        /// </summary>
        protected static async Task<VppLicensedApp> LookupItunesAppAsync(VppAsset vppAsset, VppSession vppSession, string countryCode = null, string languageCode = defaultLanguage)
        {
            CookieContainer webReponseCookies = null;

            // The country is resolved in order: the argument, then the session's configured
            // country, then "us". For example, with id 123, no session and the defaults, the query
            // ends with "id=123&...&cc=us&l=en".
            if (String.IsNullOrEmpty(countryCode))
            {
                countryCode = vppSession != null ? vppSession.ClientConfiguration.CountryCode : defaultCountry;
            }

            try
            {
                string requestUrl = String.Format("{0}?version=2&id={1}&p=mdm-lockup&caller=MDM&platform=itunes&cc={2}&l={3}",
                    VppServiceConfiguration.ContentMetadataLookupUrl ?? DefaultServiceUrl, vppAsset.AdamId,
                    countryCode.ToLower(), languageCode.ToLower());

                // The service token goes in an "itvt" cookie scoped to the request URL. Without a
                // session the request has no cookie container and sends no token.
                if (vppSession != null)
                {
                    webReponseCookies = new CookieContainer();
                    webReponseCookies.Add(new Uri(requestUrl), new Cookie("itvt", vppSession.ServiceToken));
                }

                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(requestUrl);
                httpRequest.Method = "GET";
                httpRequest.UserAgent = "SDM";
                httpRequest.ContentType = "application/json;charset=UTF8";
                httpRequest.KeepAlive = true;
                httpRequest.CookieContainer = webReponseCookies;

                var response = await httpRequest.GetResponseAsync();

                using (response)
                {
                    var webResponse = (HttpWebResponse)response;

                    // HttpWebRequest raises WebException for error statuses such as 404 or 500, so
                    // only other non-200 codes, such as 204, reach this check.
                    if (webResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(String.Format("iTunes store lookup request failed for id '{0}' - {1}: {2}",
                                                          vppAsset.AdamId, webResponse.StatusCode, webResponse.StatusDescription));
                    }

                    String httpResult = null;
                    using (var streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        httpResult = await streamReader.ReadToEndAsync();
                    }

                    // The prefix match also accepts values with parameters, such as
                    // "application/json; charset=utf-8". Any other content type is rejected before
                    // parsing.
                    if (response.ContentType.StartsWith(@"application/json"))
                    {
                        if (String.IsNullOrEmpty(httpResult))
                            throw new Exception("Received an empty response from server");

                        // A VppException from the parsing constructor, such as ResultNotFound,
                        // passes through the VppException handler unchanged and keeps its error
                        // code for FromAdamIdAsync.
                        return new VppLicensedApp(JObject.Parse(httpResult), null, vppAsset); ;
                    }
                    else {
                        throw new Exception("Expected content type 'application/json' but got '" + response.ContentType + "'");
                    }
                }
            }
            catch (WebException ex)
            {
                var httpResponse = (HttpWebResponse)ex.Response;
                // When there is no HTTP response, for example after a connection failure, the
                // WebException is wrapped as it is. When there is a response, the message is built
                // from its status description and body.
                if (httpResponse == null)
                    throw new VppException(ex);

                string httpError = "iTunes store lookup request failed: " + httpResponse.StatusDescription;
                string httpResult;
                using (httpResponse)
                    httpResult = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                if (!String.IsNullOrEmpty(httpResult))
                {
                    httpError += " (" + httpResult + ")";
                }

                throw new VppException(httpError);

            }
            catch (VppException vppEx)
            {
                throw vppEx;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a JSON parse error, is wrapped so that callers only
                // have to catch VppException.
                throw new VppException(ex);
            }
        }

        /// <summary>
        /// Synchronous form of the same request; it returns the parsed JSON and leaves error checks
        /// on the content to the parsing constructor. Unlike the async form, it does not check the
        /// content type or whether the body is empty, so a non-JSON body surfaces as a wrapped
        /// parse exception.
        /// </summary>
        protected static JObject LookupItunesApp(long adamId, VppSession vppSession, string countryCode = null, string languageCode = defaultLanguage)
        {
            HttpWebResponse httpResponse = null;
            CookieContainer webReponseCookies = null;

            if (String.IsNullOrEmpty(countryCode))
            {
                countryCode = vppSession != null ? vppSession.ClientConfiguration.CountryCode : defaultCountry;
            }

            try
            {
                string requestUrl = String.Format("{0}?version=2&id={1}&p=mdm-lockup&caller=MDM&platform=itunes&cc={2}&l={3}",
                    VppServiceConfiguration.ContentMetadataLookupUrl ?? DefaultServiceUrl, adamId,
                    countryCode.ToLower(), languageCode.ToLower());

                if (vppSession != null)
                {
                    webReponseCookies = new CookieContainer();
                    webReponseCookies.Add(new Uri(requestUrl), new Cookie("itvt", vppSession.ServiceToken));
                }

                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(requestUrl);
                httpRequest.Method = "GET";
                httpRequest.UserAgent = "SDM";
                httpRequest.ContentType = "application/json;charset=UTF8";
                httpRequest.KeepAlive = true;
                httpRequest.CookieContainer = webReponseCookies;

                httpResponse = (HttpWebResponse)httpRequest.GetResponse();

                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(String.Format("iTunes store lookup request failed for id '{0}' - {1}: {2}",
                                                      adamId, httpResponse.StatusCode, httpResponse.StatusDescription));
                }

                return JObject.Parse(new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd());
            }
            catch (WebException ex)
            {
                httpResponse = (HttpWebResponse)ex.Response;
                if (httpResponse == null)
                    throw new VppException(ex);

                string httpError = "iTunes store lookup request failed: " + httpResponse.StatusDescription;
                string httpResult = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                if (!String.IsNullOrEmpty(httpResult))
                {
                    httpError += " (" + httpResult + ")";
                }

                throw new VppException(httpError);

            }
            catch (VppException vppEx)
            {
                throw vppEx;
            }
            catch (Exception ex)
            {
                throw new VppException(ex);
            }
            finally
            {
                // Runs on every path, closing the response from either the success path or the
                // WebException path. It is skipped when no response exists.
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
            }

        }

        #region IXmlReadWrite

        public override string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        public override bool XmlRead(XmlNode node)
        {
            // Children are dispatched by name, and any name not handled here goes to base.XmlRead.
            // A value that cannot be parsed leaves its property unchanged, except
            // assignedlicensecount, where a failed int.TryParse sets the field to 0.
            if (!node.Name.Equals(XmlNodeName))
                return false;

            foreach (XmlNode child in node.ChildNodes)
            {
                var nodeText = child.InnerText;
                switch (child.Name)
                {
                    case "kind":
                        Kind = nodeText;
                        break;
                    case "formattedprice":
                        FormattedPrice = nodeText;
                        break;
                    case "adamid":
                        {
                            long lValue;
                            if (!long.TryParse(nodeText, out lValue))
                                break;
                            AdamId = lValue;
                        }
                        break;
                    case "deviceassignable":
                        {
                            Boolean value;
                            if (!Boolean.TryParse(nodeText, out value))
                                break;
                            DeviceAssignable = value;
                        }
                        break;
                    case "isirrevocable":
                        {
                            Boolean value;
                            if (!Boolean.TryParse(nodeText, out value))
                                break;
                            IsIrrevocable = value;
                        }
                        break;
                    case "assignedlicensecount":
                        int.TryParse(nodeText, out assignedLicenseCountFromAsset);
                        break;
                    case "licenses":
                        // Licenses is replaced only when the node has children. Child nodes not
                        // named "vpplicense" make VppLicense.XmlRead return false and are skipped.
                        if (!child.HasChildNodes)
                            break;

                        var licenses = new List<VppLicense>(child.ChildNodes.Count);
                        foreach (XmlNode license in child.ChildNodes)
                        {
                            var vppLicense = new VppLicense();
                            if (vppLicense.XmlRead(license))
                            {
                                licenses.Add(vppLicense);
                            }
                        }
                        Licenses = licenses.ToArray();
                        break;
                    default:
                        base.XmlRead(child);
                        break;
                }
            }

            return true;
        }

        public override XmlNode XmlWrite(XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            // When the base element is null, the method appends nothing and returns null.
            var xmlElement = base.XmlWrite(doc, wt);

            if (xmlElement != null)
            {

                XmlHelper.AppendElementInnerText(doc, xmlElement, "kind", Kind);
                XmlHelper.AppendElementInnerText(doc, xmlElement, "formattedprice", FormattedPrice);
                XmlHelper.AppendElementInnerText(doc, xmlElement, "adamid", Convert.ToString(AdamId));
                // Convert.ToString writes "True" or "False", which Boolean.TryParse in XmlRead
                // accepts.
                XmlHelper.AppendElementInnerText(doc, xmlElement, "deviceassignable", Convert.ToString(DeviceAssignable));
                XmlHelper.AppendElementInnerText(doc, xmlElement, "isirrevocable", Convert.ToString(IsIrrevocable));
                // Writes the computed assigned count, which XmlRead restores into the asset field.
                // The total and available counts are not written.
                XmlHelper.AppendElementInnerText(doc, xmlElement, "assignedlicensecount", Convert.ToString(AssignedLicenseCount));

                // The licenses element is written only when there is at least one license, and
                // each license adds its JSON as its own child element.
                if (Licenses != null && Licenses.Length > 0)
                {
                    var licenses = doc.CreateElement("licenses");
                    foreach (VppLicense license in Licenses)
                    {
                        licenses.AppendChild(license.XmlWrite(doc, wt));
                    }
                    xmlElement.AppendChild(licenses);
                }

            }

            return xmlElement;
        }

        #endregion
    }
}
