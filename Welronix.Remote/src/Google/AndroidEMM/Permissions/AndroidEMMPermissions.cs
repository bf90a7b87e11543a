using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Permissions
{
    public class AndroidEMMPermissions : AndroidEMMResource
    {
        internal AndroidEMMPermissions(AndroidEMMSession session) : base(session)
        {
        }

        public Permission Get(string permissionId)
        {
            return this.Get(permissionId, null);
        }

        /// <summary>
        /// Retrieves details of an Android app permission for display to an enterprise admin.
        /// </summary>
        /// <param name="permissionId">The ID of the Android app permission.</param>
        /// <param name="language">The BPC-47 language code used for permission names and descriptions in the returned localized data. For example, en-US for US English.</param>
        public Permission Get(string permissionId, string language)
        {
            // Only the id is required; an empty or null language sends no query parameter.
            if (string.IsNullOrEmpty(permissionId)) throw new ArgumentException("A Permission Id must be provided");
            AndroidEMMRequest request = new AndroidEMMRequest(this.Session);
            request.Uri = this.Session.PermissionsUri;
            // The id is passed as the resource parameter of the permissions URI, and no enterprise
            // id is set.
            request.ResourceParameters = permissionId;
            if (!string.IsNullOrEmpty(language)) request.QueryParameters.Add("language", language);
            return new Permission(request.GetResponse());
        }
        /// <summary>
        /// Validates the same way as Get, but waits for the response without blocking.
        /// </summary>
        public async Task<Permission> GetAsync(string permissionId, string language)
        {
            if (string.IsNullOrEmpty(permissionId)) throw new ArgumentException("A Permission Id must be provided");
            AndroidEMMRequest request = new AndroidEMMRequest(this.Session);
            request.Uri = this.Session.PermissionsUri;
            request.ResourceParameters = permissionId;
            if (!string.IsNullOrEmpty(language)) request.QueryParameters.Add("language", language);
            return new Permission(await request.GetResponseAsync());
        }

    }
}
