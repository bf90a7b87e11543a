/*
 * Holds device and user counts for one domain and path, stored under short keys in the key-value
 * store inherited from Statistics. The two Add overloads bump the counters for one device at a
 * time: connectivity also advances the total and registered counts, while sync only touches the
 * sync buckets. GetTotalStatistics and SumStatistics add several records field by field.
 * GetAverageStatistics instead keeps the largest or smallest value seen for each counter. Clear
 * resets counters and location fields together so a record can be refilled.
 */
using System;
using System.Collections.Generic;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Xml;
using Welronix.Collection;
using Welronix.Util;
using System.Xml;
using System.Runtime.Serialization;

namespace Welronix.Remote.Statistics
{
	[DataContract]
	public class InventoryStatistics : Statistics 
	{
		#region Constructors
		public InventoryStatistics()
			: base()
		{

		}

		public InventoryStatistics(XmlNode node)
			: base()
		{
			if (!XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		public override object Clone()
		{
			InventoryStatistics stat = new InventoryStatistics();
			this.CloneValues(stat);
			return stat;
		}
		#endregion

		#region Properties
		[DataMember]
		public override string Category
		{
			get
			{
				return "inventory";
			}
		}

		[DataMember]
		public long Created
		{
			get
			{
				return GetInt64Value("created", 0);
			}
			set
			{
				SetValue("created", value);
			}
		}
		#endregion
		#region Std Overrides
		/// <summary>
		/// Produces text such as "name-domain:corp-path:root-created:0". When no path has been set,
		/// the Path getter supplies the "root" default.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0}-domain:{1}-path:{2}-created:{3}", this.Name, this.Domain, this.Path, this.Created);
		}
		/// <summary>
		/// Location fields are set to empty strings rather than removed; the counters are set to 0.
		/// </summary>
		public override void Clear()
		{
			base.Clear();
			this.DevicesUnReg = 0;
			this.DevicesReg = 0;
			this.DevicesOnline = 0;
			this.DevicesOk = 0;
			this.DevicesBad = 0;
			this.DevicesPoor = 0;
			this.DevicesOffline = 0;
            this.Devices = 0;
            this.DevicesSyncActive = 0;
            this.DevicesSyncNever = 0;
            this.DevicesSyncOk = 0;
            this.DevicesSyncPoor = 0;
            this.DevicesSyncDisabled = 0;
            this.Users = 0;
            this.UserStorageType = "";
            this.Domain = "";
			this.Path = "";
        }

		/// <summary>
		/// Each call counts one device. It increments Devices, plus one bucket for the listed
		/// connectivity values. For example, Online then None gives Devices 2, DevicesOnline 1,
		/// DevicesUnReg 1, DevicesReg 1.
		/// </summary>
		public void Add(DeviceConnectivity d)
		{
			switch (d)
			{
				case DeviceConnectivity.Online: DevicesOnline++;
					break;
				case DeviceConnectivity.Offline: DevicesOffline++;
					break;
				case DeviceConnectivity.Ok: DevicesOk++;
					break;
				case DeviceConnectivity.Poor: DevicesPoor++;
					break;
				case DeviceConnectivity.Bad: DevicesBad++;
					break;
				case DeviceConnectivity.None: DevicesUnReg++;
					break;
			}
			// Registered means anything other than None, so values outside the switch still count
			// as registered.
			if (d != DeviceConnectivity.None)
			{
				DevicesReg++;
			}
			Devices++;
		}

        /// <summary>
        /// Unlike the connectivity overload, this does not touch Devices, so a caller reporting
        /// both facts for one device calls each overload once.
        /// </summary>
        public void Add(DeviceSync s)
        {
            switch (s)
            {
                case DeviceSync.Active: DevicesSyncActive++;
                    break;
                case DeviceSync.Disabled: DevicesSyncDisabled++;
                    break;
                case DeviceSync.Never: DevicesSyncNever++;
                    break;
                case DeviceSync.Ok: DevicesSyncOk++;
                    break;
                case DeviceSync.Poor: DevicesSyncPoor++;
                    break;
            }
        }


		/// <summary>
		/// Stored under "dm", unlike AppStatistics which uses "domain"; getter and setter must
		/// share the key.
		/// </summary>
		[DataMember]
		public string Domain
		{
			get
			{
				return GetStringValue("dm", null);
			}
			set
			{
				SetValue("dm", value);
			}
		}

		[DataMember]
		public string Path
		{
			get
			{
				return GetStringValue("path", "root");
			}
			set
			{
				SetValue("path", value);
			}
		}

		/// <summary>
		/// Each counter's getter and setter use the same short key and default to 0 when unset.
		/// Changing one key without the other would lose the value.
		/// </summary>
		[DataMember]
		public int DevicesOnline
		{
			get
			{
				return GetInt32Value("don", 0);
			}
			set
			{
				SetValue("don", value);
			}
		}

		[DataMember]
		public int DevicesOk
		{
			get
			{
				return GetInt32Value("dok", 0);
			}
			set
			{
				SetValue("dok", value);
			}
		}

		[DataMember]
		public int DevicesPoor
		{
			get
			{
				return GetInt32Value("dpoor", 0);
			}
			set
			{
				SetValue("dpoor", value);
			}
		}

		[DataMember]
		public int DevicesBad
		{
			get
			{
				return GetInt32Value("dbad", 0);
			}
			set
			{
				SetValue("dbad", value);
			}
		}

		[DataMember]
		public int DevicesUnReg
		{
			get
			{
				return GetInt32Value("dureg", 0);
			}
			set
			{
				SetValue("dureg", value);
			}
		}

		[DataMember]
		public int DevicesOffline
		{
			get
			{
				return GetInt32Value("doff", 0);
			}
			set
			{
				SetValue("doff", value);
			}
		}


		[DataMember]
		public int DevicesReg
		{
			get
			{
				return GetInt32Value("dreg", 0);
			}
			set
			{
				SetValue("dreg", value);
			}
		}

        [DataMember]
        public int DevicesSyncActive
        {
            get
            {
                return GetInt32Value("dsynca", 0);
            }
            set
            {
                SetValue("dsynca", value);
            }
        }

        [DataMember]
        public int DevicesSyncOk
        {
            get
            {
                return GetInt32Value("dsynco", 0);
            }
            set
            {
                SetValue("dsynco", value);
            }
        }

        [DataMember]
        public int DevicesSyncPoor
        {
            get
            {
                return GetInt32Value("dsyncp", 0);
            }
            set
            {
                SetValue("dsyncp", value);
            }
        }

        [DataMember]
        public int DevicesSyncDisabled
        {
            get
            {
                return GetInt32Value("dsyncd", 0);
            }
            set
            {
                SetValue("dsyncd", value);
            }
        }


        [DataMember]
        public int DevicesSyncNever
        {
            get
            {
                return GetInt32Value("dsyncn", 0);
            }
            set
            {
                SetValue("dsyncn", value);
            }
        }

        [DataMember]
        public int Devices
        {
            get
            {
                return GetInt32Value("d", 0);
            }
            set
            {
                SetValue("d", value);
            }
        }

        /// <summary>
        /// Users is not changed by either Add overload; it is only set directly, summed, or reset.
        /// </summary>
        [DataMember]
        public int Users
        {
            get
            {
                return GetInt32Value("u", 0);
            }
            set
            {
                SetValue("u", value);
            }
        }
        /// <summary>
        /// This getter uses the overload without an explicit default, and neither combining method
        /// carries this value into its result.
        /// </summary>
        public string UserStorageType
        {
            get
            {
                return GetStringValue("ut");
            }
            set
            {
                SetValue("ut", value);
            }
        }

        /// <summary>
        /// This will sum different time intevals of stats together
        /// </summary>
        /// <param name="collection">collection of statistics to sum</param>
        /// <returns>sum of collection of stats</returns>
        public static InventoryStatistics GetTotalStatistics(ICollection<InventoryStatistics> collection)
        {
            // A fresh record starts at zero, so an empty collection returns all counters 0 and
            // Created 0. Domain, Path and UserStorageType are not copied into the total.
            InventoryStatistics total = new InventoryStatistics();
            foreach (InventoryStatistics stat in collection)
            {
                SumStatistics(total, stat);
                // Created keeps the newest timestamp, e.g. records created at 100 and 250 give
                // 250.
                if (stat.Created > total.Created)
                {
                    total.Created = stat.Created;
                }
            }
            return total;
        }
        /// <summary>
        /// Sum different groups inventory together
        /// This will modify the original object
        /// </summary>
        /// <param name="stat">original to modify</param>
        /// <param name="add">stat to add</param>
        public static void SumStatistics(InventoryStatistics stat, InventoryStatistics add)
        {
            // Adds every counter of add into stat in place; add is unchanged, and stat's Created,
            // Domain and Path are left as they were.
            stat.Devices += add.Devices;
            stat.DevicesOnline += add.DevicesOnline;
            stat.DevicesReg += add.DevicesReg;
            stat.DevicesUnReg += add.DevicesUnReg;
            stat.DevicesOk += add.DevicesOk;
            stat.DevicesPoor += add.DevicesPoor;
            stat.DevicesBad += add.DevicesBad;
            stat.DevicesOffline += add.DevicesOffline;

            stat.DevicesSyncActive += add.DevicesSyncActive;
            stat.DevicesSyncDisabled += add.DevicesSyncDisabled;
            stat.DevicesSyncNever += add.DevicesSyncNever;
            stat.DevicesSyncOk += add.DevicesSyncOk;
            stat.DevicesSyncPoor += add.DevicesSyncPoor;
            
            stat.Users += add.Users;
        }



        /// <summary>
        /// Gets the average statistics for this collection of stats (mins and maxes are used as averages)
        /// </summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static InventoryStatistics GetAverageStatistics(ICollection<InventoryStatistics> collection)
        {
            // Despite the name, no division is done: most counters take the largest value seen,
            // while the unregistered, poor, bad, never-synced and poor-sync counts take the
            // smallest one.
            InventoryStatistics total = new InventoryStatistics();
            // c tells whether the current record is the first, which the minimum-style counters
            // use to seed their value instead of comparing with the initial 0.
            int c = 0;
            foreach (InventoryStatistics stat in collection)
            {
                total.Devices = Math.Max(stat.Devices, total.Devices);
                total.DevicesOnline = Math.Max(stat.DevicesOnline, total.DevicesOnline);
                total.DevicesReg = Math.Max(stat.DevicesReg, total.DevicesReg);
                // The first record seeds the minimum; later records are compared against it,
                // e.g. 0, 5, 3 gives 0.
                total.DevicesUnReg = c == 0 ? stat.DevicesUnReg : Math.Min(stat.DevicesUnReg, total.DevicesUnReg);
                total.DevicesOk = Math.Max(stat.DevicesOk, total.DevicesOk);
                total.DevicesPoor = c == 0 ? stat.DevicesPoor : Math.Min(stat.DevicesPoor, total.DevicesPoor);
                total.DevicesBad = c == 0 ? stat.DevicesBad : Math.Min(stat.DevicesBad, total.DevicesBad);
                total.DevicesOffline = Math.Max(stat.DevicesOffline, total.DevicesOffline);

                total.DevicesSyncActive = Math.Max(stat.DevicesSyncActive, total.DevicesSyncActive);
                total.DevicesSyncDisabled = Math.Max(stat.DevicesSyncDisabled, total.DevicesSyncDisabled);
                total.DevicesSyncNever = c == 0 ? stat.DevicesSyncNever : Math.Min(stat.DevicesSyncNever, total.DevicesSyncNever);
                total.DevicesSyncOk = Math.Max(stat.DevicesSyncOk, total.DevicesSyncOk);
                total.DevicesSyncPoor = c == 0 ? stat.DevicesSyncPoor : Math.Min(stat.DevicesSyncPoor, total.DevicesSyncPoor);

                total.Users = Math.Max(stat.Users, total.Users);
                // Created follows the max rule, matching the newest-timestamp behaviour of
                // GetTotalStatistics.
                total.Created = Math.Max(stat.Created, total.Created);
                c++;
            }
            
            return total;
        }
		#endregion
    }
}
