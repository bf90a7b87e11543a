/*
 * Wraps an Android EMM domain service's remote operations as static calls that travel over a
 * Connection as "process remote service method" messages. Each operation comes as a pair. The
 * overload taking an IMessageCallback checks the service type and arguments, builds a compact JSON
 * request and returns the string from SystemHandler.SendProcessRemoteServiceMethod. The shorter
 * overload passes connection.SyncHandler as that callback, gives the string to
 * SyncHandler.WaitForResponse, reports a null reply as a timeout and reads the result. The public
 * Parse helpers let asynchronous callers decode their own replies, and GetResultWithPayload pulls
 * the payload text out of the reply XML.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welronix.Remote.Device;
using Welronix.Remote.Google.AndroidEMM.Enterprises;
using Welronix.Remote.Google.AndroidEMM.Entitlements;
using Welronix.Remote.Google.AndroidEMM.ManagedConfigurations;
using Welronix.Remote.Google.AndroidEMM.Permissions;
using Welronix.Remote.Google.AndroidEMM.Products;
using Welronix.Remote.Google.AndroidEMM.Users;
using Welronix.Remote.Service;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using Formatting = Newtonsoft.Json.Formatting;

namespace Welronix.Remote.Google.AndroidEMM
{
    /// <summary>
    /// The remote operation is chosen by the method-name string passed to
    /// SendProcessRemoteServiceMethod, and a few differ from the C# name: ApproveProduct sends
    /// "Approve", UnapproveProduct sends "Unapprove" and GenerateApprovalUrlForProduct sends
    /// "GenerateApprovalUrl". JSON key spelling also varies between operations (lower-case
    /// "enterpriseid" next to camelCase "productId"), so copy keys exactly when adding an
    /// operation.
    /// </summary>
    public class AndroidEMMRemoteServiceHandler
    {
        /// <summary>
        /// Private and empty, so the class can't be instantiated; every member is static.
        /// </summary>
        private AndroidEMMRemoteServiceHandler()
        {
        }

        #region public static methods      

        /// <summary>
        /// Flushes the cached data for this domain.
        /// </summary>
        public static void FlushCache(Connection connection, IDomainService domainService, string domain)
        {
            // The sender overload is given SyncHandler as its callback, and the string it returns
            // is what WaitForResponse waits on. A null response is the only case reported as a
            // timeout; any reply, even an error, goes on to the result check.
            IMessage response = connection.SyncHandler.WaitForResponse(FlushCache(connection.SyncHandler, connection, domainService, domain));
            if (response != null)
            {
                // Flushing returns nothing to read, so only the result code is checked and any
                // payload is ignored.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    // The exception text carries both the result name and the raw response.Data,
                    // so the server's own message reaches the caller for diagnosis.
                    throw new Exception(string.Format("Flushing cache failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                // A null response from WaitForResponse is reported as a timeout and is thrown as a
                // plain Exception, not a TimeoutException.
                throw new Exception("Flushing cache failed: Timeout");
            }
        }

        /// <summary>
        /// Flushes the cached data for this domain.
        /// </summary>
        public static string FlushCache(IMessageCallback sender, Connection connection, IDomainService domainService, string domain)
        {
            // This guard runs before anything is sent, so a service of another type fails at once
            // on the calling thread and no message reaches the server.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // FlushCache takes no arguments, so an empty string is sent in place of a JSON object.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "FlushCache", "");
        }

        /// <summary>
        /// Generates signup URL.
        /// </summary>
        public static SignupInfo GenerateSignupUrl(Connection connection, IDomainService domainService, string domain)
        {
            // Same send-then-wait pattern as FlushCache, but the reply carries a payload that is
            // needed.
            IMessage response = connection.SyncHandler.WaitForResponse(GenerateSignupUrl(connection.SyncHandler, connection, domainService, domain));
            if (response != null)
            {
                string payload;
                // The payload stays "" whenever the result is not Ok or the reply's root element
                // is not named "payload"; only the Ok case gets this far.
                var result = GetResultWithPayload(response, out payload);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("GenerateSignupUrl failed: {0} ({1})", result.ToString(), response.Data));
                }
                // The whole payload string goes to SignupInfo unparsed, so a reply without a
                // payload element hands it an empty string.
                return new SignupInfo(payload);
            }
            else
            {
                throw new Exception("GenerateSignupUrl failed: Timeout");
            }
        }

        /// <summary>
        /// Generates signup URL.
        /// </summary>
        public static string GenerateSignupUrl(IMessageCallback sender, Connection connection, IDomainService domainService, string domain)
        {
            // The type check comes first, so an unsupported service throws before any request is
            // built.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // No arguments are needed, so an empty string is sent instead of a JSON object.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GenerateSignupUrl", "");
        }

        /// <summary>
        /// Unenroll.
        /// </summary>
        public static void Unenroll(Connection connection, IDomainService domainService, string domain)
        {
            // Unenroll returns no data, so only the result code from the reply is inspected.
            IMessage response = connection.SyncHandler.WaitForResponse(Unenroll(connection.SyncHandler, connection, domainService, domain));
            if (response != null)
            {
                // GetResult is enough here because no payload is read.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Unenroll failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                throw new Exception("Unenroll failed: Timeout");
            }
        }

        /// <summary>
        /// Unenroll.
        /// </summary>
        public static string Unenroll(IMessageCallback sender, Connection connection, IDomainService domainService, string domain)
        {
            // The type check has to come first: the cast below relies on the service being an
            // Android EMM one.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            var requestObject = new JObject();
            // Callers must pass an AndroidEmmService instance, because the cast throws
            // InvalidCastException for any other IDomainService. A null EnterpriseId is sent as
            // "", so the key is present as a string and never as JSON null.
            requestObject.Add("enterpriseid", ((AndroidEmmService)domainService).EnterpriseId ?? "");
            // Formatting.None gives single-line JSON; with a null EnterpriseId the body is
            // {"enterpriseid":""}.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "Unenroll", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Gets signup info.
        /// </summary>
        public static SignupInfo GetSignupInfo(Connection connection, IDomainService domainService, string domain)
        {
            // Same pattern as GenerateSignupUrl, including building a SignupInfo from the raw
            // payload.
            IMessage response = connection.SyncHandler.WaitForResponse(GetSignupInfo(connection.SyncHandler, connection, domainService, domain));
            if (response != null)
            {
                string payload;
                // The payload is "" if the reply has no "payload" root element, even when the
                // result is Ok.
                var result = GetResultWithPayload(response, out payload);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Get signup info failed: {0} ({1})", result.ToString(), response.Data));
                }

                // SignupInfo gets the payload text as is, with no JSON check made here.
                return new SignupInfo(payload);
            }
            else
            {
                throw new Exception("Get signup info failed: Timeout");
            }
        }

        /// <summary>
        /// Gets signup info.
        /// </summary>
        public static string GetSignupInfo(IMessageCallback sender, Connection connection, IDomainService domainService, string domain)
        {
            // Rejects other service types before sending.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }
            // GetSignupInfo takes no arguments, so the request body is an empty string.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetSignupInfo", "");
        }

        /// <summary>
        /// Completes signup and creates Enterprise.
        /// </summary>
        public static Enterprise CompleteSignup(Connection connection, IDomainService domainService, string domain, string completionToken, string enterpriseToken, bool createESA = true)
        {
            // Both tokens and createESA are passed through unchanged; validation happens in the
            // sender overload, so its exceptions surface here before any wait begins.
            IMessage response = connection.SyncHandler.WaitForResponse(CompleteSignup(connection.SyncHandler, connection, domainService, domain, completionToken, enterpriseToken, createESA));

            if (response != null)
            {
                string payload;
                // On success the payload holds the data for the new Enterprise.
                var result = GetResultWithPayload(response, out payload);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Complete signup failed: {0} ({1})", result.ToString(), response.Data));
                }

                // An empty payload is handed to the Enterprise constructor as "" if the reply held
                // no payload element.
                return new Enterprise(payload);
            }
            else
            {
                throw new Exception("Complete signup failed: Timeout");
            }
        }

        /// <summary>
        /// Completes signup and creates Enterprise.
        /// </summary>
        public static string CompleteSignup(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string completionToken, string enterpriseToken, bool createESA = true)
        {
            // The type check runs before the token checks, so a wrong service type is reported
            // even when the tokens are also missing.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }
            // The completion token is optional: null becomes "" so "completiontoken" is always
            // sent as a string.
            if (completionToken == null)
            {
                completionToken = "";
            }
            // The enterprise token, unlike the completion token, is required: null or empty throws
            // and nothing is sent.
            if (string.IsNullOrEmpty(enterpriseToken))
            {
                throw new Exception("Enterprise token must be provided");
            }
            // With completionToken null, enterpriseToken "t1" and the default createESA, the body
            // is {"completiontoken":"","enterprisetoken":"t1","createesa":true}.
            var requestObject = new JObject();
            requestObject.Add("completiontoken", completionToken);
            requestObject.Add("enterprisetoken", enterpriseToken);
            requestObject.Add("createesa", createESA);
            // Body keys for this operation are all lower-case, matching "enterpriseid" in Unenroll
            // and GetEnterprise.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "CompleteSignup", requestObject.ToString(Formatting.None));

        }

        /// <summary>
        /// Gets Enterprise info from the server
        /// </summary>
        public static Enterprise GetEnterprise(Connection connection, IDomainService domainService, string domain, bool failIfNotFound = true)
        {
            // failIfNotFound is only forwarded. Whatever the server answers, this wrapper throws
            // on any non-Ok result and otherwise builds an Enterprise from the payload.
            IMessage response = connection.SyncHandler.WaitForResponse(GetEnterprise(connection.SyncHandler, connection, domainService, domain, failIfNotFound));
            if (response != null)
            {
                string payload;
                // payload is "" unless the reply is Ok with a "payload" root element.
                var result = GetResultWithPayload(response, out payload);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Get enterprise failed: {0} ({1})", result.ToString(), response.Data));
                }

                // The Enterprise is built straight from the payload string.
                return new Enterprise(payload);
            }
            else
            {
                throw new Exception("Get enterprise failed: Timeout");
            }
        }

        /// <summary>
        /// Gets Enterprise info from the server
        /// </summary>
        public static string GetEnterprise(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, bool failIfNotFound = true)
        {
            // Guards the cast to AndroidEmmService two lines down.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            var requestObject = new JObject();
            // Like Unenroll, this needs an AndroidEmmService instance and maps a null EnterpriseId
            // to "".
            requestObject.Add("enterpriseid", ((AndroidEmmService)domainService).EnterpriseId ?? "");
            // With EnterpriseId "E1" and the default flag, the body is
            // {"enterpriseid":"E1","failifnotfound":true}.
            requestObject.Add("failifnotfound", failIfNotFound);
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetEnterprise", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Synchronous form of key renewal: it waits for the reply and throws on a timeout or a
        /// non-Ok result, returning nothing.
        /// </summary>
        public static void RenewServiceAccountKeys(Connection connection, IDomainService domainService, string domain)
        {
            // The sender overload's type check and cast run before the wait, so their exceptions
            // surface first.
            IMessage response = connection.SyncHandler.WaitForResponse(RenewServiceAccountKeys(connection.SyncHandler, connection, domainService, domain));
            if (response != null)
            {
                // Renewal returns no data, so only the result code is checked.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Service account renewal failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                throw new Exception("Service account renewal failed: Timeout");
            }
        }

        /// <summary>
        /// Renews the service account keys on the server.
        /// </summary>
        public static string RenewServiceAccountKeys(IMessageCallback sender, Connection connection, IDomainService domainService, string domain)
        {
            // Must stay ahead of the AndroidEmmService cast.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            var requestObject = new JObject();
            // A null EnterpriseId is sent as "", as in Unenroll and GetEnterprise.
            requestObject.Add("enterpriseid", ((AndroidEmmService)domainService).EnterpriseId ?? "");
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "RenewServiceAccountKeys", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Gets products.
        /// </summary>
        public static ProductsList GetProducts(Connection connection, IDomainService domainService, string domain)
        {
            // Waits on the request string returned by the sender overload, with SyncHandler as the
            // callback.
            IMessage response = connection.SyncHandler.WaitForResponse(GetProducts(connection.SyncHandler, connection, domainService, domain));
            if (response != null)
            {
                string payload;
                // The product list arrives as the payload text.
                var result = GetResultWithPayload(response, out payload);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Get products failed: {0} ({1})", result.ToString(), response.Data));
                }

                // ProductsList parses the payload; nothing here checks that it is non-empty.
                return new ProductsList(payload);
            }
            else
            {
                throw new Exception("Get products failed: Timeout");
            }
        }

        /// <summary>
        /// Gets a list of all products
        /// </summary>
        public static string GetProducts(IMessageCallback sender, Connection connection, IDomainService domainService, string domain)
        {
            // Rejects non-Android-EMM services before sending.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // The product query takes no arguments, so an empty body is sent.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetProducts", "");
        }

        /// <summary>
        /// Generate authentication token
        /// </summary>
        public static string GenerateAuthenticationToken(Connection connection, IDomainService domainService, string domain, string accountIdentifier, DeviceSupport supports)
        {
            // The token is the bare payload string, returned unchanged.
            IMessage response = connection.SyncHandler.WaitForResponse(GenerateAuthenticationToken(connection.SyncHandler, connection, domainService, domain, accountIdentifier, supports));
            if (response != null)
            {
                string authToken;
                // authToken is "" when the reply is Ok but has no "payload" root element, so an
                // empty token can be returned without an exception.
                var result = GetResultWithPayload(response, out authToken);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Generate authentication token failed: {0} ({1})", result.ToString(), response.Data));
                }

                return authToken;
            }
            else
            {
                throw new Exception("Generate authentication token failed: Timeout");
            }
        }

        /// <summary>
        /// Generate authentication token
        /// </summary>
        public static string GenerateAuthenticationToken(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string accountIdentifier, DeviceSupport supports)
        {
            // The type check comes before the account check, so a wrong service is reported first.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Null or empty identifiers are rejected before any request is built.
            if (string.IsNullOrEmpty(accountIdentifier))
            {
                throw new Exception("An account identifier must be provided");
            }

            var requestObject = new JObject();
            // Uses camelCase "accountIdentifier", unlike the lower-case keys of the signup and
            // enterprise operations.
            requestObject.Add("accountIdentifier", accountIdentifier);
            // The enum is sent as its underlying integer, not its name, so changing
            // DeviceSupport's numeric values changes what the server receives.
            requestObject.Add("supports", (int)supports);

            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GenerateAuthenticationToken", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Gets product details.
        /// </summary>
        public static List<AndroidEMMProductDetails> GetProductDetailsList(Connection connection, IDomainService domainService, string domain, bool includeConfigurations, bool includePermissions, List<string> productIdList = null)
        {
            // Forwards both include flags and the optional product list; parsing and the result
            // check are left to ParseProductDetailsList.
            IMessage response = connection.SyncHandler.WaitForResponse(GetProductDetailsList(connection.SyncHandler, connection, domainService, domain, includeConfigurations, includePermissions, productIdList));
            if (response != null)
            {
                // Uses the base AndroidEMMProductDetails type; callers wanting a subclass can call
                // the sender overload and ParseProductDetailsList themselves.
                return ParseProductDetailsList<AndroidEMMProductDetails>(response);
            }
            else
            {
                throw new Exception("GetProductDetailsList failed: Timeout");
            }
        }

        /// <summary>
        /// Gets product details.
        /// </summary>
        public static string GetProductDetailsList(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, bool includeConfigurations, bool includePermissions, List<string> productIdList = null)
        {
            // Rejects other service types before the request is built.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Both flags are always sent, as JSON booleans.
            var requestObject = new JObject();
            requestObject.Add("includeConfigurations", includeConfigurations);
            requestObject.Add("includePermissions", includePermissions);

            // A null or empty list leaves "productId" out of the request altogether; the query is
            // then sent without a product filter.
            if (productIdList != null && productIdList.Count > 0)
            {
                var jsonProductIdList = new JArray();
                foreach (var productId in productIdList)
                {
                    // Null and empty ids are dropped, so ["a","","b"] is sent as ["a","b"]; a list
                    // holding only empty ids still adds "productId":[] because the count check
                    // comes before filtering.
                    if (!string.IsNullOrEmpty(productId))
                    {
                        jsonProductIdList.Add(productId);
                    }
                }
                // The key is singular "productId" even though it holds an array.
                requestObject.Add("productId", jsonProductIdList);
            }

            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetProductDetailsList", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Fills an existing details object in place from the first entry of the reply's
        /// "androidEmmProductDetails" array, instead of creating a new one. updateExisting must not
        /// be null, since Parse is called on it. An empty payload, a missing key, a non-array value
        /// or a non-object first entry leaves the object unchanged without error.
        /// </summary>
        public static void ParseProductDetails<TAndroidEMMProductDetails>(IMessage response, ref TAndroidEMMProductDetails updateExisting) where TAndroidEMMProductDetails : AndroidEMMProductDetails, new()
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            string jsonResponse;
            // Any non-Ok result throws below, so only successful replies are parsed.
            var result = GetResultWithPayload(response, out jsonResponse);

            if (result != RemoteResult.Ok)
            {
                throw new Exception(string.Format("ParseProductDetails failed: {0} ({1})", result.ToString(), response.Data));
            }

            // An empty payload is accepted and leaves updateExisting untouched.
            if (!string.IsNullOrEmpty(jsonResponse))
            {
                // JObject.Parse throws a JsonReaderException if the payload isn't a JSON object,
                // and that exception is not caught here.
                var jsonResponseObject = JObject.Parse(jsonResponse);
                var jsonProductDetails = jsonResponseObject["androidEmmProductDetails"];
                // The `is JArray` test also covers null; a key holding an object or scalar is
                // ignored.
                if (jsonProductDetails != null && jsonProductDetails is JArray)
                {
                    var jsonProductDetailsArray = (JArray)jsonProductDetails;
                    // Only index 0 is used; any further entries in the array are ignored.
                    if (jsonProductDetailsArray.Count > 0 && jsonProductDetailsArray[0] is JObject)
                    {
                        updateExisting.Parse((JObject)jsonProductDetailsArray[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the reply's "androidEmmProductDetails" array into a list, creating a fresh
        /// TAndroidEMMProductDetails for each object entry through the new() constraint. The
        /// generic parameter lets callers get subclass instances.
        /// </summary>
        public static List<TAndroidEMMProductDetails> ParseProductDetailsList<TAndroidEMMProductDetails>(IMessage response) where TAndroidEMMProductDetails : AndroidEMMProductDetails, new()
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            string jsonResponse;
            // Throws below on a non-Ok result, so an error reply never yields an empty list.
            var result = GetResultWithPayload(response, out jsonResponse);

            if (result != RemoteResult.Ok)
            {
                throw new Exception(string.Format("ParseProductDetailsList failed: {0} ({1})", result.ToString(), response.Data));
            }

            // The list is created before the payload checks, so an empty payload or a missing key
            // returns an empty list, not null.
            var list = new List<TAndroidEMMProductDetails>();

            if (!string.IsNullOrEmpty(jsonResponse))
            {
                // A payload that isn't a JSON object makes JObject.Parse throw, and the exception
                // reaches the caller.
                var jsonResponseObject = JObject.Parse(jsonResponse);
                var jsonProductDetailsList = jsonResponseObject["androidEmmProductDetails"];
                if (jsonProductDetailsList != null && jsonProductDetailsList is JArray)
                {

                    // Entries keep the server's order.
                    foreach (var jsonProductDetail in (JArray)jsonProductDetailsList)
                    {
                        // Entries that are not JSON objects, such as strings or nulls, are skipped
                        // silently, so the list can be shorter than the array.
                        if (jsonProductDetail is JObject)
                        {
                            var entitlement = new TAndroidEMMProductDetails();
                            entitlement.Parse((JObject)jsonProductDetail);
                            list.Add(entitlement);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Creates a web token to enroll a device to the android enterprise
        /// </summary>
        public static string CreateWebToken(Connection connection, IDomainService domainService, string domain, string parentUri, bool approveApps = true)
        {
            // parentUri and approveApps are validated by the sender overload before the wait.
            IMessage response = connection.SyncHandler.WaitForResponse(CreateWebToken(connection.SyncHandler, connection, domainService, domain, parentUri, approveApps));
            if (response != null)
            {
                // ParseWebToken does the result check and returns the payload text.
                return ParseWebToken(response);
            }
            else
            {
                throw new Exception("Create web token failed: Timeout");
            }
        }

        /// <summary>
        /// Creates a web token to enroll a device to the android enterprise
        /// </summary>
        public static string CreateWebToken(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string parentUri, bool approveApps = true)
        {
            // Service type is checked before the URI check.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // The parent URI is required; null or empty throws before sending.
            if (string.IsNullOrEmpty(parentUri))
            {
                throw new Exception("A parent URI must be provided");
            }

            var requestObject = new JObject();
            requestObject.Add("parent", parentUri);
            // approveApps defaults to true, so callers must pass false explicitly to send
            // "approveApps":false.
            requestObject.Add("approveApps", approveApps);

            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "CreateWebToken", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Parse web token
        /// </summary>
        public static string ParseWebToken(IMessage response)
        {
            // Reads the payload as the token; no null check is made on response here, unlike the
            // Parse helpers that throw ArgumentNullException.
            string webToken;
            var result = GetResultWithPayload(response, out webToken);
            if (result != RemoteResult.Ok)
            {
                // The message says "Create web token failed" for both the synchronous and the
                // asynchronous path, since both end up here.
                throw new Exception(string.Format("Create web token failed: {0} ({1})", result.ToString(), response.Data));
            }
            // An Ok reply without a "payload" root element returns "".
            return webToken;
        }

        /// <summary>
        /// Generate approval url
        /// </summary>
        public static string GenerateApprovalUrlForProduct(Connection connection, IDomainService domainService, string domain, string productId)
        {
            // The product id is validated by the sender overload before the wait.
            IMessage response = connection.SyncHandler.WaitForResponse(GenerateApprovalUrlForProduct(connection.SyncHandler, connection, domainService, domain, productId));
            if (response != null)
            {
                // Parsing and the result check are shared with asynchronous callers through
                // ParseApprovalUrlForProduct.
                return ParseApprovalUrlForProduct(response);
            }
            else
            {
                throw new Exception("Generate approval url failed: Timeout");
            }
        }

        /// <summary>
        /// Generate approval url
        /// </summary>
        public static string GenerateApprovalUrlForProduct(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string productId)
        {
            // Service type is checked before the product id.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Null or empty product ids throw before anything is sent.
            if (string.IsNullOrEmpty(productId))
            {
                throw new Exception("A Product Id must be provided");
            }

            var requestObject = new JObject();
            requestObject.Add("productId", productId);

            // The remote method is named "GenerateApprovalUrl", without the "ForProduct" suffix.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GenerateApprovalUrl", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Parse approval url
        /// </summary>
        public static string ParseApprovalUrlForProduct(IMessage response)
        {
            string approvalUrl;
            // The approval URL is the raw payload text.
            var result = GetResultWithPayload(response, out approvalUrl);
            if (result != RemoteResult.Ok)
            {
                // Error text matches the synchronous overload's timeout message prefix, so both
                // failure kinds read alike.
                throw new Exception(string.Format("Generate approval url failed: {0} ({1})", result.ToString(), response.Data));
            }
            // Returns "" when an Ok reply has no payload element.
            return approvalUrl;
        }

        /// <summary>
        /// Approves a product
        /// </summary>
        public static void ApproveProduct(Connection connection, IDomainService domainService, string domain, string productId, string approvalUrl, ApprovedPermissions approvedPermissions)
        {
            // The approval URL is normally the one returned by GenerateApprovalUrlForProduct for
            // the same product; this wrapper passes it through unchecked.
            IMessage response = connection.SyncHandler.WaitForResponse(ApproveProduct(connection.SyncHandler, connection, domainService, domain, productId, approvalUrl, approvedPermissions));
            if (response != null)
            {
                // Approval returns no data, so only the result code is checked.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Approve product failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                throw new Exception("Approve product failed: Timeout");
            }
        }

        /// <summary>
        /// Approves a product
        /// </summary>
        public static string ApproveProduct(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string productId, string approvalUrl, ApprovedPermissions approvedPermissions)
        {
            // Checks run in this order: service type, product id, approval URL.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Null or empty product ids are rejected before sending.
            if (string.IsNullOrEmpty(productId))
            {
                throw new Exception("A product id must be provided");
            }

            // The approval URL is required as well; an empty one throws before sending.
            if (string.IsNullOrEmpty(approvalUrl))
            {
                throw new Exception("An approval URL must be provided");
            }

            var requestObject = new JObject();
            requestObject.Add("productId", productId);
            requestObject.Add("approvalUrl", approvalUrl);
            // approvedPermissions is sent as the string its ToString returns, not as a number or a
            // nested object.
            requestObject.Add("approvedPermissions", approvedPermissions.ToString());

            // The remote method is named "Approve", not "ApproveProduct".
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "Approve", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Unapproves a product
        /// </summary>
        public static void UnapproveProduct(Connection connection, IDomainService domainService, string domain, string productId)
        {
            // Waits for the reply to the "Unapprove" request.
            IMessage response = connection.SyncHandler.WaitForResponse(UnapproveProduct(connection.SyncHandler, connection, domainService, domain, productId));
            if (response != null)
            {
                // Only the result code matters; the reply carries no data that is read.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("Unapprove product failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                // This timeout message lacks the word "failed" that the other messages use.
                throw new Exception("Unapprove product: Timeout");
            }
        }

        /// <summary>
        /// Unapproves a product
        /// </summary>
        public static string UnapproveProduct(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string productId)
        {
            // Type check before the product-id check.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Null or empty product ids throw before anything is sent.
            if (string.IsNullOrEmpty(productId))
            {
                throw new Exception("A product id must be provided");
            }

            var requestObject = new JObject();
            requestObject.Add("productId", productId);

            // Remote method name is "Unapprove".
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "Unapprove", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Creates App product entitlements for specific users.
        /// 
        /// The users (Google Play user Ids) can be determined by the GetEntitlementsListForUser method
        /// </summary>
        public static AndroidEMMEntitlementsResult CreateProductEntitlements(Connection connection, IDomainService domainService, string domain, string productId, List<string> googlePlayUserIdList, bool installProduct)
        {
            // The sender overload validates the product id and the user list before the wait.
            IMessage response = connection.SyncHandler.WaitForResponse(CreateProductEntitlements(connection.SyncHandler, connection, domainService, domain, productId, googlePlayUserIdList, installProduct));
            if (response != null)
            {
                // Returns the base AndroidEMMEntitlementsResult; see
                // ParseAndroidEMMEntitlementsResult for empty-payload behaviour.
                return ParseAndroidEMMEntitlementsResult<AndroidEMMEntitlementsResult>(response);
            }
            else
            {
                throw new Exception("CreateProductEntitlements failed: Timeout");
            }
        }

        /// <summary>
        /// Creates App product entitlements for specific users.
        /// 
        /// The users (Google Play user Ids) can be determined by the GetEntitlementsListForUser method
        /// </summary>
        public static string CreateProductEntitlements(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string productId, List<string> googlePlayUserIdList, bool installProduct)
        {
            // Checks run in order: service type, product id, user list.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            if (string.IsNullOrEmpty(productId))
            {
                throw new Exception("A product id must be provided");
            }

            // The count is checked before empty ids are filtered out, so a list holding only null
            // or empty ids passes and sends "googlePlayUserId":[].
            if (googlePlayUserIdList == null || googlePlayUserIdList.Count == 0)
            {
                throw new Exception("At least one google play user id must be provided");
            }

            var requestObject = new JObject();
            var jsonUserIdList = new JArray();
            foreach (var googlePlayUserId in googlePlayUserIdList)
            {
                // Null and empty ids are dropped; ["u1","","u2"] becomes ["u1","u2"].
                if (!string.IsNullOrEmpty(googlePlayUserId))
                {
                    jsonUserIdList.Add(googlePlayUserId);
                }
            }

            // With productId "p", installProduct true and users u1 and u2, the body is
            // {"productId":"p","installProduct":true,"googlePlayUserId":["u1","u2"]}.
            requestObject.Add("productId", productId);
            requestObject.Add("installProduct", installProduct);
            // The key is singular although its value is an array.
            requestObject.Add("googlePlayUserId", jsonUserIdList);

            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "CreateProductEntitlements", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Deletes App product entitlements for specific users.
        /// 
        /// The users (Google Play user Ids) can be determined by the GetEntitlementsListForUser method
        /// </summary>
        public static AndroidEMMEntitlementsResult DeleteProductEntitlements(Connection connection, IDomainService domainService, string domain, string productId, List<string> googlePlayUserIdList, bool uninstallProduct)
        {
            // Mirrors CreateProductEntitlements, passing uninstallProduct instead of
            // installProduct.
            IMessage response = connection.SyncHandler.WaitForResponse(DeleteProductEntitlements(connection.SyncHandler, connection, domainService, domain, productId, googlePlayUserIdList, uninstallProduct));
            if (response != null)
            {
                // Parsed with the same helper as creation, since both replies carry an
                // "androidEmmEntitlementsResult" object.
                return ParseAndroidEMMEntitlementsResult<AndroidEMMEntitlementsResult>(response);
            }
            else
            {
                throw new Exception("DeleteProductEntitlements failed: Timeout");
            }
        }

        /// <summary>
        /// Deletes App product entitlements for specific users.
        /// 
        /// The users (Google Play user Ids) can be determined by the GetEntitlementsListForUser method
        /// </summary>
        public static string DeleteProductEntitlements(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string productId, List<string> googlePlayUserIdList, bool uninstallProduct)
        {
            // Rejects other service types first.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            if (string.IsNullOrEmpty(productId))
            {
                throw new Exception("A product id must be provided");
            }

            // As in creation, this count check runs before filtering, so a list of only empty ids
            // yields an empty array.
            if (googlePlayUserIdList == null || googlePlayUserIdList.Count == 0)
            {
                throw new Exception("At least one google play user id must be provided");
            }

            var requestObject = new JObject();
            var jsonUserIdList = new JArray();
            foreach (var googlePlayUserId in googlePlayUserIdList)
            {
                // Null and empty ids are skipped.
                if (!string.IsNullOrEmpty(googlePlayUserId))
                {
                    jsonUserIdList.Add(googlePlayUserId);
                }
            }

            requestObject.Add("productId", productId);
            // The flag key is "uninstallProduct"; the rest of the body matches
            // CreateProductEntitlements.
            requestObject.Add("uninstallProduct", uninstallProduct);
            requestObject.Add("googlePlayUserId", jsonUserIdList);

            // Remote method name matches the C# name here.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "DeleteProductEntitlements", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Returns the product ids the server lists in the reply's "productId" array for one Google
        /// Play user; an empty payload gives an empty list.
        /// </summary>
        public static List<string> GetProductEntitlementsForUserList(Connection connection, IDomainService domainService, string domain, string googlePlayUserId)
        {
            // The user id is validated by the sender overload before any wait.
            IMessage response = connection.SyncHandler.WaitForResponse(GetProductEntitlementsForUserList(connection.SyncHandler, connection, domainService, domain, googlePlayUserId));
            if (response != null)
            {
                // Shares ParseProductIdList with GetProductsWithManagedConfigurationForUserList,
                // since both replies use the same "productId" array.
                return ParseProductIdList(response);
            }
            else
            {
                throw new Exception("GetProductEntitlementsForUserList failed: Timeout");
            }
        }

        /// <summary>
        /// Sends a single user id as a string, not an array, under "googlePlayUserId".
        /// </summary>
        public static string GetProductEntitlementsForUserList(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string googlePlayUserId)
        {
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Null or empty user ids throw before sending.
            if (string.IsNullOrEmpty(googlePlayUserId))
            {
                throw new Exception("A Google Play user id must be provided");
            }

            var requestObject = new JObject();
            requestObject.Add("googlePlayUserId", googlePlayUserId);

            // Body for user "u1" is {"googlePlayUserId":"u1"}.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetProductEntitlementsForUserList", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Decodes the reply to a create or delete entitlements call. A new TEntitlementsResult is
        /// returned whenever the result is Ok. It is left as constructed when the payload is empty,
        /// has no "androidEmmEntitlementsResult" key, or that key isn't a JSON object.
        /// </summary>
        public static TEntitlementsResult ParseAndroidEMMEntitlementsResult<TEntitlementsResult>(IMessage response) where TEntitlementsResult : AndroidEMMEntitlementsResult, new()
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            string jsonResponse;
            // A non-Ok result throws below, so error replies are never turned into an empty result
            // object.
            var result = GetResultWithPayload(response, out jsonResponse);

            if (result != RemoteResult.Ok)
            {
                throw new Exception(string.Format("ParseAndroidEMMEntitlementsResponse failed: {0} ({1})", result.ToString(), response.Data));
            }

            // Built before the payload checks so the method never returns null.
            var entitlementsResult = new TEntitlementsResult();
            if (!string.IsNullOrEmpty(jsonResponse))
            {
                // A payload that isn't a JSON object makes JObject.Parse throw.
                var jsonResponseObject = JObject.Parse(jsonResponse);
                var jsonEntitlementsResult = jsonResponseObject["androidEmmEntitlementsResult"];
                // `is JObject` also excludes null, arrays and scalars, which are ignored.
                if (jsonEntitlementsResult != null && jsonEntitlementsResult is JObject)
                {
                    entitlementsResult.Parse((JObject)jsonEntitlementsResult);
                }
            }

            return entitlementsResult;
        }

        /// <summary>
        /// Gets the product set the user is allowed to install.
        /// 
        /// The Product Set may be set per user for each user or for groups via the SetAvailableProductSet service call.
        /// </summary>
        public static ProductSet GetAvailableProductSet(Connection connection, IDomainService domainService, string domain, string googlePlayUserId)
        {
            // The user id is checked by the sender overload before waiting.
            IMessage response = connection.SyncHandler.WaitForResponse(GetAvailableProductSet(connection.SyncHandler, connection, domainService, domain, googlePlayUserId));
            if (response != null)
            {
                // An empty payload gives a default ProductSet rather than an exception.
                return ParseGetAvailableProductSet<ProductSet>(response);
            }
            else
            {
                throw new Exception("GetAvailableProductSet failed: Timeout");
            }
        }

        /// <summary>
        /// Gets the product set the user is allowed to install.
        /// 
        /// The Product Set may be set per user for each user or for groups via the SetAvailableProductSet service call.
        /// </summary>
        public static string GetAvailableProductSet(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string googlePlayUserId)
        {
            // Type check comes before the user id check.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Null or empty ids throw before anything is sent.
            if (string.IsNullOrEmpty(googlePlayUserId))
            {
                throw new Exception("A Google Play user id must be provided");
            }

            var requestObject = new JObject();
            requestObject.Add("googlePlayUserId", googlePlayUserId);

            // Same body shape as GetProductEntitlementsForUserList: one user id as a string.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetAvailableProductSet", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Returns a new TProductSet for any Ok reply, filled from the "productSet" object when the
        /// payload has one and left as constructed otherwise.
        /// </summary>
        public static TProductSet ParseGetAvailableProductSet<TProductSet>(IMessage response) where TProductSet : ProductSet, new()
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            string jsonResponse;
            // Only Ok replies are parsed; others throw.
            var result = GetResultWithPayload(response, out jsonResponse);

            if (result != RemoteResult.Ok)
            {
                throw new Exception(string.Format("ParseGetAvailableProductSetResponse failed: {0} ({1})", result.ToString(), response.Data));
            }

            // Created before the payload checks so an empty payload still yields an object.
            var productSet = new TProductSet();
            if (!string.IsNullOrEmpty(jsonResponse))
            {
                var jsonResponseObject = JObject.Parse(jsonResponse);
                // Read case-sensitively; a key with other casing is treated as missing.
                var jsonProductSet = jsonResponseObject["productSet"];
                if (jsonProductSet != null && jsonProductSet is JObject)
                {
                    // Parse only runs when the value is a JSON object.
                    productSet.Parse((JObject)jsonProductSet);
                }
            }

            return productSet;
        }

        /// <summary>
        /// Sets or updates the product set a group of users are allowed to install
        /// </summary>
        public static void SetAvailableProductSet(Connection connection, IDomainService domainService, string domain, List<string> googlePlayUserIdList, ProductSet productSet)
        {
            // This overload targets users by Google Play id; the one below targets them by id
            // mapping and sends to the same remote method.
            IMessage response = connection.SyncHandler.WaitForResponse(SetAvailableProductSet(connection.SyncHandler, connection, domainService, domain, googlePlayUserIdList, productSet));
            if (response != null)
            {
                // Setting a product set returns no data; only the result code is checked.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("SetAvailableProductSet failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                throw new Exception("SetAvailableProductSet failed: Timeout");
            }
        }

        /// <summary>
        /// Sets or updates the product set a group of users are allowed to install
        /// </summary>
        public static string SetAvailableProductSet(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, List<string> googlePlayUserIdList, ProductSet productSet)
        {
            // Checks run in order: service type, user list, product set.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Checked before empty ids are filtered, so a list of only empty ids passes and sends
            // an empty array.
            if (googlePlayUserIdList == null || googlePlayUserIdList.Count == 0)
            {
                throw new Exception("At least one google play user id must be provided");
            }

            // A null product set throws here; without it, ToJsonObject below would throw a
            // NullReferenceException.
            if (productSet == null)
            {
                throw new Exception("A valid product set must be provided");
            }

            var requestObject = new JObject();
            var jsonUserIdList = new JArray();
            // Null and empty ids are dropped from the array.
            foreach (var googlePlayUserId in googlePlayUserIdList)
            {
                if (!string.IsNullOrEmpty(googlePlayUserId))
                {
                    jsonUserIdList.Add(googlePlayUserId);
                }
            }

            requestObject.Add("googlePlayUserId", jsonUserIdList);
            // The product set is nested as a JSON object, not as an escaped string.
            requestObject.Add("productSet", productSet.ToJsonObject());

            // Both overloads use the remote name "SetAvailableProductSet"; this one sends the key
            // "googlePlayUserId", the other "androidEmmIdMapping".
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "SetAvailableProductSet", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Sets or updates the product set a group of users are allowed to install
        /// </summary>
        public static void SetAvailableProductSet(Connection connection, IDomainService domainService, string domain, List<AndroidEMMIdMapping> IdMappingList, ProductSet productSet)
        {
            // Same wrapper as above, but users are given as AndroidEMMIdMapping entries.
            IMessage response = connection.SyncHandler.WaitForResponse(SetAvailableProductSet(connection.SyncHandler, connection, domainService, domain, IdMappingList, productSet));
            if (response != null)
            {
                // Only the result code is checked; no payload is read.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("SetAvailableProductSet failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                throw new Exception("SetAvailableProductSet failed: Timeout");
            }
        }

        /// <summary>
        /// Sets or updates the product set a group of users are allowed to install
        /// </summary>
        public static string SetAvailableProductSet(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, List<AndroidEMMIdMapping> IdMappingList, ProductSet productSet)
        {
            // Rejects other service types first.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // At least one mapping is required, but entries themselves are not checked.
            if (IdMappingList == null || IdMappingList.Count == 0)
            {
                throw new Exception("At least one id mapping must be provided");
            }

            // A null product set throws before any JSON is built.
            if (productSet == null)
            {
                throw new Exception("A valid product set must be provided");
            }

            var requestObject = new JObject();
            var jsonIdMappingList = new JArray();
            // Unlike the id-string lists, mappings are not filtered: a null entry throws
            // NullReferenceException when ToJsonObject is called.
            foreach (var IdMapping in IdMappingList)
            {
                jsonIdMappingList.Add(IdMapping.ToJsonObject());
            }

            // Each mapping is nested as its own JSON object, in list order.
            requestObject.Add("androidEmmIdMapping", jsonIdMappingList);
            requestObject.Add("productSet", productSet.ToJsonObject());

            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "SetAvailableProductSet", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Gets permissions from id
        /// </summary>
        public static List<Permission> GetPermissionsFromId(Connection connection, IDomainService domainService, string domain, List<string> permissionIdList)
        {
            // The id list is validated by the sender overload before waiting.
            IMessage response = connection.SyncHandler.WaitForResponse(GetPermissionsFromId(connection.SyncHandler, connection, domainService, domain, permissionIdList));
            if (response != null)
            {
                // Returns base Permission objects; see ParsePermissionsFromId for how entries are
                // read.
                return ParsePermissionsFromId<Permission>(response);
            }
            else
            {
                throw new Exception("GetPermissionsFromId failed: Timeout");
            }
        }

        /// <summary>
        /// Gets permissions from id
        /// </summary>
        public static string GetPermissionsFromId(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, List<string> permissionIdList)
        {
            // Type check before the id list check.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // The count check precedes filtering, so ids that are all null or empty still send
            // "permissionId":[].
            if (permissionIdList == null || permissionIdList.Count == 0)
            {
                throw new Exception("At least one permission id must be provided");
            }

            var requestObject = new JObject();
            var jsonPermissionIdList = new JArray();
            foreach (var permissionId in permissionIdList)
            {
                // Null and empty ids are skipped; order of the rest is kept.
                if (!string.IsNullOrEmpty(permissionId))
                {
                    jsonPermissionIdList.Add(permissionId);
                }
            }
            // Singular key name for an array value, as elsewhere in this class.
            requestObject.Add("permissionId", jsonPermissionIdList);

            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetPermissionsFromId", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Builds a list of TPermission from the reply's "permission" array, making a new instance
        /// for each JSON object entry and skipping any other entry. An empty payload or a missing
        /// key gives an empty list.
        /// </summary>
        public static List<TPermission> ParsePermissionsFromId<TPermission>(IMessage response) where TPermission : Permission, new()
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            string jsonResponse;
            // Throws on a non-Ok result before anything is parsed.
            var result = GetResultWithPayload(response, out jsonResponse);

            if (result != RemoteResult.Ok)
            {
                throw new Exception(string.Format("ParsePermissionsFromId failed: {0} ({1})", result.ToString(), response.Data));
            }

            // Created up front so the method never returns null.
            var list = new List<TPermission>();

            if (!string.IsNullOrEmpty(jsonResponse))
            {
                var jsonResponseObject = JObject.Parse(jsonResponse);
                // The reply key is "permission", not "permissionId" as in the request.
                var jsonPermissionIdList = jsonResponseObject["permission"];
                if (jsonPermissionIdList != null && jsonPermissionIdList is JArray)
                {

                    foreach (var jsonPermission in (JArray)jsonPermissionIdList)
                    {
                        // Non-object entries are skipped without error.
                        if (jsonPermission is JObject)
                        {
                            var entitlement = new TPermission();
                            entitlement.Parse((JObject)jsonPermission);
                            list.Add(entitlement);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Gets the managed configuration from the server
        /// </summary>
        public static ManagedConfiguration GetManagedConfigurationForUser(Connection connection, IDomainService domainService, string domain, string productId, string googlePlayUserId)
        {
            // Both ids are validated by the sender overload before waiting.
            IMessage response = connection.SyncHandler.WaitForResponse(GetManagedConfigurationForUser(connection.SyncHandler, connection, domainService, domain, productId, googlePlayUserId));
            if (response != null)
            {
                // An empty payload yields a default ManagedConfiguration, not an exception.
                return ParseManagedConfigurationForUser<ManagedConfiguration>(response);
            }
            else
            {
                throw new Exception("GetManagedConfigurationForUser failed: Timeout");
            }
        }

        /// <summary>
        /// Gets the managed configuration from the server
        /// </summary>
        public static string GetManagedConfigurationForUser(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string productId, string googlePlayUserId)
        {
            // Checks run in order: service type, product id, user id.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Null or empty product ids throw before sending.
            if (string.IsNullOrEmpty(productId))
            {
                throw new Exception("A product id must be provided");
            }

            // A user id is required as well; a null or empty one throws before sending.
            if (string.IsNullOrEmpty(googlePlayUserId))
            {
                throw new Exception("A Google Play user id must be provided");
            }

            var requestObject = new JObject();
            requestObject.Add("productId", productId);
            // Body for product "p" and user "u" is {"productId":"p","googlePlayUserId":"u"}.
            requestObject.Add("googlePlayUserId", googlePlayUserId);

            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetManagedConfigurationForUser", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Returns a new TManagedConfiguration for any Ok reply, filled from the
        /// "managedConfiguration" object when present and left as constructed when the payload is
        /// empty or the key is missing or not an object.
        /// </summary>
        public static TManagedConfiguration ParseManagedConfigurationForUser<TManagedConfiguration>(IMessage response) where TManagedConfiguration : ManagedConfiguration, new()
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            string jsonResponse;
            // Non-Ok results throw below.
            var result = GetResultWithPayload(response, out jsonResponse);

            if (result != RemoteResult.Ok)
            {
                throw new Exception(string.Format("ParseGetManagedConfigurationForUser failed: {0} ({1})", result.ToString(), response.Data));
            }

            // Created before the payload checks so callers always get an object back.
            var managedConfiguration = new TManagedConfiguration();
            if (!string.IsNullOrEmpty(jsonResponse))
            {
                var jsonResponseObject = JObject.Parse(jsonResponse);
                // Looked up case-sensitively.
                var jsonManagedConfiguration = jsonResponseObject["managedConfiguration"];
                if (jsonManagedConfiguration != null && jsonManagedConfiguration is JObject)
                {
                    managedConfiguration.Parse((JObject)jsonManagedConfiguration);
                }
            }

            return managedConfiguration;
        }

        /// <summary>
        /// Lists the products that have a managed configuration for one user, read from the reply's
        /// "productId" array.
        /// </summary>
        public static List<string> GetProductsWithManagedConfigurationForUserList(Connection connection, IDomainService domainService, string domain, string googlePlayUserId)
        {
            // The user id is validated by the sender overload before waiting.
            IMessage response = connection.SyncHandler.WaitForResponse(GetProductsWithManagedConfigurationForUserList(connection.SyncHandler, connection, domainService, domain, googlePlayUserId));
            if (response != null)
            {
                // Shares ParseProductIdList with GetProductEntitlementsForUserList.
                return ParseProductIdList(response);
            }
            else
            {
                throw new Exception("GetProductsWithManagedConfigurationForUserList failed: Timeout");
            }
        }

        /// <summary>
        /// Same body shape as the other single-user queries: {"googlePlayUserId":"u"}.
        /// </summary>
        public static string GetProductsWithManagedConfigurationForUserList(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string googlePlayUserId)
        {
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            // Null or empty user ids throw before sending.
            if (string.IsNullOrEmpty(googlePlayUserId))
            {
                throw new Exception("A Google Play user id must be provided");
            }

            var requestObject = new JObject();
            requestObject.Add("googlePlayUserId", googlePlayUserId);

            // The remote method name matches the C# name.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "GetProductsWithManagedConfigurationForUserList", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Reads the "productId" array from an Ok reply into a list of strings, keeping the
        /// server's order. An empty payload, a missing key or a non-array value gives an empty
        /// list.
        /// </summary>
        public static List<string> ParseProductIdList(IMessage response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            string jsonResponse;
            // A non-Ok result throws before parsing.
            var result = GetResultWithPayload(response, out jsonResponse);

            if (result != RemoteResult.Ok)
            {
                throw new Exception(string.Format("ParseProductIdList failed: {0} ({1})", result.ToString(), response.Data));
            }

            // Created before the checks so the method never returns null.
            var list = new List<string>();

            if (!string.IsNullOrEmpty(jsonResponse))
            {
                // A payload that isn't a JSON object makes JObject.Parse throw.
                var jsonResponseObject = JObject.Parse(jsonResponse);
                var jsonProductIdList = jsonResponseObject["productId"];
                if (jsonProductIdList != null && jsonProductIdList is JArray)
                {

                    foreach (var jsonProductId in (JArray)jsonProductIdList)
                    {
                        // Uses the explicit JToken-to-string conversion: a JSON null entry is
                        // added as null, and number entries are added as their text.
                        list.Add((string)jsonProductId);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Deletes a managed configuration on the server for a list of specific users.
        /// 
        /// The users (Google Play user Ids) can be determined by the GetEntitlementsListForUser method
        /// </summary>
        public static void DeleteManagedConfigurationForUsers(Connection connection, IDomainService domainService, string domain, string productId, List<string> googlePlayUserIdList)
        {
            // The product id and user list are validated by the sender overload before waiting.
            IMessage response = connection.SyncHandler.WaitForResponse(DeleteManagedConfigurationForUsers(connection.SyncHandler, connection, domainService, domain, productId, googlePlayUserIdList));
            if (response != null)
            {
                // Deletion returns no data; only the result code is checked.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("DeleteManagedConfigurationForUsers failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                // This timeout message omits the word "failed" used by most others.
                throw new Exception("DeleteManagedConfigurationForUsers: Timeout");
            }
        }

        /// <summary>
        /// Deletes a managed configuration on the server for a list of specific users.
        /// 
        /// The users (Google Play user Ids) can be determined by the GetEntitlementsListForUser method
        /// </summary>
        public static string DeleteManagedConfigurationForUsers(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string productId, List<string> googlePlayUserIdList)
        {
            // Checks run in order: service type, product id, user list.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            if (string.IsNullOrEmpty(productId))
            {
                throw new Exception("A product id must be provided");
            }

            // Checked before filtering, so a list of only empty ids passes and sends an empty
            // array.
            if (googlePlayUserIdList == null || googlePlayUserIdList.Count == 0)
            {
                throw new Exception("At least one google play user id must be provided");
            }

            var requestObject = new JObject();
            var jsonUserIdList = new JArray();
            foreach (var googlePlayUserId in googlePlayUserIdList)
            {
                // Null and empty ids are dropped.
                if (!string.IsNullOrEmpty(googlePlayUserId))
                {
                    jsonUserIdList.Add(googlePlayUserId);
                }
            }

            requestObject.Add("productId", productId);
            // Body for product "p" and users u1 and u2 is
            // {"productId":"p","googlePlayUserId":["u1","u2"]}.
            requestObject.Add("googlePlayUserId", jsonUserIdList);

            // Sent as plain JSON; only the matching Set operation is wrapped with AndroidEMMUtil.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "DeleteManagedConfigurationForUsers", requestObject.ToString(Formatting.None));
        }

        /// <summary>
        /// Sets the managed configuration on the server for a list of specific users.
        /// 
        /// The users (Google Play user Ids) can be determined by the GetEntitlementsListForUser method
        /// </summary>
        public static void SetManagedConfigurationForUsers(Connection connection, IDomainService domainService, string domain, string productId, ManagedConfiguration managedConfiguration, List<AndroidEMMIdMapping> IdMappingList)
        {
            // The product id, configuration and mappings are all validated by the sender overload
            // before the wait.
            IMessage response = connection.SyncHandler.WaitForResponse(SetManagedConfigurationForUsers(connection.SyncHandler, connection, domainService, domain, productId, managedConfiguration, IdMappingList));
            if (response != null)
            {
                // Only the result code is checked; no payload is read.
                var result = WelronixMessage.GetResult(response);
                if (result != RemoteResult.Ok)
                {
                    throw new Exception(string.Format("SetManagedConfigurationForUsers failed: {0} ({1})", result.ToString(), response.Data));
                }
            }
            else
            {
                throw new Exception("SetManagedConfigurationForUsers: Timeout");
            }
        }

        /// <summary>
        /// Sets the managed configuration on the server for a list of specific users.
        /// The users (Google Play user Ids) can be determined by the GetEntitlementsListForUser method
        /// Note: We cannot use the same service call in both associated and managedGooglePlayAccounts mode, thus requires at least one id mapping.
        /// </summary>
        public static string SetManagedConfigurationForUsers(IMessageCallback sender, Connection connection, IDomainService domainService, string domain, string productId, ManagedConfiguration managedConfiguration, List<AndroidEMMIdMapping> IdMappingList)
        {
            // Checks run in order: service type, product id, configuration, mapping list.
            if (domainService.ServiceType != DomainServiceType.AndroidEMM)
            {
                throw new Exception("Domain service has an unsupported service type");
            }

            if (string.IsNullOrEmpty(productId))
            {
                throw new Exception("A product id must be provided");
            }

            // A null configuration throws here, before ToJsonObject could be called on it.
            if (managedConfiguration == null)
            {
                throw new Exception("A managed configuration must be provided");
            }

            // Users are given only as id mappings here; there is no overload taking plain Google
            // Play ids.
            if (IdMappingList == null || IdMappingList.Count == 0)
            {
                throw new Exception("At least one id mapping must be provided");
            }

            var requestObject = new JObject();
            var jsonIdMappingList = new JArray();
            // Mappings are not filtered, so a null entry throws NullReferenceException.
            foreach (var IdMapping in IdMappingList)
            {
                jsonIdMappingList.Add(IdMapping.ToJsonObject());
            }

            requestObject.Add("productId", productId);
            // The configuration is nested as a JSON object inside the request.
            requestObject.Add("managedConfiguration", managedConfiguration.ToJsonObject());
            requestObject.Add("androidEmmIdMapping", jsonIdMappingList);

            // The only request in this class that goes through AndroidEMMUtil.WrapRequestInCDATA,
            // with the tag name "setmanagedconfigurationforusers". The wrapped output, not the
            // bare JSON, is what gets sent.
            return connection.SystemHandler.SendProcessRemoteServiceMethod(sender, domain, domainService.ServiceId, "SetManagedConfigurationForUsers", AndroidEMMUtil.WrapRequestInCDATA("setmanagedconfigurationforusers", requestObject.ToString(Formatting.None)));
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns the reply's result and, for an Ok reply whose root element is named "payload",
        /// the value of that element's first text or CDATA child. The result is returned in every
        /// case so each caller decides whether to throw.
        /// </summary>
        private static RemoteResult GetResultWithPayload(IMessage message, out string payload)
        {
            // Set first so the out value is "" rather than unassigned on every path where no
            // payload is found.
            payload = "";
            XmlDocument document;
            RemoteResult result = WelronixMessage.GetResult(message, out document);
            // The && short-circuit keeps document from being touched unless the result is Ok. The
            // name comparison is ordinal and case-sensitive, so a root named "Payload" yields no
            // payload.
            if (result == RemoteResult.Ok && document.DocumentElement.Name.Equals("payload"))
            {
                foreach (XmlNode node in document.DocumentElement.ChildNodes)
                {
                    // Element, comment and whitespace children are skipped. For
                    // <payload><![CDATA[{"productId":["a"]}]]></payload> the payload becomes
                    // {"productId":["a"]}.
                    if (node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.CDATA)
                    {
                        payload = node.Value;
                        // Only the first matching child is taken: for "ab<![CDATA[cd]]>" the
                        // payload is "ab", not "abcd".
                        break;
                    }
                }
            }
            // Returned even when not Ok, leaving payload at "".
            return result;
        }

        #endregion
    }
}
