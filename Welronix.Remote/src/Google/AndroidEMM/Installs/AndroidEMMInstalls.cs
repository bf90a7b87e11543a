/*
 * Wraps the install calls for one device of one user in an enterprise: get, list, delete and
 * update, with async forms of delete and update. Each method first requires the session's account
 * to be of type ESA and then rejects a null or empty id. It then builds a new AndroidEMMRequest
 * from the shared Session, sets the enterprise id and a path of the form
 * users/{userId}/devices/{deviceId}/installs, optionally followed by an install id, and sends it.
 * Replies become Install or InstallsList objects, whose constructors throw AndroidEMMException
 * when the returned kind doesn't match. No state is kept between calls beyond the session given at
 * construction.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Installs
{
    /// <summary>
    /// Every public method here builds its own request, so calls don't depend on each other and can
    /// run in any order.
    /// </summary>
    public class AndroidEMMInstalls : AndroidEMMResource
    {

        /// <summary>
        /// Internal, so instances are created inside the assembly, which passes in the session
        /// every request is built from.
        /// </summary>
        internal AndroidEMMInstalls(AndroidEMMSession session) : base(session)
        {
        }

        public Install Get(string enterpriseId, string userId, string deviceId, string installId)
        {
            // The account check runs before any argument check. With a non-ESA session, even empty
            // ids give InvalidOperationException rather than ArgumentException.
            if (this.Session.Account.Type != ServiceAccountType.ESA) throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            if (string.IsNullOrEmpty(enterpriseId)) throw new ArgumentException("An Enterprise Id must be provided");
            if (string.IsNullOrEmpty(userId)) throw new ArgumentException("A user id must be provided");
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("A device id must be provided");
            if (string.IsNullOrEmpty(installId)) throw new ArgumentException("An install id must be provided");

            AndroidEMMRequest request = new AndroidEMMRequest(Session);
            request.EnterpriseId = enterpriseId;
            // The install id passes through AndroidEMMUtil.FormatProductId before it goes into the
            // path, while user and device ids are inserted as given. For example, user u1 and
            // device d1 give users/u1/devices/d1/installs/ followed by the formatted id.
            request.ResourceParameters = $"users/{userId}/devices/{deviceId}/installs/{AndroidEMMUtil.FormatProductId(installId)}";
            // No Method is set here, so the request uses whatever AndroidEMMRequest defaults to.
            // The reply text goes to the Install constructor, which throws AndroidEMMException on
            // a wrong kind.
            return new Install(request.GetResponse());
        }

        public InstallsList List(string enterpriseId, string userId, string deviceId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA) throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            if (string.IsNullOrEmpty(enterpriseId)) throw new ArgumentException("An Enterprise Id must be provided");
            if (string.IsNullOrEmpty(userId)) throw new ArgumentException("A user id must be provided");
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("A device id must be provided");
            AndroidEMMRequest request = new AndroidEMMRequest(Session);
            request.EnterpriseId = enterpriseId;
            // Without an install id, the path ends at installs and names the device's whole
            // collection.
            request.ResourceParameters = $"users/{userId}/devices/{deviceId}/installs";
            // InstallsList leaves Installs as an empty array when the reply has no install array.
            return new InstallsList(request.GetResponse());
        }

        public void Delete(string enterpriseId, string userId, string deviceId, string installId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA) throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            if (string.IsNullOrEmpty(enterpriseId)) throw new ArgumentException("An Enterprise Id must be provided");
            if (string.IsNullOrEmpty(userId)) throw new ArgumentException("A user id must be provided");
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("A device id must be provided");
            if (string.IsNullOrEmpty(installId)) throw new ArgumentException("An install id must be provided");
            AndroidEMMRequest request = new AndroidEMMRequest(Session);
            request.Method = AndroidEMMRequestMethod.DELETE;
            request.EnterpriseId = enterpriseId;
            request.ResourceParameters = $"users/{userId}/devices/{deviceId}/installs/{AndroidEMMUtil.FormatProductId(installId)}";
            // The reply is fetched and discarded; an exception thrown by GetResponse reaches the
            // caller.
            request.GetResponse();
        }
        /// <summary>
        /// Same checks and request as Delete, but awaits GetResponseAsync. Because this is an async
        /// method, the argument exceptions are stored in the returned task and surface when it is
        /// awaited, not at the call itself.
        /// </summary>
        public async Task DeleteAsync(string enterpriseId, string userId, string deviceId, string installId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA) throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            if (string.IsNullOrEmpty(enterpriseId)) throw new ArgumentException("An Enterprise Id must be provided");
            if (string.IsNullOrEmpty(userId)) throw new ArgumentException("A user id must be provided");
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("A device id must be provided");
            if (string.IsNullOrEmpty(installId)) throw new ArgumentException("An install id must be provided");
            AndroidEMMRequest request = new AndroidEMMRequest(Session);
            request.Method = AndroidEMMRequestMethod.DELETE;
            request.EnterpriseId = enterpriseId;
            request.ResourceParameters = $"users/{userId}/devices/{deviceId}/installs/{AndroidEMMUtil.FormatProductId(installId)}";
            await request.GetResponseAsync();
        }

        public Install Update(string enterpriseId, string userId, string deviceId, string installId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA) throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            if (string.IsNullOrEmpty(enterpriseId)) throw new ArgumentException("An Enterprise Id must be provided");
            if (string.IsNullOrEmpty(userId)) throw new ArgumentException("A user id must be provided");
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("A device id must be provided");
            if (string.IsNullOrEmpty(installId)) throw new ArgumentException("An install id must be provided");
            AndroidEMMRequest request = new AndroidEMMRequest(Session);
            // Sends PUT on the install path; nothing besides the path and enterprise id is set on
            // the request here, and the reply is parsed as an Install.
            request.Method = AndroidEMMRequestMethod.PUT;
            request.EnterpriseId = enterpriseId;
            request.ResourceParameters = $"users/{userId}/devices/{deviceId}/installs/{AndroidEMMUtil.FormatProductId(installId)}";
            return new Install(request.GetResponse());
        }
        /// <summary>
        /// Async form of Update. As with DeleteAsync, validation failures come out through the
        /// returned task.
        /// </summary>
        public async Task<Install> UpdateAsync(string enterpriseId, string userId, string deviceId, string installId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA) throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            if (string.IsNullOrEmpty(enterpriseId)) throw new ArgumentException("An Enterprise Id must be provided");
            if (string.IsNullOrEmpty(userId)) throw new ArgumentException("A user id must be provided");
            if (string.IsNullOrEmpty(deviceId)) throw new ArgumentException("A device id must be provided");
            if (string.IsNullOrEmpty(installId)) throw new ArgumentException("An install id must be provided");
            AndroidEMMRequest request = new AndroidEMMRequest(Session);
            request.Method = AndroidEMMRequestMethod.PUT;
            request.EnterpriseId = enterpriseId;
            request.ResourceParameters = $"users/{userId}/devices/{deviceId}/installs/{AndroidEMMUtil.FormatProductId(installId)}";
            return new Install(await request.GetResponseAsync());
        }

    }
}
