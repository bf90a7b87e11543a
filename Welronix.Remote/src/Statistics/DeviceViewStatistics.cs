/*
 * Builds device summary figures for a view: connectivity and sync state counts, devices registered
 * or not connected within 30 days, and per-month counts of registrations and archivings. Populate
 * zeroes every figure, seeds month buckets for the last 36 months, walks the active devices and
 * then the archived ones, and finally turns the two month dictionaries into arrays. Before
 * counting, it refreshes each device's connectivity and sync state through UpdateConnectivity and
 * UpdateSync, so it changes the devices it reads. All figures are kept as keyed values in the base
 * Statistics store.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Remote.Device;

namespace Welronix.Remote.Statistics
{
	using Welronix.Collection;

	[DataContract]
	public class DeviceViewStatistics : Statistics
	{
		#region Constructors

		public DeviceViewStatistics()
		{
			// The counters start at zero here, but SetDefaultValues does not set
			// DeviceRegisteredCount or the two month arrays.
			this.SetDefaultValues();
		}

		/// <exception cref="ArgumentNullException">node is null.</exception>
		/// <exception cref="Exception">Could not parse <paramref name="node" />.</exception>
		public DeviceViewStatistics(XmlNode node)
		{
			if (!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		public void SetDefaultValues()
		{
			this.DeviceCount = 0;
			this.DevicesOnline = 0;
			this.DevicesOk = 0;
			this.DevicesPoor = 0;
			this.DevicesUnregistered = 0;
			this.DevicesBad = 0;
			this.DevicesOffline = 0;
			this.DevicesSyncActive = 0;
			this.DevicesSyncDisabled = 0;
			this.DevicesSyncNever = 0;
			this.DevicesSyncOk = 0;
			this.DevicesSyncPoor = 0;
			this.DevicesNotConnected30Days = 0;
			this.DevicesRegistered30Days = 0;
		}

		/// <summary>
		/// Returns a clone of statistics.
		/// </summary>
		public override object Clone()
		{
			DeviceViewStatistics dVS = new DeviceViewStatistics();
			this.CloneValues(dVS);
			return dVS;
		}

		#endregion

		#region Properties

		[DataMember]
		public override string Category
		{
			get { return "deviceView"; }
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
			this.DevicesOnline = 0;
			this.DevicesOk = 0;
			this.DevicesPoor = 0;
			this.DevicesUnregistered = 0;
			this.DevicesBad = 0;
			this.DevicesOffline = 0;
			this.DevicesSyncActive = 0;
			this.DevicesSyncDisabled = 0;
			this.DevicesSyncNever = 0;
			this.DevicesSyncOk = 0;
			this.DevicesSyncPoor = 0;
			this.DevicesNotConnected30Days = 0;
			this.DevicesRegistered30Days = 0;
			this.DeviceRegisteredCount = 0;
			// Clear leaves one-element month arrays whose only slot is null, rather than empty
			// arrays.
			this.RegisteredByMonth = new Tuple<String, String, int>[1];
			this.ArchivedByMonth = new Tuple<String, String, int>[1];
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

		/// <summary>
		/// This connectivity counter and the five after it use short store keys and lack
		/// DataMember, so data contract serialization omits them. Their getters also pass no
		/// default value.
		/// </summary>
		public int DevicesUnregistered
		{
			get { return this.GetInt32Value("ndeviceureg"); }
			set { this.SetValue("ndeviceureg", value); }
		}

		public int DevicesOnline
		{
			get { return this.GetInt32Value("ndeviceon"); }
			set { this.SetValue("ndeviceon", value); }
		}

		public int DevicesOk
		{
			get { return this.GetInt32Value("ndeviceok"); }
			set { this.SetValue("ndeviceok", value); }
		}

		public int DevicesPoor
		{
			get { return this.GetInt32Value("ndevicepoor"); }
			set { this.SetValue("ndevicepoor", value); }
		}

		public int DevicesBad
		{
			get { return this.GetInt32Value("ndevicebad"); }
			set { this.SetValue("ndevicebad", value); }
		}

		public int DevicesOffline
		{
			get { return this.GetInt32Value("ndeviceoffline"); }
			set { this.SetValue("ndeviceoffline", value); }
		}

		[DataMember]
		public int DeviceRegisteredCount
		{
			get { return this.GetInt32Value("DeviceRegisteredCount", 0); }
			set { this.SetValue("DeviceRegisteredCount", value); }
		}

		[DataMember]
		public int DevicesNotConnected30Days
		{
			get { return this.GetInt32Value("DevicesNotConnected30Days", 0); }
			set { this.SetValue("DevicesNotConnected30Days", value); }
		}

		[DataMember]
		public int DevicesRegistered30Days
		{
			get { return this.GetInt32Value("DevicesRegistered30Days", 0); }
			set { this.SetValue("DevicesRegistered30Days", value); }
		}

		[DataMember]
		public int DevicesSyncOk
		{
			get { return this.GetInt32Value("DevicesSyncOk", 0); }
			set { this.SetValue("DevicesSyncOk", value); }
		}

		[DataMember]
		public int DevicesSyncPoor
		{
			get { return this.GetInt32Value("DevicesSyncPoor", 0); }
			set { this.SetValue("DevicesSyncPoor", value); }
		}

		[DataMember]
		public int DevicesSyncActive
		{
			get { return this.GetInt32Value("DevicesSyncActive", 0); }
			set { this.SetValue("DevicesSyncActive", value); }
		}
		[DataMember]
		public int DevicesSyncDisabled
		{
			get { return this.GetInt32Value("DevicesSyncDisabled", 0); }
			set { this.SetValue("DevicesSyncDisabled", value); }
		}

		[DataMember]
		public int DevicesSyncNever
		{
			get { return this.GetInt32Value("DevicesSyncNever", 0); }
			set { this.SetValue("DevicesSyncNever", value); }
		}

		[DataMember]
		public Tuple<string, string, int>[] RegisteredByMonth
		{
			get { return (Tuple<string, string, int>[])this.GetValue("RegisteredByMonth"); }
			set { this.SetValue("RegisteredByMonth", value); }
		}

		[DataMember]
		public Tuple<string, string, int>[] ArchivedByMonth
		{
			get { return (Tuple<string, string, int>[])this.GetValue("ArchivedByMonth"); }
			set { this.SetValue("ArchivedByMonth", value); }
		}
		#endregion

		public void Populate(IDirectoryNode[] devices, IDirectoryNode[] archivedDevices)
		{
			// Any exception inside the body is caught and Populate returns quietly, leaving the
			// figures only partly updated. This includes FromFileTime rejecting an out-of-range
			// time.
			try
			{

				this.DeviceCount = 0;
				this.DevicesOnline = 0;
				this.DevicesOk = 0;
				this.DevicesPoor = 0;
				this.DevicesUnregistered = 0;
				this.DevicesBad = 0;
				this.DevicesOffline = 0;
				this.DevicesSyncActive = 0;
				this.DevicesSyncDisabled = 0;
				this.DevicesSyncNever = 0;
				this.DevicesSyncOk = 0;
				this.DevicesSyncPoor = 0;
				this.DevicesNotConnected30Days = 0;
				this.DevicesRegistered30Days = 0;
				this.DeviceRegisteredCount = 0;
				this.RegisteredByMonth = new Tuple<String, String, int>[1];
				this.ArchivedByMonth = new Tuple<String, String, int>[1];

				Dictionary<String, int> registeredByMonth = new Dictionary<String, int>();
				Dictionary<String, int> archivedByMonth = new Dictionary<String, int>();
				// The buckets are seeded from UTC, while device times below go through
				// FromFileTime into local time. Near a month boundary, a device can therefore land
				// in the neighbouring bucket.
				DateTime dt = DateTime.UtcNow;

				// Add the last 3 years of month IDs
				for (int i = 12 * 3; i > 0; i--)
				{
					String dtStr = dt.ToString("yyyyMM");
					registeredByMonth.Add(dtStr, 0);
					archivedByMonth.Add(dtStr, 0);
					dt = dt.AddMonths(-1);
				}

				// Fetch # of total devices
				if (devices != null)
				{
					foreach (IDirectoryNode node in devices)
					{
						if (node.EntityType != EntityType.Device)
							continue;
						this.DeviceCount++;
						Device.Device device = node as Device.Device;
						DeviceConnectivity connectivity = device.Connectivity;
						// Connectivity is recomputed before it is read. DeviceRegisteredCount then
						// counts each device whose refreshed state is anything but None.
						device.UpdateConnectivity();
						if (device.Connectivity != DeviceConnectivity.None)
							this.DeviceRegisteredCount++;
						// A LastConnected of 0 is skipped. Otherwise, a device last connected 45
						// days ago counts as not connected within 30 days, while one connected 10
						// days ago does not.
						if (device.LastConnected != 0L)
						{
							DateTime lc = DateTime.FromFileTime(device.LastConnected);
							if (DateTime.Compare(lc, DateTime.Now.AddDays(-30)) <= 0)
							{
								this.DevicesNotConnected30Days++;
							}
						}
						// Registrations within the last 30 days are counted, and each registration
						// also goes into its month bucket. A month outside the seeded range adds a
						// new key, so the output can hold more than 36 entries.
						if (device.FirstRegistrationDate != 0L)
						{
							DateTime regTime = DateTime.FromFileTime(device.FirstRegistrationDate);
							if (DateTime.Compare(regTime, DateTime.Now.AddDays(-30)) >= 0)
							{
								this.DevicesRegistered30Days++;
							}
							String dtStr = regTime.ToString("yyyyMM");
							if (!registeredByMonth.ContainsKey(dtStr))
								registeredByMonth.Add(dtStr, 0);
							registeredByMonth[dtStr] = registeredByMonth[dtStr] + 1;
						}
						// Connectivity values other than the six listed fall into no bucket, so
						// these counters can sum to less than DeviceCount.
						switch (device.Connectivity)
						{
							case DeviceConnectivity.Online:
								this.DevicesOnline++;
								break;
							case DeviceConnectivity.Ok:
								this.DevicesOk++;
								break;
							case DeviceConnectivity.Poor:
								this.DevicesPoor++;
								break;
							case DeviceConnectivity.None:
								this.DevicesUnregistered++;
								break;
							case DeviceConnectivity.Offline:
								this.DevicesOffline++;
								break;
							case DeviceConnectivity.Bad:
								this.DevicesBad++;
								break;
							default:
								break;
						}
						DeviceSync sync = device.Sync;
						device.UpdateSync();
						// A refreshed sync state of exactly Active combined with Ok is counted in
						// no sync bucket, and neither is any unlisted value. Each continue moves
						// on to the next device, which is also where the loop body ends.
						switch (device.Sync)
						{
							case DeviceSync.Active | DeviceSync.Ok:
								continue;
							case DeviceSync.Active:
								this.DevicesSyncActive++;
								continue;
							case DeviceSync.Disabled:
								this.DevicesSyncDisabled++;
								continue;
							case DeviceSync.Never:
								this.DevicesSyncNever++;
								continue;
							case DeviceSync.Ok:
								this.DevicesSyncOk++;
								continue;
							case DeviceSync.Poor:
								this.DevicesSyncPoor++;
								continue;
							default:
								continue;
						}
					}
				}
				// Archived devices only add to the archive month buckets, not to DeviceCount.
				// Entries whose Archived flag is false are skipped even though they appear in this
				// array.
				if (archivedDevices != null)
				{
					foreach (IDirectoryNode node in archivedDevices)
					{
						if (node.EntityType != EntityType.Device)
							continue;
						Device.Device device = node as Device.Device;
						if (device.Archived == false)
							continue;
						Int64 archivedTime = device.ArchivedTime;
						DateTime checkInTime = DateTime.FromFileTime(archivedTime);
						String dtStr = checkInTime.ToString("yyyyMM");
						if (!archivedByMonth.ContainsKey(dtStr))
							archivedByMonth.Add(dtStr, 0);
						archivedByMonth[dtStr] = archivedByMonth[dtStr] + 1;
					}
				}
				// Each output tuple repeats the month key in its first two fields, so a bucket
				// with key K and 4 devices becomes (K, K, 4). The array order follows the
				// dictionary's enumeration.
				Tuple<String, String, int>[] tArrReg = new Tuple<String, String, int>[registeredByMonth.Count];
				Tuple<String, String, int>[] tArrArc = new Tuple<String, String, int>[archivedByMonth.Count];
				int iterator = 0;
				foreach (KeyValuePair<String, int> kvp in registeredByMonth)
				{
					tArrReg[iterator] = new Tuple<String, String, int>(kvp.Key, kvp.Key, kvp.Value);
					iterator++;
				}
				iterator = 0;
				foreach (KeyValuePair<String, int> kvp in archivedByMonth)
				{
					tArrArc[iterator] = new Tuple<string, string, int>(kvp.Key, kvp.Key, kvp.Value);
					iterator++;
				}

				this.RegisteredByMonth = tArrReg;
				this.ArchivedByMonth = tArrArc;
			}
			catch (Exception)
			{
				return;
			}
		}
	}
}
