/*
 * Builds a per-profile tally of installed applications from a set of directory nodes and stores it
 * in the key-value store inherited from Statistics. Populate walks every device node and groups
 * its non-system applications by upper-cased profile, counting each name-plus-version. It then
 * writes one array of (application, count, created) entries per profile with SetApplications,
 * records the list of profiles, and sets the overall application count. GetApplications reads
 * those arrays back by profile, so Populate must run before the per-profile data exists.
 */
using System;
using System.Collections.Generic;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Xml;
using Welronix.Collection;
using Welronix.Util;
using System.Xml;

namespace Welronix.Remote.Statistics
{
	public class AppStatistics : Statistics
	{
		#region Constructors
		public AppStatistics()
			: base()
		{

		}

		public AppStatistics(XmlNode node)
			: base()
		{
			if (!XmlRead(node))
				throw new Exception("Failed to read XmlNode!");
		}

		public override object Clone()
		{
			AppStatistics stat = new AppStatistics();
			this.CloneValues(stat);
			return stat;
		}
		#endregion
		/// <summary>
		/// Only device nodes with a non-empty Profile count toward the tallies; other entity types
		/// are skipped, and a null array simply leaves NumApps at 0.
		/// </summary>
		public void Populate(IDirectoryNode[] devices)
		{
			long tapps = 0;
			if (devices != null)
			{
				// Outer key is the upper-cased profile; inner key is the application label, mapped
				// to a pair of (install count, Created of the first instance seen).
				Dictionary<string, Dictionary<string, Pair<int, long>>> apps = new Dictionary<string, Dictionary<string, Pair<int, long>>>();
				foreach (IDirectoryNode n in devices)
				{
					if (n.EntityType == EntityType.Device)
					{
						Welronix.Remote.Device.Device g = n as Welronix.Remote.Device.Device;
						if (StringUtil.HasContent(g.Profile))
						{
							// Upper-casing merges profiles that differ only by case, so devices
							// reporting "abc" and "ABC" share one bucket.
							string prof = g.Profile.ToUpper();

							Dictionary<string, Pair<int, long>> p;
							if (!apps.TryGetValue(prof, out p))
							{
								p = new Dictionary<string, Pair<int, long>>();
								apps.Add(prof, p);
							}

							DeviceApplication[] devApps = g.Applications;
							if (devApps != null)
							{
								foreach (DeviceApplication d in devApps)
								{
									if (!d.System && StringUtil.HasContent(d.Name))
									{
										// The label joins name and version with a space when a
										// version exists, e.g. "Mail" with version "2" gives "Mail
										// 2", and with no version just "Mail". Different versions
										// are therefore tallied separately.
										string app = d.Name + (StringUtil.HasContent(d.Version) ? " " + d.Version : "");
										if (!p.ContainsKey(app))
										{
											// Created is taken only from the first device where
											// this label appears; later devices only raise the
											// count.
											p.Add(app, new Pair<int, long>(0, d.Created));
										}
										p[app].First++;
										tapps++;
									}
								}
							}
						}
					}
				}
				List<string> profiles = new List<string>();
				foreach (KeyValuePair<string, Dictionary<string, Pair<int, long>>> ppair in apps)
				{
					List<Welronix.Collection.Tuple<string, int, long>> prof = new List<Welronix.Collection.Tuple<string, int, long>>();
					foreach (KeyValuePair<string, Pair<int, long>> pair in ppair.Value)
					{
						prof.Add(new Welronix.Collection.Tuple<string, int, long>(pair.Key, pair.Value.First, pair.Value.Second));
					}
					// A profile whose devices reported no qualifying applications gets neither an
					// apps entry nor a place in Profiles.
					if (prof.Count > 0)
					{
						SetApplications(ppair.Key, prof.ToArray());
						profiles.Add(ppair.Key);
					}
				}
				// If no profile had applications, Profiles is not assigned here and keeps whatever
				// value it already held.
				if (profiles.Count > 0)
				{
					this.Profiles = profiles.ToArray();
				}
			}


			// This total counts every qualifying application instance across all profiles, e.g.
			// two devices each with "Mail 2" give 2.
			NumApps = tapps;
		}

		#region Properties

		public string Domain
		{
			get
			{
				return GetStringValue("domain", null);
			}
			set
			{
				SetValue("domain", value);
			}
		}
		public override string Category
		{
			get
			{
				return "application";
			}
		}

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

		public string[] Profiles
		{
			get
			{
				return GetStringList("profiles");
			}
			set
			{
				SetValue("profiles", value);
			}
		}

		public long NumApps
		{
			get
			{
				return GetInt64Value("tapps", 0);
			}
			set
			{
				SetValue("tapps", value);
			}
		}
		public Welronix.Collection.Tuple<string, int, long>[] GetApplications(string profile)
		{
			// The key is built the same way as in SetApplications, so lookups are case-insensitive
			// on the profile. A null profile becomes an empty string, and a missing key or a
			// stored value of another type yields null.
			return (GetValue("apps_" + StringUtil.NotNull(profile).ToUpper(), null)) as Welronix.Collection.Tuple<string, int, long>[];
		}
		public void SetApplications(string profile, Welronix.Collection.Tuple<string, int, long>[] apps)
		{
			SetValue("apps_" + profile.ToUpper(), apps);
		}
		#endregion

	}
}
