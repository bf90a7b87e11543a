using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Apple.Dep {
	/// <summary>
	/// One authenticated session against the DEP service: every command carries this session's
	/// access token, and device pages default to FetchLimit items.
	/// </summary>
	public class DepSession {
		private DepManager depManager;

		/// <summary>
		/// Account tied to this session instance
		/// </summary>
		public DepAccount Account { get; private set; }

		/// <summary>
		/// Returns the access token that is used for this session instance
		/// </summary>
		public string AccessToken { get; private set; }

		/// <summary>
		/// Gets or sets the fetch limit value that is used for device fetching calls
		/// </summary>
		public int FetchLimit { get; set; }

		/// <summary>
		/// Constructs a new DEP API session tied to the given account and an access token. By default
		/// the fetch limit value is 100 devices
		/// </summary>
		/// <param name="depManager">The manager that performs the commands</param>
		/// <param name="account">The account tied to this session</param>
		/// <param name="accessToken">The access token used for this session</param>
		internal DepSession(DepManager depManager, DepAccount account, string accessToken) {
			this.depManager = depManager;
			this.Account = account;
			this.AccessToken = accessToken;
			this.FetchLimit = 100;
		}

		/// <summary>
		/// Fetches all devices that are available using the current account&apos;s server URL,
		/// this method fetches all the devices by reading the device result list for each page,
		/// the device list is merged into one single result
		/// Uses the default limit
		/// </summary>
		/// <returns>All devices that are available</returns>
		/// <exception cref="DepException">Thrown if an exception occurred</exception>
		public DepDeviceList FetchDevices() {
			return this.FetchDevices(this.FetchLimit);
		}

		/// <summary>
		/// Fetches all devices that are available using the current account&apos;s server URL,
		/// this method fetches all the devices by reading the device result list for each page,
		/// the device list is merged into one single result
		/// </summary>
		/// <param name="limit">Determines how many devices a page can contain</param>
		/// <returns>All devices that are available</returns>
		/// <exception cref="DepException">Thrown if an exception occurred</exception>
		public DepDeviceList FetchDevices(int limit) {
			// Starts with no cursor so the first page comes from the beginning; each merged page
			// updates Cursor and MoreToFollow for the next call.
			DepDeviceList devices = new DepDeviceList();

			// Fetch all devices
			do {
				// The body runs at least once, so an account with no devices still makes one
				// request.
				devices.Merge(this.FetchDevices(devices.Cursor, limit));
			} while (devices.MoreToFollow);

			return devices;
		}

		/// <summary>
		/// Fetches all devices that are available using the current account&apos;s server URL,
		/// Uses the given cursor and fetch limit values to initiate a fetch synchronization round
		/// </summary>
		/// <param name="cursor">Contains the cursor for a fetching session</param>
		/// <param name="limit">Determines how many devices a page can contain</param>
		/// <returns>All devices that are available</returns>
		/// <exception cref="DepException">Thrown if an exception occurred</exception>
		public DepDeviceList FetchDevices(string cursor, int limit) {
			// The cursor is left out when absent, which asks the server for the first page.
			JObject parameters = new JObject();
			parameters.Add("limit", limit);
			if (!String.IsNullOrEmpty(cursor))
				parameters.Add("cursor", cursor);

			return new DepDeviceList(
				depManager.PerformCommand(DepCommand.Devices, AccessToken, parameters.ToString()));
		}

		/// <summary>
		/// Synchronizes with the DEP server starting at the given cursor, following each next page
		/// until no more pages follow, the pages are merged into one single result
		/// 
		/// <b>Note:</b> This method uses the default fetch limit for the amount of devices in a page
		/// </summary>
		/// <param name="cursor">Contains the cursor to start from</param>
		/// <returns>The merged DEP device list</returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceList SyncDevices(string cursor) {
			return this.SyncDevices(cursor, this.FetchLimit);
		}

		/// <summary>
		/// Synchronizes with the DEP server starting at the given cursor, following each next page
		/// until no more pages follow, the pages are merged into one single result
		/// </summary>
		/// <param name="cursor">Contains the cursor to start from</param>
		/// <param name="limit">The page record limit</param>
		/// <returns>The merged DEP device list</returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceList SyncDevices(string cursor, int limit) {
			// Sync continues from an earlier cursor and cannot start without one; use FetchDevices
			// for a full listing.
			if (String.IsNullOrEmpty(cursor))
				throw new DepException("Cursor must be provided");

			DepDeviceList devices = new DepDeviceList();

			// Fetch all devices
			do {
				JObject parameters = new JObject();
				parameters.Add("cursor", cursor);
				parameters.Add("limit", limit);

				// Pages are merged with the true flag, unlike FetchDevices, and the cursor is
				// taken from the merged list so each request resumes where the last page ended.
				devices.Merge(
						new DepDeviceList(depManager
							.PerformCommand(DepCommand.Sync, this.AccessToken, parameters.ToString())),
						true);

				cursor = devices.Cursor;
			} while (devices.MoreToFollow);

			return devices;
		}

		/// <summary>
		/// Returns detailed information for a single device that is tied to the given serial number
		/// </summary>
		/// <param name="serialNumber"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceDetails DeviceDetails(string serialNumber) {
			// Only the first entry of the response is returned; an empty devices object makes this
			// throw IndexOutOfRangeException, not DepException.
			return DeviceDetails(new String[] { serialNumber })[0];
		}

		/// <summary>
		/// Returns detailed information for a single device, represented as a DepDevice object
		/// </summary>
		/// <param name="depDevice"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceDetails DeviceDetails(DepDevice depDevice) {
			return DeviceDetails(depDevice.SerialNumber);
		}

		/// <summary>
		/// Returns detailed information for one or more devices, represented as a DepDeviceList object
		/// </summary>
		/// <param name="depDeviceList"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceDetails[] DeviceDetails(DepDeviceList depDeviceList) {
			return DeviceDetails(depDeviceList.Devices);
		}

		/// <summary>
		/// Returns detailed information for a single or multiple devices, represented
		/// as a DepDevice array of objects
		/// </summary>
		/// <param name="depDevices"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceDetails[] DeviceDetails(DepDevice[] depDevices) {
			return DeviceDetails(depDevices.Select(dd => dd.SerialNumber).ToArray());
		}

		/// <summary>
		/// Returns detailed information for one or more devices, represented
		/// as a serial number string array
		/// </summary>
		/// <param name="serialNumbers"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceDetails[] DeviceDetails(string[] serialNumbers) {
			List<DepDeviceDetails> depDeviceDetailsList = new List<DepDeviceDetails>();

			// Checked before building the request so nothing is sent for an empty list.
			if (serialNumbers == null || serialNumbers.Length == 0)
				throw new DepException("One or more serial numbers must be provided");

			// Render input parameters into a JSON parameter
			JObject parameters = new JObject();
			JArray jsonDevices = new JArray();
			foreach (string sn in serialNumbers) {
				jsonDevices.Add(sn);
			}
			parameters.Add("devices", jsonDevices);

			// Perform the command
			JToken token;
			// The parameters variable is reused to hold the parsed response; a response without a
			// devices key is reported as unexpected.
			parameters = JObject.Parse(depManager
				.PerformCommand(DepCommand.DeviceDetails, AccessToken, parameters.ToString()));
			if (null != (token = parameters["devices"])) {
				// The response is keyed by serial number, so results follow the server's order and
				// not necessarily the input order.
				foreach (JProperty property in token) {
					depDeviceDetailsList.Add(new DepDeviceDetails(property.Name, (JObject)property.Value));
				}
			} else throw new DepException("Unexpected response from DEP server");

			return depDeviceDetailsList.ToArray();
		}

		/// <summary>
		/// Disowns a single device, disowning means to unassign the device from MDM control
		/// of the account that is tied to this session
		/// </summary>
		/// <param name="depDevice"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult DisownDevices(DepDevice depDevice) {
			if (depDevice == null)
				throw new DepException("DepDevice object must not be null");

			return DisownDevices(depDevice.SerialNumber);
		}

		/// <summary>
		/// Disowns one or more devices, using the information from the device list
		/// </summary>
		/// <param name="depDeviceList"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult[] DisownDevices(DepDeviceList depDeviceList) {
			return DisownDevices(depDeviceList.Devices);
		}

		/// <summary>
		/// Disowns one or more devices, using the information from the DepDevice array objects
		/// </summary>
		/// <param name="depDevices"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult[] DisownDevices(DepDevice[] depDevices) {
			if (depDevices == null)
				throw new DepException("DepDevice array must not be null");

			return DisownDevices(depDevices.Select(dd => dd.SerialNumber).ToArray());
		}

		/// <summary>
		/// Disowns a single serial numbered device from account control
		/// </summary>
		/// <param name="serialNumber">Single serial number to disown</param>
		/// <returns>Single operation result</returns>
		/// <exception cref="DepException">Thrown if an error occurs</exception>
		public DepDeviceResult DisownDevices(string serialNumber) {
			// Takes the first result only; an empty devices object in the response throws
			// IndexOutOfRangeException.
			return DisownDevices(new String[] { serialNumber })[0];
		}

		/// <summary>
		/// Disowns devices that are tied to the account that owns this session, disowning means that
		/// the devices become unassigned from MDM control
		/// </summary>
		/// <param name="serialNumbers">Serial numbers of the devices to disown</param>
		/// <returns>Device result array</returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult[] DisownDevices(string[] serialNumbers) {
			List<DepDeviceResult> depDeviceResultList = new List<DepDeviceResult>();

			if (serialNumbers == null || serialNumbers.Length == 0)
				throw new DepException("One or more serial numbers must be provided");

			// Render input parameters into a JSON parameter
			JObject parameters = new JObject();
			JArray jsonDevices = new JArray();
			foreach (string sn in serialNumbers) {
				jsonDevices.Add(sn);
			}
			parameters.Add("devices", jsonDevices);

			// Perform the command
			JToken token;
			// Each property maps a serial number to a status string in the response.
			parameters = JObject.Parse(depManager.PerformCommand(DepCommand.Disown, AccessToken, parameters.ToString()));
			if (null != (token = parameters["devices"])) {
				foreach (JProperty property in token) {
					depDeviceResultList.Add(new DepDeviceResult(property.Name, (string)property.Value));
				}
			} else throw new DepException("Unexpected response from DEP server");

			return depDeviceResultList.ToArray();
		}

		/// <summary>
		/// Defines a new profile tied to the account the is bound to this session
		/// </summary>
		/// <param name="depProfile">A valid profile</param>
		/// <returns>Profile result</returns>
		/// <exception cref="DepException">Thrown if an error occurs</exception>
		public DepProfileResult DefineProfile(DepProfile depProfile) {
			if (depProfile == null)
				throw new DepException("Dep Profile must not be null");

			// A missing profile_uuid in the response is not checked here and leaves ProfileUuid
			// null.
			return new DepProfileResult(
				depManager.PerformCommand(DepCommand.DefineProfile, AccessToken, depProfile.ToJson()));
		}

		/// <summary>
		/// Assigns one or more devices to a profile type
		/// </summary>
		/// <param name="profileUuid">The profile uuid</param>
		/// <param name="depDeviceList">Device list</param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an error occurs</exception>
		public DepProfileResult AssignProfile(string profileUuid, DepDeviceList depDeviceList) {
			return AssignProfile(profileUuid, depDeviceList.Devices);
		}

		/// <summary>
		/// Assigns one or more devices to a profile type
		/// </summary>
		/// <param name="profileUuid">The profile uuid</param>
		/// <param name="depDevices">Device array</param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an error occurs</exception>
		public DepProfileResult AssignProfile(string profileUuid, DepDevice[] depDevices) {
			// Any null element in the array throws a NullReferenceException from the selector, not
			// a DepException.
			return AssignProfile(profileUuid, depDevices.Select(dd => dd.SerialNumber).ToArray());
		}

		/// <summary>
		/// Assigns a device to a profile type
		/// </summary>
		/// <param name="profileUuid">The profile uuid</param>
		/// <param name="depDevice">The device</param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an error occurs</exception>
		public DepProfileResult AssignProfile(string profileUuid, DepDevice depDevice) {
			return AssignProfile(profileUuid, new String[] { depDevice.SerialNumber });
		}

		/// <summary>
		/// Assigns a device to a profile type
		/// </summary>
		/// <param name="profileUuid">The profile uuid</param>
		/// <param name="serialNumber">Serial number of the device</param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an error occurs</exception>
		public DepProfileResult AssignProfile(string profileUuid, string serialNumber) {
			return AssignProfile(profileUuid, new String[] { serialNumber });
		}

		/// <summary>
		/// Assigns one or more devices to a profile type
		/// </summary>
		/// <param name="profileUuid">The profile's UUID to assign the device to</param>
		/// <param name="serialNumbers">Serial number list</param>
		/// <returns>Profile result</returns>
		/// <exception cref="DepException">Thrown if an error occurs</exception>
		public DepProfileResult AssignProfile(string profileUuid, string[] serialNumbers) {
			if (String.IsNullOrEmpty(profileUuid))
				throw new DepException("Profile UUID must be provided");

			if (serialNumbers == null || serialNumbers.Length == 0)
				throw new DepException("At least one serial number must be provided");

			// Render input parameters
			JObject jsobj = new JObject();
			JArray jsarray = new JArray();
			jsobj.Add("profile_uuid", profileUuid);
			foreach (string dr in serialNumbers) {
				jsarray.Add(dr);
			}
			jsobj.Add("devices", jsarray);

			return new DepProfileResult(
				depManager.PerformCommand(DepCommand.AssignProfile, AccessToken, jsobj.ToString()));
		}

		/// <summary>
		/// Fetches a profile tied to a profile UUID
		/// </summary>
		/// <param name="profileUuid"></param>
		/// <returns></returns>
		/// <exception cref="DepException">Thrown if an error occurs</exception>
		public DepProfile FetchProfile(string profileUuid) {
			if (String.IsNullOrEmpty(profileUuid))
				throw new DepException("Profile UUID must be provided");

			// Unlike the other commands, this passes a query-style string, not JSON, and the UUID
			// is appended without encoding.
			return new DepProfile(
				depManager.PerformCommand(DepCommand.FetchProfile, AccessToken, "profile_uuid=" + profileUuid));
		}

		/// <summary>
		/// Removes profile information from a device
		/// </summary>
		/// <param name="depDevice">Device object</param>
		/// <returns>Device result</returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult RemoveProfile(DepDevice depDevice) {
			if (depDevice == null)
				throw new DepException("DepDevice object must not be null");

			return RemoveProfile(depDevice.SerialNumber);
		}

		/// <summary>
		/// Removes profile information from one or more devices
		/// </summary>
		/// <param name="depDeviceList">One or more device objects</param>
		/// <returns>Device result array</returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult[] RemoveProfile(DepDeviceList depDeviceList) {
			return RemoveProfile(depDeviceList.Devices);
		}

		/// <summary>
		/// Removes profile information from one or more devices
		/// </summary>
		/// <param name="depDevices">One or more devices in the DepDevice array object</param>
		/// <returns>Device result array</returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult[] RemoveProfile(DepDevice[] depDevices) {
			if (depDevices == null)
				throw new DepException("DepDevice array must not be null");

			return RemoveProfile(depDevices.Select(dd => dd.SerialNumber).ToArray());
		}

		/// <summary>
		/// Removes profile information from a device
		/// </summary>
		/// <param name="serialNumber">The serial number of the device</param>
		/// <returns>Device result</returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult RemoveProfile(string serialNumber) {
			// Returns the first result; a response with no entries throws
			// IndexOutOfRangeException.
			return RemoveProfile(new String[] { serialNumber })[0];
		}

		/// <summary>
		/// Removes profile information from one or more devices
		/// </summary>
		/// <param name="serialNumbers">The serial number array of the device</param>
		/// <returns>Device result array</returns>
		/// <exception cref="DepException">Thrown if an exception occurs</exception>
		public DepDeviceResult[] RemoveProfile(string[] serialNumbers) {
			List<DepDeviceResult> depDeviceResultList = new List<DepDeviceResult>();

			if (serialNumbers == null || serialNumbers.Length == 0)
				throw new DepException("One or more serial numbers must be provided");

			// Render input parameters into a JSON parameter
			JObject parameters = new JObject();
			JArray jsonDevices = new JArray();
			foreach (string sn in serialNumbers) {
				jsonDevices.Add(sn);
			}
			parameters.Add("devices", jsonDevices);

			// Perform the command
			JToken token;
			parameters = JObject.Parse(depManager
				.PerformCommand(DepCommand.RemoveProfile, AccessToken, parameters.ToString()));
			// A response without a devices key is rejected, but an empty devices object yields an
			// empty array.
			if (null != (token = parameters["devices"])) {
				foreach (JProperty property in token) {
					depDeviceResultList.Add(new DepDeviceResult(property.Name, (string)property.Value));
				}
			} else throw new DepException("Unexpected response from DEP server");

			return depDeviceResultList.ToArray();
		}
	}
}
