/*
 * Holds profile descriptions and turns them into the "profiles" section of the device info tree.
 * DeviceInfoProfiles.Render clears its children and calls the OnRenderProfiles delegate, passing
 * itself as the renderer. That callback can then call AddProfile for each profile, which builds a
 * "profile" compound node filled with leaves.
 */
using System;
using System.Collections.Generic;

using Welronix.DeviceInfo.Render;

namespace Welronix.DeviceInfo
{
	/// <summary>
	/// Description of DeviceProfile.
	/// </summary>
	public class DeviceProfile
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public string Organization { get; set; }
		public int Version { get; set; }
		public string ProfileId { get; set; }
		public string UniqueId { get; set; }
		public DateTime Expires { get; set; }
		public ProfileAttributes Attributes { get; set; }
		protected internal string ProfileType { get; set; }
		protected internal List<DeviceProfile> ConfigurationProfiles { get; set; }

		public DeviceProfile()
		{
			// MinValue marks an unset expiry, which AddProfile leaves out.
			Expires = DateTime.MinValue;
			Attributes = ProfileAttributes.None;
			ConfigurationProfiles = new List<DeviceProfile>();
		}
		
		/// <summary>
		/// Private constructor that AddConfigurationProfile uses to fill a nested configuration
		/// entry.
		/// </summary>
		DeviceProfile(string name, string description, string organization, int version, string profileId, string profileType) : this()
		{
			Name = name; Description = description; Organization = organization;
			Version = version; ProfileId = profileId; ProfileType = profileType;
		}
		
		public void AddConfigurationProfile(string name, string description, string organization, int version, string profileId, string profileType)
		{
			ConfigurationProfiles.Add(new DeviceProfile(name, description, organization, version, profileId, profileType));
		}
	}

	/// <summary>
	/// Description of DeviceInfoProfiles.
	/// </summary>
	public class DeviceInfoProfiles : DeviceInfoNode, ProfilesRenderer
	{
		public delegate void RenderProfiles(ProfilesRenderer renderer);

		protected internal RenderProfiles OnRenderProfiles { get; set; }

		public DeviceInfoProfiles() : base(NodeName, DIN_FLAG_RENDERABLE)
		{ }

		public static string NodeName{get{return "profiles";}}

		public override bool Render()
		{
			// Old children are dropped, so each render lists only the profiles added during this
			// call; with no delegate the section stays empty but still reports true.
			DropChildren();

			if (OnRenderProfiles != null) OnRenderProfiles(this);

			return true;
		}
		
		public void AddProfile(DeviceProfile deviceProfile)
		{
			DeviceInfoNode pn = AppendChild(new CompoundNode("profile"));

			DeviceInfoLeaf leaf = new DeviceInfoLeaf("name"); leaf.SetValue(deviceProfile.Name); pn.AppendChild(leaf);
			leaf = new DeviceInfoLeaf("uniqueid"); leaf.SetValue(deviceProfile.UniqueId); pn.AppendChild(leaf);
			
			if (deviceProfile.Expires != DateTime.MinValue)
			{
				// The expiry is written as a Windows file time from ToFileTime, which converts the
				// local time to UTC.
				leaf = new DeviceInfoLeaf("expires"); leaf.SetValue(deviceProfile.Expires.ToFileTime()); pn.AppendChild(leaf);
			}
			
			leaf = new DeviceInfoLeaf("attributes"); leaf.SetValue((int)deviceProfile.Attributes); pn.AppendChild(leaf);
			
			// Only profiles with the Rich attribute get the descriptive leaves and the
			// configurations list, and the configurations compound is added only when at least one
			// configuration exists.
			if (((int)deviceProfile.Attributes & (int)ProfileAttributes.Rich) > 0)
			{
				leaf = new DeviceInfoLeaf("description"); leaf.SetValue(deviceProfile.Description); pn.AppendChild(leaf);
				leaf = new DeviceInfoLeaf("organization"); leaf.SetValue(deviceProfile.Organization); pn.AppendChild(leaf);
				leaf = new DeviceInfoLeaf("version"); leaf.SetValue(deviceProfile.Version); pn.AppendChild(leaf);
				leaf = new DeviceInfoLeaf("profileid"); leaf.SetValue(deviceProfile.ProfileId); pn.AppendChild(leaf);
				
				if (deviceProfile.ConfigurationProfiles.Count > 0)
				{
					DeviceInfoNode cn = pn.AppendChild(new CompoundNode("configurations"));

					foreach (DeviceProfile cp in deviceProfile.ConfigurationProfiles)
					{
						DeviceInfoNode cfgnode = cn.AppendChild(new CompoundNode("configuration"));
						leaf = new DeviceInfoLeaf("name"); leaf.SetValue(cp.Name); cfgnode.AppendChild(leaf);
						leaf = new DeviceInfoLeaf("description"); leaf.SetValue(cp.Description); cfgnode.AppendChild(leaf);
						leaf = new DeviceInfoLeaf("organization"); leaf.SetValue(cp.Organization); cfgnode.AppendChild(leaf);
						leaf = new DeviceInfoLeaf("version"); leaf.SetValue(cp.Version); cfgnode.AppendChild(leaf);
						leaf = new DeviceInfoLeaf("profileid"); leaf.SetValue(cp.ProfileId); cfgnode.AppendChild(leaf);
						leaf = new DeviceInfoLeaf("profiletype"); leaf.SetValue(cp.ProfileType); cfgnode.AppendChild(leaf);
					}
				}
			}
		}
	}
}
