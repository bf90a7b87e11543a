/*
 * Wraps the per-user managed configuration operations as requests sent through the session given
 * at construction, with synchronous and awaitable versions of update and delete. Each method
 * checks, in order, that the session's account is ESA and that each id is non-empty, so no request
 * is sent on bad input. Paths are built as users/{user}/managedConfigurationsForUser, followed by
 * the configuration id after AndroidEMMUtil.FormatProductId where one is addressed. Replies become
 * a ManagedConfiguration or a ManagedConfigurationsForUserList, while deletes ignore the reply.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;


namespace Welronix.Remote.Google.AndroidEMM.ManagedConfigurations.ForUser
{
	public class AndroidEMMManagedConfigurationsForUser : AndroidEMMResource
	{
		internal AndroidEMMManagedConfigurationsForUser(AndroidEMMSession session) : base(session) { }
		/// <summary>
		/// Parses the reply for the single configuration that the formatted id names.
		/// </summary>
		public ManagedConfiguration Get(string enterpriseId, string userId, string managedConfigurationForUserId)
		{
			if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
			if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
			if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user id must be provided"); }
			if (string.IsNullOrEmpty(managedConfigurationForUserId)) { throw new System.ArgumentException("A managed configuration for user id must be provided"); }
			
			return new ManagedConfiguration(new AndroidEMMRequest(this.Session)
			{
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/managedConfigurationsForUser/{1}", userId, AndroidEMMUtil.FormatProductId(managedConfigurationForUserId))
			}.GetResponse());
		}

		/// <summary>
		/// Lists the user's configurations; no configuration id is involved, and the reply must
		/// carry the user list kind.
		/// </summary>
		public ManagedConfigurationsForUserList List(string enterpriseId, string userId)
		{
			if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
			if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
			if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user Id must be provided"); }
			
			return new ManagedConfigurationsForUserList(new AndroidEMMRequest(this.Session)
			{
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/managedConfigurationsForUser", userId)
			}.GetResponse());
		}

		/// <summary>
		/// Sends the configuration as a PUT body and returns a new object parsed from the server's
		/// reply, not the one passed in.
		/// </summary>
		public ManagedConfiguration Update(string enterpriseId, string userId, string managedConfigurationForUserId, ManagedConfiguration managedConfiguration)
		{
			if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
			if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
			if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user id must be provided"); }
			if (string.IsNullOrEmpty(managedConfigurationForUserId)) { throw new System.ArgumentException("A managed configuration for user id must be provided"); }
            if (managedConfiguration == null) { throw new System.ArgumentException("A managed configuration must be supplied"); }
            // The caller's object is changed before sending: a missing ProductId is set from the
            // formatted id argument, so the body names the same product as the path. A ProductId
            // that is already set is left as it is, even if it differs from the id in the path.
            if (string.IsNullOrEmpty(managedConfiguration.ProductId))
            {
                managedConfiguration.ProductId = AndroidEMMUtil.FormatProductId(managedConfigurationForUserId);
            }
			
			return new ManagedConfiguration(new AndroidEMMRequest(this.Session)
			{
				Method = AndroidEMMRequestMethod.PUT,
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/managedConfigurationsForUser/{1}", userId, AndroidEMMUtil.FormatProductId(managedConfigurationForUserId)),
				Body = managedConfiguration.ToJson()
			}.GetResponse());
		}

        /// <summary>
        /// Same steps as Update, but awaiting GetResponseAsync instead. Because the method is
        /// async, a failed check does not throw at the call site; the exception is stored in the
        /// returned Task and surfaces when that Task is awaited.
        /// </summary>
        public async Task<ManagedConfiguration> UpdateAsync(string enterpriseId, string userId, string managedConfigurationForUserId, ManagedConfiguration managedConfiguration)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
            if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
            if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user id must be provided"); }
            if (string.IsNullOrEmpty(managedConfigurationForUserId)) { throw new System.ArgumentException("A managed configuration for user id must be provided"); }
            if (managedConfiguration == null) { throw new System.ArgumentException("A managed configuration must be supplied"); }
            if (string.IsNullOrEmpty(managedConfiguration.ProductId))
            {
                managedConfiguration.ProductId = AndroidEMMUtil.FormatProductId(managedConfigurationForUserId);
            }

            return new ManagedConfiguration(await new AndroidEMMRequest(this.Session)
            {
                Method = AndroidEMMRequestMethod.PUT,
                EnterpriseId = enterpriseId,
                ResourceParameters = string.Format("users/{0}/managedConfigurationsForUser/{1}", userId, AndroidEMMUtil.FormatProductId(managedConfigurationForUserId)),
                Body = managedConfiguration.ToJson()
            }.GetResponseAsync());
        }

        /// <summary>
        /// Sends DELETE and drops whatever GetResponse returns.
        /// </summary>
        public void Delete(string enterpriseId, string userId, string managedConfigurationForUserId)
		{
			if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
			if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
			if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user id must be provided"); }
			if (string.IsNullOrEmpty(managedConfigurationForUserId)) { throw new System.ArgumentException("A managed configuration for user id must be provided"); }
			
			new AndroidEMMRequest(this.Session)
			{
				Method = AndroidEMMRequestMethod.DELETE,
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/managedConfigurationsForUser/{1}", userId, AndroidEMMUtil.FormatProductId(managedConfigurationForUserId))
			}.GetResponse();
		}

        /// <summary>
        /// Asynchronous counterpart of Delete; as with UpdateAsync, argument errors arrive through
        /// the returned Task rather than at the call.
        /// </summary>
        public async Task DeleteAsync(string enterpriseId, string userId, string managedConfigurationForUserId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
            if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
            if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user id must be provided"); }
            if (string.IsNullOrEmpty(managedConfigurationForUserId)) { throw new System.ArgumentException("A managed configuration for user id must be provided"); }
            
            await new AndroidEMMRequest(this.Session)
            {
                Method = AndroidEMMRequestMethod.DELETE,
                EnterpriseId = enterpriseId,
                ResourceParameters = string.Format("users/{0}/managedConfigurationsForUser/{1}", userId, AndroidEMMUtil.FormatProductId(managedConfigurationForUserId))
            }.GetResponseAsync();
        }
    }
}
