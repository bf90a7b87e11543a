/*
 * Wraps the per-device managed configuration operations (get, list, update and delete) as requests
 * sent through the session this resource was created with. Every method first requires the
 * session's account to be of type ESA and then rejects null or empty ids, all before any request
 * is built. The request path is assembled from the user, the device and, where one is addressed,
 * the configuration id passed through AndroidEMMUtil.FormatProductId. The response text is then
 * parsed into a ManagedConfiguration or a ManagedConfigurationsForDeviceList, except in Delete,
 * which discards it.
 */
using System.Collections.Generic; 
using Newtonsoft.Json.Linq;


namespace Welronix.Remote.Google.AndroidEMM.ManagedConfigurations.ForDevice
{
	public class AndroidEMMManagedConfigurationsForDevice : AndroidEMMResource
	{
		internal AndroidEMMManagedConfigurationsForDevice(AndroidEMMSession session) : base(session) { }
		/// <summary>
		/// Fetches one configuration and parses the reply; e.g. user u1 and device d1 give a path
		/// starting users/u1/devices/d1/managedConfigurationsForDevice/, followed by the formatted
		/// id.
		/// </summary>
		public ManagedConfiguration Get(string enterpriseId, string userId, string deviceId, string managedConfigurationForDeviceId)
		{
			if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
			if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
			if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user id must be provided"); }
			if (string.IsNullOrEmpty(deviceId)) { throw new System.ArgumentException("A device id must be provided"); }
			if (string.IsNullOrEmpty(managedConfigurationForDeviceId)) { throw new System.ArgumentException("A managed configuration for device id must be provided"); }
			
			return new ManagedConfiguration(new AndroidEMMRequest(this.Session)
			{
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/devices/{1}/managedConfigurationsForDevice/{2}", userId, deviceId, AndroidEMMUtil.FormatProductId(managedConfigurationForDeviceId))
			}.GetResponse());
		}

		/// <summary>
		/// No configuration id is needed here because the path ends at the collection, and the
		/// reply is parsed as a list, whose kind must match.
		/// </summary>
		public ManagedConfigurationsForDeviceList List(string enterpriseId, string userId, string deviceId)
		{
			if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
			if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
			if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user Id must be provided"); }
			if (string.IsNullOrEmpty(deviceId)) { throw new System.ArgumentException("A device id must be provided"); }
			
			return new ManagedConfigurationsForDeviceList(new AndroidEMMRequest(this.Session)
			{
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/devices/{1}/managedConfigurationsForDevice", userId, deviceId)
			}.GetResponse());
		}

		/// <summary>
		/// Sends the caller's configuration unchanged as the PUT body; unlike the per-user Update,
		/// its ProductId is not filled in from the id argument. The result is parsed from the
		/// server's reply and is a new object, not the one passed in.
		/// </summary>
		public ManagedConfiguration Update(string enterpriseId, string userId, string deviceId, string managedConfigurationForDeviceId, ManagedConfiguration managedConfiguration)
		{
			if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
			if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
			if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user id must be provided"); }
			if (string.IsNullOrEmpty(deviceId)) { throw new System.ArgumentException("A device id must be provided"); }
			if (string.IsNullOrEmpty(managedConfigurationForDeviceId)) { throw new System.ArgumentException("A managed configuration for device id must be provided"); }
			if (managedConfiguration == null) { throw new System.ArgumentException("A managed configuraiton must be supplied"); }
			
			return new ManagedConfiguration(new AndroidEMMRequest(this.Session)
			{
				Method = AndroidEMMRequestMethod.PUT,
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/devices/{1}/managedConfigurationsForDevice/{2}", userId, deviceId, AndroidEMMUtil.FormatProductId(managedConfigurationForDeviceId)),
				Body = managedConfiguration.ToJson()
			}.GetResponse());
		}

		/// <summary>
		/// Only the side effect matters here, and whatever GetResponse returns is dropped.
		/// </summary>
		public void Delete(string enterpriseId, string userId, string deviceId, string managedConfigurationForDeviceId)
		{
			if (this.Session.Account.Type != ServiceAccountType.ESA) { throw new System.InvalidOperationException("Session must have been established with a Enterprise Service Account"); }
			if (string.IsNullOrEmpty(enterpriseId)) { throw new System.ArgumentException("An Enterprise Id must be provided"); }
			if (string.IsNullOrEmpty(userId)) { throw new System.ArgumentException("A user id must be provided"); }
			if (string.IsNullOrEmpty(deviceId)) { throw new System.ArgumentException("A device id must be provided"); }
			if (string.IsNullOrEmpty(managedConfigurationForDeviceId)) { throw new System.ArgumentException("A managed configuration for device id must be provided"); }
			
			new AndroidEMMRequest(this.Session)
			{
				Method = AndroidEMMRequestMethod.DELETE,
				EnterpriseId = enterpriseId,
				ResourceParameters = string.Format("users/{0}/devices/{1}/managedConfigurationsForDevice/{2}", userId, deviceId, AndroidEMMUtil.FormatProductId(managedConfigurationForDeviceId))
			}.GetResponse();
		}
	}
}
