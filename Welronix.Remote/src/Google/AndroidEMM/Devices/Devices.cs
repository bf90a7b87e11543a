using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM.Devices
{
    /// <summary>
    /// AndroidEnterprise.devices Resource Class
    /// </summary>
    public class AndroidEMMDevices : AndroidEMMResource
    {
        /// <summary>
        /// Created only by the session-owning factory, which supplies the session and account
        /// checked in each call.
        /// </summary>
        internal AndroidEMMDevices(AndroidEMMSession session) : base(session) { }

        /// <summary>
        /// Retrieves the details of a device.
        /// </summary>
        public Device Get(string enterpriseId, string userId, string deviceId)
        {
            // Every device operation requires a session established with an enterprise service
            // account.
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }
            if (String.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentException("A device id must be provided");
            }
            // User and device ids are placed into the path as given, with no FormatProductId step.
            return new Device(new AndroidEMMRequest(this.Session)
                { EnterpriseId = enterpriseId, ResourceParameters = $"users/{userId}/devices/{deviceId}" }.
                GetResponse());
        }

        /// <summary>
        /// Retrieves the IDs of all of a user's devices.
        /// </summary>
        public DevicesList List(string enterpriseId, string userId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }
            // This blocks until the service responds. A reply whose "kind" does not match throws
            // an AndroidEMMException.
            return new DevicesList(new AndroidEMMRequest(this.Session)
                { EnterpriseId = enterpriseId, ResourceParameters = $"users/{userId}/devices" }.
                GetResponse());
        }

        /// <summary>
        /// An async version of <see cref="List(string, string)"/>
        /// </summary>
        public async Task<DevicesList> ListAsync(string enterpriseId, string userId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }

            var request = new AndroidEMMRequest(this.Session)
            {
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}/devices"
            };

            // Request and parsing failures propagate to whoever awaits the task. They are not
            // replaced with an empty list.
            return new DevicesList(await request.GetResponseAsync());
        }

        /// <summary>
        /// Retrieves the state of a device.
        /// </summary>
        public DeviceState GetState(string enterpriseId, string userId, string deviceId)
        {
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }
            if (String.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentException("A device id must be provided");
            }
            // This reads the account state only, at the ".../state" sub-resource of the device.
            return new DeviceState(new AndroidEMMRequest(this.Session)
                { EnterpriseId = enterpriseId, ResourceParameters = $"users/{userId}/devices/{deviceId}/state" }.
                GetResponse());
        }

        /// <summary>
        /// Sets the account state of a device. An accountState of "enabled" means that the device owner is allowed to do
        /// operations on the device that involve otherwise restricted data. An accountState of "disabled" means that the
        /// device owner is not allowed to do these operations.
        /// </summary>
        /// <returns>The updated DeviceState object</returns>
        public DeviceState SetState(string enterpriseId, string userId, string deviceId, DeviceAccountState accountState)
        {
            // Changing a device's account state has the same session and argument requirements as
            // reading it.
            if (this.Session.Account.Type != ServiceAccountType.ESA)
            {
                throw new InvalidOperationException("Session must have been established with a Enterprise Service Account");
            }
            if (String.IsNullOrEmpty(enterpriseId))
            {
                throw new ArgumentException("An Enterprise Id must be provided");
            }
            if (String.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("A user id must be provided");
            }
            if (String.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentException("A device id must be provided");
            }
            // The body is built from a fresh DeviceState, so only "kind" and "accountState" are
            // sent with the PUT. The returned object is parsed from the service's reply, not
            // copied from the argument.
            return new DeviceState(new AndroidEMMRequest(this.Session)
            {
                Method = AndroidEMMRequestMethod.PUT,
                EnterpriseId = enterpriseId,
                ResourceParameters = $"users/{userId}/devices/{deviceId}/state",
                Body = new DeviceState(accountState).ToJson()
            }.
                GetResponse());
        }
    }

    /// <summary>
    /// The result of a Get() operation.
    /// </summary>
    public class Device : AndroidEMMKind
    {
        /// <summary>
        /// The Google Play Services Android ID for the device encoded as a lowercase hex string. For example,
        /// "123456789abcdef0". This can be used to identify devices in other Google services such as the reporting
        /// API.
        /// </summary>
        public string AndroidId { get; private set; } = "";

        /// <summary>
        /// Identifies the extent to which the device is controlled by an Android for Work EMM in various deployment
        /// configurations.
        /// </summary>
        public DeviceManagementType ManagementType { get; private set; } = DeviceManagementType.ManagedProfile;

        /// <summary>
        /// AndroidId starts empty and ManagementType starts as ManagedProfile, so those values
        /// remain when the response leaves the fields out.
        /// </summary>
        protected internal Device() : base() { }

        /// <inheritdoc cref="Device(JObject)"/>
        public Device(string json) : this(JObject.Parse(json)) { }

        /// <summary>
        /// If the provided JSON represents a Device resource, this object will be
        /// fully populated with the data from the resource.
        /// </summary>
        /// <exception cref="AndroidEMMException">Thrown if the provided JSON does
        /// not represent a Device resource</exception>
        public Device(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        /// <summary>
        /// The resource must carry the device "kind". androidId and managementType are each
        /// optional.
        /// </summary>
        private void Parse(JObject jsonObject)
        {
            JToken token;

            if ((token = jsonObject["kind"]) != null && (string)token == this.Kind)
            {
                if ((token = jsonObject["androidId"]) != null)
                {
                    this.AndroidId = (string)token;
                }
                if ((token = jsonObject["managementType"]) != null)
                {
                    // An unknown managementType string is ignored, and the property keeps its
                    // previous value, which is ManagedProfile for a new object.
                    switch ((string)token)
                    {
                        case "managedDevice":
                            this.ManagementType = DeviceManagementType.ManagedDevice;
                            break;
                        case "managedProfile":
                            this.ManagementType = DeviceManagementType.ManagedProfile;
                            break;
                        case "containerApp":
                            this.ManagementType = DeviceManagementType.ContainerApp;
                            break;
                        case "unmanagedProfile":
                            this.ManagementType = DeviceManagementType.UnmanagedProfile;
                            break;
                    }
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a device resource");
            }
        }

        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#device";
            }
        }

        /// <inheritdoc cref="AndroidEMMKind.ToJson()"/>
        public override string ToJson()
        {
            JObject result = new JObject();

            // An enum value with no case here is written as an empty string, which Parse does not
            // map back to any value.
            string deviceType = "";

            switch (this.ManagementType)
            {
                case DeviceManagementType.ManagedDevice:
                    deviceType = "managedDevice";
                    break;
                case DeviceManagementType.ManagedProfile:
                    deviceType = "managedProfile";
                    break;
                case DeviceManagementType.ContainerApp:
                    deviceType = "containerApp";
                    break;
                case DeviceManagementType.UnmanagedProfile:
                    deviceType = "unmanagedProfile";
                    break;
            }


            // The property names mirror Parse, so DevicesList.ToJson can reparse each device's
            // output into an equivalent object.
            result.Add("kind", this.Kind);
            result.Add("androidId", this.AndroidId);
            result.Add("managementType", deviceType);
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    /// <summary>
    /// The result of a List() operation.
    /// </summary>
    public class DevicesList : AndroidEMMKind
    {
        /// <summary>
        /// An array of Device resources for the devices.
        /// </summary>
        public Device[] Devices { get; private set; } = new Device[0];

        /// <summary>
        /// Devices starts empty, so a user with no devices, or a response without "device", gives a
        /// zero-length array.
        /// </summary>
        protected internal DevicesList() : base() { }

        /// <inheritdoc cref="DevicesList(JObject)"/>
        public DevicesList(string json) : this(JObject.Parse(json)) { }

        /// <summary>
        /// If the provided JSON represents a DevicesList resource, this object will
        /// be fully populated with the data from the resource.
        /// </summary>
        /// <exception cref="AndroidEMMException">Thrown if the provided JSON does
        /// not represent a DevicesList resource</exception>
        public DevicesList(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        /// <summary>
        /// Each element of "device" is parsed as a full Device. An element whose "kind" is wrong
        /// throws, and the whole list fails with it.
        /// </summary>
        private void Parse(JObject jsonObject)
        {
            JToken token;

            if ((token = jsonObject["kind"]) != null && (string)token == this.Kind)
            {
                if ((token = jsonObject["device"]) != null && token is JArray)
                {
                    JArray temp = (JArray)token;
                    List<Device> parsed = new List<Device>();
                    foreach (JObject t in temp)
                    {
                        parsed.Add(new Device(t));
                    }
                    this.Devices = parsed.ToArray();
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a devices list resource");
            }
        }

        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#devicesListResponse";
            }
        }

        /// <inheritdoc cref="AndroidEMMKind.ToJson()"/>
        public override string ToJson()
        {
            JObject result = new JObject();
            result.Add("kind", this.Kind);
            JArray devices = new JArray();
            foreach (Device device in this.Devices)
            {
                // Device exposes only string output, so each device is serialised and then parsed
                // back into a JObject before it is added to the array.
                devices.Add(JObject.Parse(device.ToJson()));
            }
            result.Add("device", devices);
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    /// <summary>
    /// The result of a GetState() or SetState() operation.
    /// </summary>
    public class DeviceState : AndroidEMMKind
    {
        /// <summary>
        /// The state of the Google account on the device. "enabled" indicates that the device or user can access
        /// Google services or other Google-provided data, and "disabled" indicates that they cannot. A typical use
        /// case would be a frontline worker on a shared device, where the account is disabled when the worker
        /// shifts end.
        /// </summary>
        public DeviceAccountState AccountState { get; private set; }

        /// <summary>
        /// AccountState keeps its enum default until Parse or the state constructor sets it.
        /// </summary>
        protected internal DeviceState() : base() { }

        /// <summary>
        /// Returns a new DeviceState object of the specified state. Can be used to create an object to be
        /// passed as a parameter in AndroidEMMDevices.SetState().
        /// </summary>
        public DeviceState(DeviceAccountState accountState)
        {
            this.AccountState = accountState;
        }

        /// <inheritdoc cref="DeviceState(JObject)"/>
        public DeviceState(string json) : this(JObject.Parse(json)) { }

        /// <summary>
        /// If the provided JSON represents a DeviceState resource, this object will
        /// be fully populated with the data from the resource.
        /// </summary>
        /// <exception cref="AndroidEMMException">Thrown if the provided JSON does
        /// not represent a DeviceState resource</exception>
        public DeviceState(JObject jsonObject) : this()
        {
            this.Parse(jsonObject);
        }

        /// <summary>
        /// A missing or unknown "accountState" leaves AccountState unchanged and raises no error.
        /// Only a wrong "kind" throws.
        /// </summary>
        private void Parse(JObject jsonObject)
        {
            JToken token;

            if ((token = jsonObject["kind"]) != null && (string)token == this.Kind)
            {
                if ((token = jsonObject["accountState"]) != null)
                {
                    switch ((string)token)
                    {
                        case "disabled":
                            this.AccountState = DeviceAccountState.Disabled;
                            break;
                        case "enabled":
                            this.AccountState = DeviceAccountState.Enabled;
                            break;
                    }
                }
            }
            else
            {
                throw new AndroidEMMException("Provided JSON is not a device state resource");
            }
        }

        protected internal override string Kind
        {
            get
            {
                return "androidenterprise#deviceState";
            }
        }

        /// <inheritdoc cref="AndroidEMMKind.ToJson()"/>
        public override string ToJson()
        {
            // The JSON shape written here is the PUT body sent by SetState, so its property names
            // must match what the service reads.
            JObject result = new JObject();

            string state = "";

            // An enum value with no case here is sent as an empty string.
            switch (this.AccountState)
            {
                case DeviceAccountState.Disabled:
                    state = "disabled";
                    break;
                case DeviceAccountState.Enabled:
                    state = "enabled";
                    break;
            }


            result.Add("kind", this.Kind);
            result.Add("accountState", state);
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
