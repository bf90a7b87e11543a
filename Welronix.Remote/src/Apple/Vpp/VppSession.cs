/*
 * Turns typed calls for users, licenses, assets and client configuration into named parameter
 * sets. Each set goes with the session's token to the shared manager's PerformCommand, and the
 * returned JSON text is wrapped in a reply object. Overload chains funnel into one private or
 * most-detailed method per command, which checks the ids and chooses which parameters to send.
 * User and license listings loop page by page, feeding each page's batch token back and merging
 * the pages in order. ManageLicenses splits long id lists into batches sized by the service
 * configuration and merges the reply from each batch into one result.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Welronix.Remote.Apple.Vpp
{
    /// <summary>
    /// Wraps one service token and issues every user, license and asset command through the shared
    /// manager, so every request in a session carries the same token.
    /// </summary>
    public class VppSession
    {
        /// <summary>
        /// Assigned only in the constructor and used by every command method, so it must be
        /// non-null before any request is made.
        /// </summary>
        private VppManager vppManager;

        /// <summary>
        /// Only the constructor sets this. No method in this class reads it when building a
        /// request.
        /// </summary>
        public VppClientConfiguration ClientConfiguration { get; private set; }
        /// <summary>
        /// Passed unchanged as the token argument of every PerformCommand call below. Nothing in
        /// this class changes it after construction.
        /// </summary>
        public string ServiceToken { get; private set; }

        /// <summary>
        /// Stores the arguments as given, without checks. A null manager or an empty token is not
        /// rejected here but reaches the first command.
        /// </summary>
        public VppSession(VppManager vppManager, VppClientConfiguration vppClientConfiguration, String serviceToken)
        {
            this.vppManager = vppManager;
            ClientConfiguration = vppClientConfiguration;
            ServiceToken = serviceToken;
        }

        /// <summary>
        /// Sends the client context and returns the configuration the service replies with. The
        /// session's own ClientConfiguration is not replaced, so callers must keep the returned
        /// value themselves.
        /// </summary>
        public VppClientConfiguration SetClientContext(VppClientContext clientContext)
        {
            // The context is serialised with its own ToJson and sent as the only parameter, so a
            // null clientContext throws here before any request.
            VppParameters vppParams = new VppParameters
            {
                { "clientContext", clientContext.ToJson() }
            };
            // The raw reply text is handed to the VppClientConfiguration constructor as is.
            return new VppClientConfiguration(vppManager.PerformCommand(VppCommand.ClientConfiguration, ServiceToken, vppParams));
        }

        public VppUser GetUser(long userId)
        {
            // Null strings leave only the numeric path open. An id of zero or below therefore
            // makes the private overload throw.
            return GetUser(userId, null, null);
        }

        public VppUser GetUser(string clientUserIdStr)
        {
            // No store id hash is sent, because a null itsIdHash is skipped in the private
            // overload.
            return GetUser(clientUserIdStr, null);
        }

        public VppUser GetUser(string clientUserIdStr, string itsIdHash)
        {
            // Passing 0 as userId forces the client-string branch of the private overload.
            return GetUser(0, clientUserIdStr, itsIdHash);
        }

        /// <summary>
        /// userId takes precedence. When it is positive, clientUserIdStr and itsIdHash are ignored
        /// and never sent. itsIdHash is only sent alongside a client user id string.
        /// </summary>
        private VppUser GetUser(long userId, string clientUserIdStr, string itsIdHash)
        {
            // Example: GetUser(0, "", null) throws here, while GetUser(5, null, null) sends only
            // userId "5".
            if (userId <= 0 && string.IsNullOrEmpty(clientUserIdStr))
            {
                throw new VppException("Either User id or Client user id string must be provided");
            }
            VppParameters vppParams = new VppParameters();
            if (userId > 0)
            {
                vppParams.Add("userId", Convert.ToString(userId));
            }
            else
            {
                vppParams.Add("clientUserIdStr", clientUserIdStr);
                // A non-empty hash that arrives with a positive userId is dropped, because this
                // check sits inside the else branch.
                if (!string.IsNullOrEmpty(itsIdHash))
                {
                    vppParams.Add("itsIdHash", itsIdHash);
                }
            }
            // VppUser accepts either a wrapper with a "user" property or a bare user object.
            // Fields the reply omits keep their defaults, such as UserId 0.
            return new VppUser(vppManager.PerformCommand(VppCommand.User, ServiceToken, vppParams));
        }

        public VppUserList GetUsers()
        {
            // A null token asks for a full listing, and the next overload adds includeRetired as
            // true.
            return GetUsers(null);
        }

        public VppUserList GetUsers(string sinceModifiedToken)
        {
            return GetUsers(sinceModifiedToken, true);
        }

        /// <summary>
        /// Keeps requesting pages until a reply carries a sinceModifiedToken. Each pass feeds the
        /// previous reply's batchToken back, and the pages are appended in order.
        /// </summary>
        public VppUserList GetUsers(string sinceModifiedToken, bool includeRetired)
        {
            // A new list starts with a null BatchToken, so the first pass sends no batch token and
            // the caller's since-modified filter applies.
            VppUserList result = new VppUserList();
            do
            {
                // Example: page one returns batchToken "b1" and no sinceModifiedToken, so the loop
                // runs again with "b1". Page two returns a sinceModifiedToken and the loop stops,
                // with Users holding page one's users followed by page two's.
                result.Merge(GetUsers(result.BatchToken, sinceModifiedToken, includeRetired));
            }
            while (result.MoreToFollow);
            // Callers who want to resume later should keep this result's SinceModifiedToken, which
            // is the value from the last page.
            return result;
        }

        private VppUserList GetUsers(string batchToken, string sinceModifiedToken, bool includeRetired)
        {
            VppParameters vppParams = new VppParameters();
            // A batch token continues a paged listing, so the since-modified filter is dropped to
            // avoid sending both.
            if (!string.IsNullOrEmpty(batchToken))
            {
                // Example: GetUsers("b1", "s1", true) sends only batchToken "b1". The filter and
                // includeRetired are both left out.
                vppParams.Add("batchToken", batchToken);
                sinceModifiedToken = null;
            }
            if (!string.IsNullOrEmpty(sinceModifiedToken))
            {
                vppParams.Add("sinceModifiedToken", sinceModifiedToken);
            }
            // includeRetired is only sent on a fresh request. On follow-up pages and on
            // since-modified requests it is left out.
            if (vppParams.Count == 0)
            {
                // The flag goes out as "1" or "0", unlike the lowercase "true" or "false" strings
                // used for the other flags in this class.
                vppParams.Add("includeRetired", includeRetired ? "1" : "0");
            }
            // A reply with no "users" array gives a page with an empty Users array, so merging it
            // adds nothing.
            return new VppUserList(vppManager.PerformCommand(VppCommand.Users, ServiceToken, vppParams));
        }

        public VppLicenseList GetLicenses()
        {
            // Starts with no since-modified filter and with assignedOnly true. The first page
            // therefore carries assignedOnly "true", and no asset or pricing filter is applied.
            return GetLicenses(null, true);
        }

        public VppLicenseList GetLicenses(string sinceModifiedToken, bool assignedOnly)
        {
            // An adamId of 0 means no asset filter, since only positive ids are ever sent.
            return GetLicenses(sinceModifiedToken, 0, assignedOnly);
        }

        public VppLicenseList GetLicenses(string sinceModifiedToken, long adamId, bool assignedOnly)
        {
            // NotSpecified keeps pricingParam out of the request.
            return GetLicenses(sinceModifiedToken, adamId, VppPricingQuality.NotSpecified, assignedOnly);
        }

        /// <summary>
        /// Pages the same way as GetUsers: loops until a reply returns a sinceModifiedToken,
        /// carrying each batchToken into the next call.
        /// </summary>
        public VppLicenseList GetLicenses(string sinceModifiedToken, long adamId, VppPricingQuality pricingQuality, bool assignedOnly)
        {
            // The merged list supplies both the batch token for each pass and the loop condition,
            // in the same pattern as GetUsers.
            VppLicenseList result = new VppLicenseList();
            do
            {
                // Every pass repeats all of the caller's filters. Once a batch token is present,
                // the private overload drops the since-modified and adamId/pricing filters, but it
                // still sends assignedOnly when that is true.
                result.Merge(GetLicenses(result.BatchToken, sinceModifiedToken, adamId, pricingQuality, assignedOnly));
            }
            while (result.MoreToFollow);
            return result;
        }

        private VppLicenseList GetLicenses(string batchToken, string sinceModifiedToken, long adamId, VppPricingQuality pricingQuality, bool assignedOnly)
        {
            VppParameters vppParams = new VppParameters();
            if (!string.IsNullOrEmpty(batchToken))
            {
                vppParams.Add("batchToken", batchToken);
                // Clearing the local copy matters, because the check that follows would otherwise
                // add the since-modified filter beside the batch token.
                sinceModifiedToken = null;
            }
            if (!string.IsNullOrEmpty(sinceModifiedToken))
            {
                vppParams.Add("sinceModifiedToken", sinceModifiedToken);
            }
            // assignedOnly counts towards the parameter total below. When it is true, adamId and
            // pricing are never sent, even on the first page.
            if (assignedOnly)
            {
                // bool.ToString gives "True", which is lowercased to "true". A false flag never
                // reaches this line, so the parameter is either "true" or absent.
                vppParams.Add("assignedOnly", assignedOnly.ToString().ToLower());
            }
            // adamId and pricing filters are only applied when no token and no assignedOnly flag
            // were added.
            if (vppParams.Count == 0)
            {
                if (adamId > 0)
                {
                    vppParams.Add("adamId", Convert.ToString(adamId));
                }
                if (pricingQuality != VppPricingQuality.NotSpecified)
                {
                    string pricingParam;
                    if (pricingQuality == VppPricingQuality.High)
                    {
                        // This path sends "PLUS" for high quality, while ManageLicenses sends
                        // "HIGH" for the same enum value.
                        pricingParam = "PLUS";
                    }
                    else
                    {
                        // In this method, every pricing value other than High and NotSpecified
                        // ends up here.
                        pricingParam = "STDQ";
                    }
                    vppParams.Add("pricingParam", pricingParam);
                }
            }
            // The raw reply is wrapped in a VppLicenseList, and its tokens decide whether the
            // public overload loops again.
            return new VppLicenseList(vppManager.PerformCommand(VppCommand.Licenses, ServiceToken, vppParams));
        }

        public VppUser RegisterUser(string clientUserIdStr)
        {
            // Registers the user without an email, since a null email is skipped below.
            return RegisterUser(clientUserIdStr, null);
        }

        public VppUser RegisterUser(string clientUserIdStr, string email)
        {
            // Only the client id string identifies the new user. There is no numeric id path,
            // unlike GetUser and RetireUser.
            if (string.IsNullOrEmpty(clientUserIdStr))
            {
                throw new VppException("Client user id string must be provided");
            }
            VppParameters vppParams = new VppParameters();
            vppParams.Add("clientUserIdStr", clientUserIdStr);
            if (!string.IsNullOrEmpty(email))
            {
                // A null or empty email is left out, so the request then carries only the client
                // id string.
                vppParams.Add("email", email);
            }
            return new VppUser(vppManager.PerformCommand(VppCommand.RegisterUser, ServiceToken, vppParams));
        }

        /// <summary>
        /// Prefers the numeric id. It falls back to ClientUserId only when UserId is zero or
        /// negative, which is the default when the reply omitted it.
        /// </summary>
        public VppUser RetireUser(VppUser vppUser)
        {
            // There is no null check on vppUser here, so a null argument throws a
            // NullReferenceException rather than a VppException.
            if (vppUser.UserId > 0)
            {
                return RetireUser(vppUser.UserId);
            }
            else
            {
                // If ClientUserId is also null or empty, the private overload throws a
                // VppException, so no request is sent.
                return RetireUser(vppUser.ClientUserId);
            }
        }

        public VppUser RetireUser(long userId)
        {
            // A null string leaves only the numeric path, so an id of zero or below throws.
            return RetireUser(userId, null);
        }

        public VppUser RetireUser(string clientUserIdStr)
        {
            return RetireUser(0, clientUserIdStr);
        }

        private VppUser RetireUser(long userId, string clientUserIdStr)
        {
            // Example: RetireUser(0, null) throws, and RetireUser(9, "abc") sends only userId "9",
            // because the numeric id wins.
            if (userId <= 0 && string.IsNullOrEmpty(clientUserIdStr))
            {
                throw new VppException("Either User id or Client user id string must be provided");
            }
            VppParameters vppParams = new VppParameters();
            if (userId > 0)
            {
                vppParams.Add("userId", Convert.ToString(userId));
            }
            else
            {
                vppParams.Add("clientUserIdStr", clientUserIdStr);
            }
            return new VppUser(vppManager.PerformCommand(VppCommand.RetireUser, ServiceToken, vppParams));
        }

        public VppUser EditUser(VppUser vppUser, string email)
        {
            // Routes by the same rule as RetireUser: the numeric id first, then the client id
            // string. A null vppUser is not checked and throws on access.
            if (vppUser.UserId > 0)
            {
                return EditUser(vppUser.UserId, email);
            }
            else
            {
                return EditUser(vppUser.ClientUserId, email);
            }
        }

        public VppUser EditUser(long userId, string email)
        {
            return EditUser(userId, null, email);
        }

        public VppUser EditUser(string clientUserIdStr, string email)
        {
            return EditUser(0, clientUserIdStr, email);
        }

        private VppUser EditUser(long userId, string clientUserIdStr, string email)
        {
            // The identifier is checked, but the email is not, so an edit with no email still
            // sends a request carrying only the identifier.
            if (userId <= 0 && string.IsNullOrEmpty(clientUserIdStr))
            {
                throw new VppException("Either User id or Client user id string must be provided");
            }
            VppParameters vppParams = new VppParameters();
            if (userId > 0)
            {
                vppParams.Add("userId", Convert.ToString(userId));
            }
            else
            {
                vppParams.Add("clientUserIdStr", clientUserIdStr);
            }
            if (!string.IsNullOrEmpty(email))
            {
                // A null or empty email is skipped rather than sent as an empty value.
                vppParams.Add("email", email);
            }
            return new VppUser(vppManager.PerformCommand(VppCommand.EditUser, ServiceToken, vppParams));
        }

        public VppLicenseResult AssociateLicense(VppUser vppUser, VppLicense vppLicense)
        {
            // Of the overloads taking a user object, only this one checks it for null. It then
            // routes by the numeric id first, then the client id string.
            if (vppUser == null)
            {
                throw new VppException("VPP User object must not be null");
            }
            if (vppUser.UserId > 0)
            {
                return AssociateLicense(vppUser.UserId, vppLicense);
            }
            else
            {
                return AssociateLicense(vppUser.ClientUserId, vppLicense);
            }
        }

        public VppLicenseResult AssociateLicense(long userId, VppLicense vppLicense)
        {
            // The license object supplies adamId, licenseId and pricing quality, and all three are
            // forwarded to the private overload.
            if (vppLicense == null)
            {
                throw new VppException("VPP License object must not be null");
            }
            return AssociateLicense(userId, vppLicense.AdamId, vppLicense.LicenseId, vppLicense.PricingQuality);
        }

        public VppLicenseResult AssociateLicense(string clientUserIdStr, VppLicense vppLicense)
        {
            if (vppLicense == null)
            {
                throw new VppException("VPP License object must not be null");
            }
            return AssociateLicense(clientUserIdStr, vppLicense.AdamId, vppLicense.LicenseId, vppLicense.PricingQuality);
        }

        public VppLicenseResult AssociateLicense(long userId, long adamId, long licenseId, VppPricingQuality pricingQuality)
        {
            // The null string makes the private overload rely on userId, which must be positive.
            return AssociateLicense(userId, null, adamId, licenseId, pricingQuality);
        }

        public VppLicenseResult AssociateLicense(string clientUserIdStr, long adamId, long licenseId, VppPricingQuality pricingQuality)
        {
            // Passing 0 as userId selects the client-string branch.
            return AssociateLicense(0, clientUserIdStr, adamId, licenseId, pricingQuality);
        }

        /// <summary>
        /// A user id or client id string is required, and so is an adam id or license id. Both
        /// adamId and licenseId are sent when both are positive.
        /// </summary>
        private VppLicenseResult AssociateLicense(long userId, string clientUserIdStr, long adamId, long licenseId, VppPricingQuality pricingQuality)
        {
            if (userId <= 0 && string.IsNullOrEmpty(clientUserIdStr))
            {
                throw new VppException("Either User id or Client user id string must be provided");
            }
            // Example: a license with AdamId 0 and LicenseId 7 passes this check and sends only
            // licenseId "7". AdamId 0 with LicenseId 0 throws.
            if (adamId <= 0 && licenseId <= 0)
            {
                throw new VppException("Either adam id or license id string must be provided");
            }
            VppParameters vppParams = new VppParameters();
            if (userId > 0)
            {
                vppParams.Add("userId", Convert.ToString(userId));
            }
            else
            {
                vppParams.Add("clientUserIdStr", clientUserIdStr);
            }
            if (adamId > 0)
            {
                vppParams.Add("adamId", Convert.ToString(adamId));
            }
            if (licenseId > 0)
            {
                vppParams.Add("licenseId", Convert.ToString(licenseId));
            }
            // NotSpecified leaves the pricing parameter out entirely. Any value other than High
            // maps to "STDQ".
            if (pricingQuality != VppPricingQuality.NotSpecified)
            {
                string pricingParam;
                if (pricingQuality == VppPricingQuality.High)
                {
                    pricingParam = "PLUS";
                }
                else
                {
                    pricingParam = "STDQ";
                }
                vppParams.Add("pricingParam", pricingParam);
            }
            // The raw reply is wrapped in a VppLicenseResult. Only one request is made, however
            // many ids were given.
            return new VppLicenseResult(vppManager.PerformCommand(VppCommand.AssociateLicense, ServiceToken, vppParams));
        }

        public VppLicenseResult DisassociateLicense(VppLicense vppLicense)
        {
            if (vppLicense == null)
            {
                throw new VppException("VPP license object must not be null");
            }
            // Only LicenseId is used. A license whose LicenseId is zero or below fails the check
            // in the next overload.
            return DisassociateLicense(vppLicense.LicenseId);
        }

        public VppLicenseResult DisassociateLicense(long licenseId)
        {
            // This check runs before any parameters are built, so no request is sent for a
            // non-positive id.
            if (licenseId <= 0)
            {
                throw new VppException("A valid license id must be provided");
            }
            VppParameters vppParams = new VppParameters
            {
                { "licenseId", Convert.ToString(licenseId) }
            };
            return new VppLicenseResult(vppManager.PerformCommand(VppCommand.DisassociateLicense, ServiceToken, vppParams));
        }

        public VppAsset[] GetAssets()
        {
            // License counts are not requested by default, so the flag is sent as "false".
            return GetAssets(false);
        }

        /// <summary>
        /// The flag is sent as lowercase "true" or "false". A reply without an assets array is
        /// accepted only when its status is "0", which gives an empty array. A reply with neither
        /// an array nor a status field makes the indexer return null, and the chained call then
        /// throws before any VppException.
        /// </summary>
        public VppAsset[] GetAssets(bool includeLicenseCounts)
        {
            VppParameters vppParams = new VppParameters();
            vppParams.Add("includeLicenseCounts", includeLicenseCounts.ToString().ToLower());
            // The reply is parsed directly here, rather than by a reply class. JObject.Parse
            // throws if the text is not a JSON object.
            JObject json = JObject.Parse(vppManager.PerformCommand(VppCommand.Assets, ServiceToken, vppParams));
            List<VppAsset> assetList = new List<VppAsset>();
            JToken token = json["assets"];
            if (token != null && token is JArray)
            {
                // The foreach casts each element to JObject, so a non-object element throws an
                // InvalidCastException.
                foreach (JObject item in (JArray)token)
                {
                    assetList.Add(new VppAsset(item));
                }
            }
            else if (json["status"].Value<string>() != "0")
            {
                throw new VppException("Unexpected response from VPP service");
            }
            // An assets array that is present but empty also gives an empty array, and status is
            // not consulted in that case.
            return assetList.ToArray();
        }

        public VppManageLicensesResult ManageLicenses(VppAsset vppAsset, VppUser[] vppUsers, VppAssociationType associationType)
        {
            // Default to Standard pricing and to notifyDisassociation true. The other short
            // overloads below use the same defaults.
            return ManageLicenses(vppAsset, vppUsers, associationType, VppPricingQuality.Standard, true);
        }

        public VppManageLicensesResult ManageLicenses(VppAsset vppAsset, VppUser[] vppUsers, VppAssociationType associationType, VppPricingQuality pricingQuality, bool notifyDisassociation)
        {
            if (vppUsers == null)
            {
                throw new VppException("Vpp user array must not be null");
            }
            VppManageLicensesResult result;
            // Users are always targeted by ClientUserId, even when they have a numeric UserId. A
            // user with a null ClientUserId is passed through as a null entry.
            string[] idsToAssociate = vppUsers.Select(u => u.ClientUserId).ToArray();
            // Association puts the ids in the associate slot and None in the other. Any other
            // association type value is treated as disassociation.
            if (associationType == VppAssociationType.Association)
            {
                result = ManageLicenses(vppAsset.AdamId, VppLicenseTargetType.ClientUserId, idsToAssociate, VppLicenseTargetType.None, null, pricingQuality, notifyDisassociation);
            }
            else
            {
                // The same id array moves to the disassociate slot. The batching core then removes
                // these users from the asset.
                result = ManageLicenses(vppAsset.AdamId, VppLicenseTargetType.None, null, VppLicenseTargetType.ClientUserId, idsToAssociate, pricingQuality, notifyDisassociation);
            }
            return result;
        }

        public VppManageLicensesResult ManageLicenses(VppAsset vppAsset, string[] serialNumbers, VppAssociationType associationType)
        {
            return ManageLicenses(vppAsset, serialNumbers, associationType, VppPricingQuality.Standard, true);
        }

        public VppManageLicensesResult ManageLicenses(VppAsset vppAsset, string[] serialNumbers, VppAssociationType associationType, VppPricingQuality pricingQuality, bool notifyDisassociation)
        {
            VppManageLicensesResult result;
            // The serial number array is not null-checked here. A null array reaches the core
            // method, which throws "Nothing to associate or disassociate".
            if (associationType == VppAssociationType.Association)
            {
                result = ManageLicenses(vppAsset.AdamId, VppLicenseTargetType.SerialNumber, serialNumbers, VppLicenseTargetType.None, null, pricingQuality, notifyDisassociation);
            }
            else
            {
                result = ManageLicenses(vppAsset.AdamId, VppLicenseTargetType.None, null, VppLicenseTargetType.SerialNumber, serialNumbers, pricingQuality, notifyDisassociation);
            }
            return result;
        }

        public VppManageLicensesResult ManageLicenses(VppAsset vppAsset, VppLicense[] vppLicenses, VppAssociationType associationType)
        {
            return ManageLicenses(vppAsset, vppLicenses, associationType, VppPricingQuality.Standard, true);
        }

        public VppManageLicensesResult ManageLicenses(VppAsset vppAsset, VppLicense[] vppLicenses, VppAssociationType associationType, VppPricingQuality pricingQuality, bool notifyDisassociation)
        {
            // Licenses can only be released by id. Requests to associate are rejected before any
            // call is made.
            if (vppLicenses == null)
            {
                throw new VppException("Vpp license array must not be null");
            }
            if (associationType == VppAssociationType.Association)
            {
                throw new VppException("License assignment using ManageLicenses method is not supported by VPP service");
            }
            // Each LicenseId becomes its decimal string. An id of 0 is still sent as "0" rather
            // than skipped.
            string[] vppLicenseIds = vppLicenses.Select(l => Convert.ToString(l.LicenseId)).ToArray();
            return ManageLicenses(vppAsset.AdamId, VppLicenseTargetType.None, null, VppLicenseTargetType.LicenseId, vppLicenseIds, pricingQuality, notifyDisassociation);
        }

        public VppManageLicensesResult ManageLicenses(VppLicensedApp licensedApp, VppUser[] vppUsers, VppAssociationType associationType)
        {
            return ManageLicenses(licensedApp, vppUsers, associationType, VppPricingQuality.Standard, true);
        }

        /// <summary>
        /// Follows the same routing as the VppAsset overload, taking AdamId from the licensed app
        /// instead.
        /// </summary>
        public VppManageLicensesResult ManageLicenses(VppLicensedApp licensedApp, VppUser[] vppUsers, VppAssociationType associationType, VppPricingQuality pricingQuality, bool notifyDisassociation)
        {
            if (vppUsers == null)
            {
                throw new VppException("Vpp user array must not be null");
            }
            VppManageLicensesResult result;
            // Users are targeted by ClientUserId here as well, whatever their numeric UserId.
            string[] idsToAssociate = vppUsers.Select(u => u.ClientUserId).ToArray();
            if (associationType == VppAssociationType.Association)
            {
                result = ManageLicenses(licensedApp.AdamId, VppLicenseTargetType.ClientUserId, idsToAssociate, VppLicenseTargetType.None, null, pricingQuality, notifyDisassociation);
            }
            else
            {
                result = ManageLicenses(licensedApp.AdamId, VppLicenseTargetType.None, null, VppLicenseTargetType.ClientUserId, idsToAssociate, pricingQuality, notifyDisassociation);
            }
            return result;
        }

        public VppManageLicensesResult ManageLicenses(VppLicensedApp licensedApp, string[] serialNumbers, VppAssociationType associationType)
        {
            return ManageLicenses(licensedApp, serialNumbers, associationType, VppPricingQuality.Standard, true);
        }

        /// <summary>
        /// Mirrors the serial number overload for assets. A null serialNumbers array is likewise
        /// left for the core method to reject.
        /// </summary>
        public VppManageLicensesResult ManageLicenses(VppLicensedApp licensedApp, string[] serialNumbers, VppAssociationType associationType, VppPricingQuality pricingQuality, bool notifyDisassociation)
        {
            VppManageLicensesResult result;
            if (associationType == VppAssociationType.Association)
            {
                result = ManageLicenses(licensedApp.AdamId, VppLicenseTargetType.SerialNumber, serialNumbers, VppLicenseTargetType.None, null, pricingQuality, notifyDisassociation);
            }
            else
            {
                result = ManageLicenses(licensedApp.AdamId, VppLicenseTargetType.None, null, VppLicenseTargetType.SerialNumber, serialNumbers, pricingQuality, notifyDisassociation);
            }
            return result;
        }

        public VppManageLicensesResult ManageLicenses(VppLicensedApp licensedApp, VppLicense[] vppLicenses, VppAssociationType associationType)
        {
            return ManageLicenses(licensedApp, vppLicenses, associationType, VppPricingQuality.Standard, true);
        }

        public VppManageLicensesResult ManageLicenses(VppLicensedApp licensedApp, VppLicense[] vppLicenses, VppAssociationType associationType, VppPricingQuality pricingQuality, bool notifyDisassociation)
        {
            if (vppLicenses == null)
            {
                throw new VppException("Vpp license array must not be null");
            }
            if (associationType == VppAssociationType.Association)
            {
                throw new VppException("License association using ManageLicenses method is not supported by VPP service");
            }
            // Only the disassociation path remains, so every id goes to the license id slot.
            string[] vppLicenseIds = vppLicenses.Select(l => Convert.ToString(l.LicenseId)).ToArray();
            return ManageLicenses(licensedApp.AdamId, VppLicenseTargetType.None, null, VppLicenseTargetType.LicenseId, vppLicenseIds, pricingQuality, notifyDisassociation);
        }

        /// <summary>
        /// Splits the association and disassociation lists into batches, one command per batch, and
        /// merges all replies into a single result. Both lists advance in the same loop, so each
        /// request may carry part of each list.
        /// </summary>
        public VppManageLicensesResult ManageLicenses(long adamId, VppLicenseTargetType associationType, string[] idsToAssociate, VppLicenseTargetType disassociationType, string[] idsToDisassociate, VppPricingQuality pricingQuality, bool notifyDisassociation)
        {
            // Starts empty. Each batch reply is merged into it in the order the requests are sent.
            VppManageLicensesResult manageLicensesResult = new VppManageLicensesResult();
            string associationTypeStr = null;
            string disassociationTypeStr = null;
            // The asset id is checked first, before any list, so an invalid adamId is reported
            // even when both lists are empty.
            if (adamId <= 0)
            {
                throw new VppException("Invalid Adam Id provided");
            }
            // At least one direction must have a target type and a non-empty list. License ids are
            // allowed only for disassociation.
            if ((associationType == VppLicenseTargetType.None && disassociationType == VppLicenseTargetType.None) || ((idsToAssociate == null || idsToAssociate.Length == 0) && (idsToDisassociate == null || idsToDisassociate.Length == 0)))
            {
                throw new VppException("Nothing to associate or disassociate");
            }
            // This check runs after the emptiness test. LicenseId with no ids at all therefore
            // reports "Nothing to associate or disassociate" instead.
            if (associationType == VppLicenseTargetType.LicenseId)
            {
                throw new VppException("Target type License id is not permited when assigning licenses");
            }
            if (associationType != VppLicenseTargetType.None)
            {
                if (idsToAssociate == null || idsToAssociate.Length == 0)
                {
                    throw new VppException("Nothing to associate");
                }
                // LicenseId was rejected above, so it needs no case here.
                switch (associationType)
                {
                    case VppLicenseTargetType.ClientUserId:
                        associationTypeStr = "associateClientUserIdStrs";
                        break;
                    case VppLicenseTargetType.SerialNumber:
                        associationTypeStr = "associateSerialNumbers";
                        break;
                }
            }
            if (disassociationType != VppLicenseTargetType.None)
            {
                if (idsToDisassociate == null || idsToDisassociate.Length == 0)
                {
                    throw new VppException("Nothing to disassociate");
                }
                switch (disassociationType)
                {
                    case VppLicenseTargetType.ClientUserId:
                        disassociationTypeStr = "disassociateClientUserIdStrs";
                        break;
                    case VppLicenseTargetType.SerialNumber:
                        disassociationTypeStr = "disassociateSerialNumbers";
                        break;
                    case VppLicenseTargetType.LicenseId:
                        // Only disassociation accepts license ids, and they use their own key
                        // name.
                        disassociationTypeStr = "disassociateLicenseIdStrs";
                        break;
                    default:
                        break;
                }
            }
            // Unlike AssociateLicense, pricing is always sent here, with NotSpecified treated as
            // Standard.
            if (pricingQuality == VppPricingQuality.NotSpecified)
            {
                pricingQuality = VppPricingQuality.Standard;
            }
            VppParameters vppParams = new VppParameters();
            // These three parameters are added once, outside the loop, so every batch request
            // carries them unchanged.
            vppParams.Add("adamIdStr", Convert.ToString(adamId));
            // Here High becomes "HIGH", and Standard or any other value becomes "STDQ".
            vppParams.Add("pricingParam", pricingQuality == VppPricingQuality.High ? "HIGH" : "STDQ");
            vppParams.Add("notifyDisassociation", notifyDisassociation.ToString().ToLower());
            // Each batch carries at most this many ids per direction. Both values must be positive
            // for the counts to reach zero and the loop to end.
            int assBatchCount = VppServiceConfiguration.MaxBatchAssociateLicenseCount;
            int disassBatchCount = VppServiceConfiguration.MaxBatchDisassociateLicenseCount;
            int assCount = (idsToAssociate != null ? idsToAssociate.Length : 0);
            int disassCount = (idsToDisassociate != null ? idsToDisassociate.Length : 0);
            // Reused by both directions within one pass. It holds only the size of the slice being
            // copied.
            int serveCount = 0;
            // Counts the requests already sent and is the shared multiplier for both lists'
            // offsets.
            int batchNo = 0;
            // Example: with 250 ids and a batch size of 100, three requests are sent, carrying
            // 100, 100 and 50 ids, read from offsets 0, 100 and 200. batchNo drives both offsets,
            // so the shorter list simply stops contributing once it is used up.
            while (assCount + disassCount > 0)
            {
                // The keys from the previous batch must be removed before re-adding, or Add would
                // collide with or keep stale ids. A direction that has finished therefore sends no
                // key in later batches.
                if (!string.IsNullOrEmpty(associationTypeStr))
                {
                    vppParams.Remove(associationTypeStr);
                }
                if (!string.IsNullOrEmpty(disassociationTypeStr))
                {
                    vppParams.Remove(disassociationTypeStr);
                }
                // The direction check is needed because a count can be non-zero while its type is
                // None. In that case no key name was set, and that list would never drain.
                if (associationType != VppLicenseTargetType.None && assCount > 0)
                {
                    serveCount = (assCount > assBatchCount) ? assBatchCount : assCount;
                    assCount -= serveCount;
                    string[] batchIdsToAss = new string[serveCount];
                    // The offset is the batch number times the full batch size. This is correct
                    // because every earlier batch of this list was full, and only the final batch
                    // can be shorter.
                    Array.Copy(idsToAssociate, batchNo * assBatchCount, batchIdsToAss, 0, serveCount);
                    // The key is paired with a fresh array on each pass, so no ids from the
                    // previous batch remain.
                    vppParams.Add(associationTypeStr, batchIdsToAss);
                }
                // Example: 120 ids to associate and 30 to disassociate, with batch sizes of 100
                // and 50. The first request carries 100 associate ids and all 30 disassociate ids.
                // The second carries the remaining 20 associate ids from offset 100 and no
                // disassociate key.
                if (disassociationType != VppLicenseTargetType.None && disassCount > 0)
                {
                    serveCount = (disassCount > disassBatchCount) ? disassBatchCount : disassCount;
                    disassCount -= serveCount;
                    string[] batchIdsToDisass = new string[serveCount];
                    Array.Copy(idsToDisassociate, batchNo * disassBatchCount, batchIdsToDisass, 0, serveCount);
                    vppParams.Add(disassociationTypeStr, batchIdsToDisass);
                }
                // Each batch is a separate request. If a later request throws, the earlier batches
                // have already been sent and the merged result is not returned.
                manageLicensesResult.Merge(new VppManageLicensesResult(vppManager.PerformCommand(VppCommand.ManageLicenses, ServiceToken, vppParams)));
                // Incremented once per request, after both directions have taken their slice, so
                // both lists advance together.
                batchNo++;
            }
            // Holds the merged replies of all batches. One request's outcome cannot be told apart
            // from another's in the merged result.
            return manageLicensesResult;
        }
    }
}
