/*
 * Summarizes installed applications across a set of directory nodes, grouped by device profile.
 * Populate walks the application list of every Device node and tallies each app by profile and
 * name in two dictionaries. From those tallies it fills the per-profile totals, up to five
 * most-installed apps per profile, and two overall totals. All values live in the base Statistics
 * key store through GetValue and SetValue, which is the same store that Clone, Clear and XML
 * reading work over. The parameterless constructor stores nothing, and SetDefaultValues gives the
 * arrays and counts empty or zero values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.DeviceInfo;
using Welronix.Log;
using Welronix.Remote.Device;
using DeviceProfile = Welronix.Remote.Device.DeviceProfile;
using Welronix.Util;

namespace Welronix.Remote.Statistics
{
	using Welronix.Collection;

	[DataContract]
	public class ApplicationViewStatistics : Statistics
	{
		#region Constructors

		public ApplicationViewStatistics()
		{
		}

		public void SetDefaultValues()
		{
			// These are empty arrays rather than null. Populate instead starts from null and
			// leaves the arrays null when devices is null.
			this.ProfileAppCountArray = new Tuple<string, long, long>[0];
			this.AppsUseArray = new Tuple5<string, string, string, string, long>[0];
			this.TotalInstalledAppsCount = 0;
			this.TotalAppsInstalled = 0L;
		}

		/// <exception cref="ArgumentNullException">node is null.</exception>
		/// <exception cref="Exception">Could not parse <paramref name="node" />.</exception>
		public ApplicationViewStatistics(XmlNode node)
		{
			// XmlRead reports failure through its return value, and the constructor turns that
			// into an exception so no half-read instance is returned.
			if (!this.XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		/// <summary>
		/// Returns a clone of statistics.
		/// </summary>
		public override object Clone()
		{
			// A bare instance is created and handed to the base CloneValues as the target to copy
			// into.
			ApplicationViewStatistics aVS = new ApplicationViewStatistics();
			this.CloneValues(aVS);
			return aVS;
		}

		#endregion

		#region Properties

		[DataMember]
		public override string Category
		{
			get { return "applicationViewStatistics"; }
		}

		[DataMember]
		public Int64 Created
		{
			get { return this.GetInt64Value("created", 0L); }
			set { this.SetValue("created", value); }
		}

		public override string ToString()
		{
			// Example: Name "apps", Domain "d1" and no stored path or created value give
			// "apps-domain:d1-path:root-created:0", because of the defaults passed to the getters.
			return String.Format("{0}-domain:{1}-path:{2}-created:{3}",
				this.Name, this.Domain, this.Path, this.Created);
		}

		public override void Clear()
		{
			base.Clear();
			this.AppsUseArray = null;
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

		/// <summary>
		/// This is a flat list holding up to five top apps for each profile in turn. Each tuple
		/// holds profile id, app name, version, app id and install count.
		/// </summary>
		[DataMember]
		public Tuple5<String, String, string, string, Int64>[] AppsUseArray
		{
			get { return (Tuple5<String, String, string, string, Int64>[])this.GetValue("AppsUseArray"); }
			set { this.SetValue("AppsUseArray", value); }
		}

		/// <summary>
		/// Holds the number of distinct app name and profile id pairs seen by Populate.
		/// </summary>
		[DataMember]
		public int TotalInstalledAppsCount
		{
			get { return (int)this.GetValue("TotalInstalledAppsCount"); }
			set { this.SetValue("TotalInstalledAppsCount", value); }
		}

		/// <summary>
		/// Holds the sum of every install count over all profiles. It has no DataMember attribute,
		/// so data contract serialization leaves it out.
		/// </summary>
		public Int64 TotalAppsInstalled
		{
			get { return (Int64)this.GetValue("TotalAppsInstalled"); }
			set { this.SetValue("TotalAppsInstalled", value); }
		}

		/// <summary>
		/// Holds one tuple per profile entry: the profile id, the total installs in that profile,
		/// and the number of distinct app names in it.
		/// </summary>
		[DataMember]
		public Tuple<String, long, long>[] ProfileAppCountArray
		{
			get { return (Tuple<String, long, long>[])this.GetValue("ProfileAppCountArray"); }
			set { this.SetValue("ProfileAppCountArray", value); }
		}
		#endregion

		/// <summary>
		/// Comparison function to perform for long values 
		/// </summary>
		/// <param name="a">First value</param>
		/// <param name="b">Second value</param>
		private int LongCompareTo(long a, long b)
		{
			return 1;
		}
		/// <summary>
		/// The outputs are reset first, so a null devices array yields null arrays and zero totals.
		/// deviceProfiles must not be null, and each counted app's ProfileId must be one of its
		/// ids; otherwise the profileDic indexer throws KeyNotFoundException.
		/// </summary>
		public void Populate(IDirectoryNode[] devices, DeviceProfile[] deviceProfiles, Logger log)
		{
			this.ProfileAppCountArray = null;
			this.AppsUseArray = null;
			this.TotalInstalledAppsCount = 0;
			this.TotalAppsInstalled = 0L;
			if (devices == null)
				return;

			String functionName = "ApplicationViewStatistics.Populate";
			Dictionary<String, Dictionary<String, Tuple5<String, string, string, string, long>>> profileDic =
				new Dictionary<String, Dictionary<String, Tuple5<String, string, string, string, long>>>();


			// Each profile gets one empty inner dictionary keyed by its id as a string. A later
			// profile whose id is already present is skipped.
			foreach (var profile in deviceProfiles)
			{
				if (!profileDic.ContainsKey(profile.Id))
				{
					profileDic.Add(profile.Id.ToString(), new Dictionary<String, Tuple5<String, string, string, string, long>>());
				}
			}

			//Create Dictionary( profile.Name   TupleArray([ApplicationName,count])
			//for top 5 App count
			Tuple<String, long, long>[] profileAppCounts = new Tuple<String, long, long>[deviceProfiles.Length];

			//create Dictionary ( ApplicationName count)  for total appcount
			Dictionary<String, Tuple5<String, string, string, string, long>> appCounts
				= new Dictionary<String, Tuple5<String, string, string, string, long>>();

			// Fetch # of total devices
			foreach (IDirectoryNode node in devices)
			{
				if (node.EntityType != EntityType.Device)
					continue;

				var device = node as Device.Device;
				DeviceApplicationList appList = device.AppList;

				// Verify it has app list
				if (appList != null)
				{
					foreach (DeviceApplication itApp in appList)
					{
						// Restricted apps and apps without a name are left out of every count.
						if (itApp.Attributes.HasFlag(ApplicationAttributes.AppleRestricted) ||
						    !StringUtil.HasContent(itApp.Name))
							continue;

						// This tuple is stored only the first time its name and profile pair
						// appears. Its version and app id therefore come from the first device
						// seen, and later devices only raise Fifth.
						Tuple5<String, string, string, string, long> Tsinglecount =
							new Tuple5<String, string, string, string, long>(itApp.ProfileId, itApp.Name, itApp.Version.ToString(), itApp.Id, 0);
						if (!appCounts.ContainsKey(itApp.Name + itApp.ProfileId))
						{
							appCounts.Add(itApp.Name + itApp.ProfileId, Tsinglecount);
						}

						Tuple5<String, string, string, string, long> appinstalled =
							new Tuple5<String, String, string, String, long>(itApp.ProfileId, itApp.Name, itApp.Version.ToString(), itApp.Id, 0);
						if (!profileDic[itApp.ProfileId].ContainsKey(itApp.Name))
						{
							profileDic[itApp.ProfileId].Add(itApp.Name, appinstalled);
						}
						// Both counts rise by one for each device listing the app. If three
						// devices list the same app under one profile, both tuples end with Fifth
						// equal to 3.
						appCounts[itApp.Name + itApp.ProfileId].Fifth++;
						profileDic[itApp.ProfileId][itApp.Name].Fifth++;
					}
				}


				List<Tuple5<string, string, string, string, long>> appsUse = new List<Tuple5<string, string, string, string, long>>();

				//Find Top 5 using Linq or Order By   
				long totalAppsInstalled = 0;
				int i = 0;
				// The summary is rebuilt after every device from the cumulative dictionaries, so
				// the values written after the last device reflect all devices.
				foreach (KeyValuePair<string, Dictionary<string, Tuple5<String, string, string, string, long>>> kvp in profileDic)
				{
					long dAppcount = 0;
					List<KeyValuePair<String, Tuple5<String, string, string, string, long>>> list = kvp.Value.ToList<KeyValuePair<String, Tuple5<String, string, string, string, long>>>();
					Tuple5<String, String, String, String, long>[] temparray = new Tuple5<String, String, String, String, long>[list.Count];
					for (int k = 0; k < list.Count; k++)
					{
						temparray[k] = list[k].Value;
						dAppcount = dAppcount + temparray[k].Fifth;
						totalAppsInstalled += temparray[k].Fifth;
					}
					// Example: a profile holding A with 3 installs, B with 1 and C with 5 sorts to
					// C, A, B. All three go into appsUse, and the profile tuple becomes (id, 9,
					// 3).
					Tuple5<String, string, string, string, long>[] sortApps = temparray.OrderByDescending(c => c.Fifth).ToArray();
					for (int j = 0; j < 5 && (j < sortApps.Length); j++)
					{
						appsUse.Add(sortApps[j]);
					}
					// If deviceProfiles holds duplicate ids, profileDic has fewer entries than
					// this array has slots, and the trailing slots stay null.
					profileAppCounts[i] = new Tuple<String, long, long>(kvp.Key, dAppcount, kvp.Value.Count);
					i++;
				}


				this.ProfileAppCountArray = profileAppCounts;
				this.AppsUseArray = appsUse.ToArray();
				this.TotalInstalledAppsCount = appCounts.Count;
				this.TotalAppsInstalled = totalAppsInstalled;
			}
			// This line is also reached when devices holds no Device nodes, in which case the
			// arrays stay null from the reset.
			log.Debug(functionName, "Done looping devices and apps");
		}
	}
}
