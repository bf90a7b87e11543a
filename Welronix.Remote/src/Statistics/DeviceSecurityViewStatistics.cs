/*
 * Counts security-related device states over a set of directory nodes: total devices, devices
 * failing the passcode check, tampered devices and checked-out devices. Populate zeroes the
 * counters, then visits each Device node once and uses IsDeviceCompliant for the passcode
 * decision. The counters live in the base Statistics key store, and Clear, SetDefaultValues and
 * Populate each set them back to zero.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Collection;
using Welronix.DeviceInfo;
using Welronix.Remote.Device;
using DeviceSupport = Welronix.Remote.Device.DeviceSupport;

namespace Welronix.Remote.Statistics
{
	[DataContract]
	public class DeviceSecurityViewStatistics : Statistics
	{
		#region Constructors

		public DeviceSecurityViewStatistics()
		{
		}

		/// <exception cref="ArgumentNullException">node is null.</exception>
		/// <exception cref="Exception">Could not parse <paramref name="node" />.</exception>
		public DeviceSecurityViewStatistics(XmlNode node)
		{
			if (!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		public void SetDefaultValues()
		{
			this.DeviceCount = 0;
			this.DevicesNotPasscodeCompliant = 0;
			this.DeviceStatusCheckoutCount = 0;
			this.DevicesTamperedCount = 0;
			this.DevicesWiped30Days = 0;
		}

		/// <summary>
		/// Returns a clone of statistics.
		/// </summary>
		public override object Clone()
		{
			DeviceSecurityViewStatistics dVS = new DeviceSecurityViewStatistics();
			this.CloneValues(dVS);
			return dVS;
		}

		#endregion

		#region Properties

		[DataMember]
		public override string Category
		{
			get { return "deviceSecurityView"; }
		}

		[DataMember]
		public Int64 Created
		{
			get { return this.GetInt64Value("created", 0L); }
			set { this.SetValue("created", value); }
		}

		public override string ToString()
		{
			return String.Format("{0}-domain:{1}-path:{2}-created:{3}",
				this.Name, this.Domain, this.Path, this.Created);
		}

		public override void Clear()
		{
			base.Clear();
			this.DeviceCount = 0;
			this.DevicesNotPasscodeCompliant = 0;
			this.DeviceStatusCheckoutCount = 0;
			this.DevicesTamperedCount = 0;
			this.DevicesWiped30Days = 0;
			this.Domain = "";
			this.Path = "";
		}

		[DataMember]
		public String Domain
		{
			get { return this.GetStringValue("dm"); }
			set { this.SetValue("dm", value); }
		}

		[DataMember]
		public String Path
		{
			get { return this.GetStringValue("path", "root"); }
			set { this.SetValue("path", value); }
		}

		[DataMember]
		public int DeviceCount
		{
			get { return this.GetInt32Value("DeviceCount", 0); }
			set { this.SetValue("DeviceCount", value); }
		}

		[DataMember]
		public int DevicesNotPasscodeCompliant
		{
			get { return this.GetInt32Value("DevicesNotPasscodeCompliant", 0); }
			set { this.SetValue("DevicesNotPasscodeCompliant", value); }
		}

		[DataMember]
		public int DeviceStatusCheckoutCount
		{
			get { return this.GetInt32Value("DeviceStatusCheckoutCount", 0); }
			set { this.SetValue("DeviceStatusCheckoutCount", value); }
		}

		[DataMember]
		public int DevicesTamperedCount
		{
			get { return this.GetInt32Value("DevicesTamperedCount", 0); }
			set { this.SetValue("DevicesTamperedCount", value); }
		}

		[DataMember]
		public int DevicesWiped30Days
		{
			get { return this.GetInt32Value("DevicesWiped30Days", 0); }
			set { this.SetValue("DevicesWiped30Days", value); }
		}
		#endregion

		/// <summary>
		/// The counters are zeroed before the null check, so a null array leaves all five at zero.
		/// Nodes of any other entity type are skipped and not counted.
		/// </summary>
		public void Populate(IDirectoryNode[] devices)
		{
			this.DeviceCount = 0;
			this.DevicesNotPasscodeCompliant = 0;
			this.DeviceStatusCheckoutCount = 0;
			this.DevicesTamperedCount = 0;
			this.DevicesWiped30Days = 0;
			if (devices == null)
				return;

			foreach (var node in devices)
			{
				if (node.EntityType != EntityType.Device)
					continue;
				this.DeviceCount++;
				var device = node as Device.Device;
				// A device counts as non-compliant only when IsDeviceCompliant returns false, so a
				// device without security data counts as compliant.
				if (!this.IsDeviceCompliant(device))
					this.DevicesNotPasscodeCompliant += 1;
				// Tampering is counted only when Supports has the iOSClient or AndroidStock flag
				// and the security data reports Rooted as 1.
				if ((device.Supports & DeviceSupport.iOSClient) != 0 ||
					(device.Supports & DeviceSupport.AndroidStock) != 0)
				{
					if (device.DeviceSecurity != null && device.DeviceSecurity.Rooted == 1)
						this.DevicesTamperedCount++;
				}
				// Checkout is tested as a single flag, so a device that has other status flags set
				// as well still counts.
				if (device.Status.HasFlag(DeviceStatus.Checkout))
					this.DeviceStatusCheckoutCount++;
			}
		}

		/// <summary>
		/// Returns true for a null device or null security data. It also returns true when none of
		/// the low three bits of Supports is set, or when PasscodeStatus is Unknown. Otherwise, if
		/// the enforced flag is set, the result follows the PasscodePresentComplaint bit; if not,
		/// the result is true only when the PasscodePresent bit is clear.
		/// </summary>
		private bool IsDeviceCompliant(Device.Device device)
		{
			if (device == null || device.DeviceSecurity == null)
				return true;

			if (((int)device.Supports & 7) > 0 &&
				device.DeviceSecurity.PasscodeStatus != PasscodeStatus.Unknown)
			{
				if (((int)device.DeviceSecurity.PasscodeStatus & (int)PasscodeStatus.EnforcedDevicePasscodePresentComplaint) > 0)
					return ((int)device.DeviceSecurity.PasscodeStatus & (int)PasscodeStatus.PasscodePresentComplaint) > 0;
				else
					return ((int)device.DeviceSecurity.PasscodeStatus & (int)PasscodeStatus.PasscodePresent) == 0;
			}
			return true;
		}
	}
}
