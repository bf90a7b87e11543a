/*
 * Holds the settings of one Apple Device Enrollment Program integration service together with a
 * list of DepServiceProfile entries. Profiles are added one at a time only through AddProfile,
 * which rejects a duplicate Id or a Name that matches ignoring case. They leave through
 * RemoveProfile or ClearProfiles, and OnUpdate can take over another instance's whole list.
 * Callers read them through Profiles, which returns a copy. ChecksumString, OnXmlWrite and
 * OnXmlRead cover both the scalar settings and the profiles; OnXmlWrite stores the profiles under
 * a depprofiles element, and OnXmlRead passes them back through AddProfile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Welronix.Checksum;
using Welronix.Util;
using Welronix.Xml;
using Random = Welronix.Util.Random;

namespace Welronix.Remote.Service
{
    public class AppleDepService : DomainService
    {
        /// <summary>
        /// Sets a blank device group and assignment text, NotConfigured status, no assignment
        /// policy, and a schedule starting at 22 hours plus a random minute and second from
        /// Random.GetNextInt(0, 59). The profile list stays null until the first AddProfile.
        /// </summary>
        public AppleDepService()
            : base()
        {
            DeviceGroup = "";
            AssignmentText = "";
            ServiceStatus = DepServiceStatus.NotConfigured;
            AssignmentPolicy = DepAssignmentPolicy.None;
            ScheduleConfig.Interval = 1440;
            ScheduleConfig.StartTime = new TimeSpan(22, Random.GetNextInt(0, 59), Random.GetNextInt(0, 59));
        }

        /// <summary>
        /// This constructor sets no defaults itself, so DeviceGroup and AssignmentText hold null
        /// until something assigns them.
        /// </summary>
        public AppleDepService(XmlNode node)
            : base(node)
        { }

        /// <summary>
        /// A plain value holder. AddProfile treats two profiles as the same when their Id or Name
        /// matches, and RemoveProfile matches by Id alone.
        /// </summary>
        public class DepServiceProfile
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public bool Default { get; set; }

            public bool AwaitDeviceConfigured { get; set; }

            public DepServiceProfile(string id, string name, bool defaultProfile, bool awaitDeviceConfigured)
            {
                Id = id;
                Name = name;
                Default = defaultProfile;
                AwaitDeviceConfigured = awaitDeviceConfigured;
            }
        }

        public DepServiceStatus ServiceStatus
        {
            get;
            set;
        }

        public DepAssignmentPolicy AssignmentPolicy
        {
            get;
            set;
        }

        public string DeviceGroup
        {
            get;
            set;
        }

        public string AssignmentText
        {
            get;
            set;
        }

        public bool AutoAssignUser
        {
            get;
            set;
        }

        /// <summary>
        /// Returns a new array on each call, or an empty one while no list exists, so changing the
        /// array does not change the stored list. The profile objects inside are shared, not
        /// duplicated.
        /// </summary>
        public DepServiceProfile[] Profiles
        {
            get
            {
                return profiles?.ToArray() ?? new DepServiceProfile[] { };
            }
        }

        /// <summary>
        /// Null until the first AddProfile; every member that reads it checks for null first.
        /// </summary>
        private List<DepServiceProfile> profiles;

        public bool AddProfile(string id, string name, bool defaultProfile, bool awaitDeviceConfigured)
        {
            return AddProfile(new DepServiceProfile(id, name, defaultProfile, awaitDeviceConfigured));
        }

        /// <summary>
        /// Creates the list on first use. Returns false without adding if a stored profile has the
        /// same Id (ordinal) or the same Name ignoring case under the invariant culture. With
        /// ("p1", "Main") stored, adding ("p2", "MAIN") or ("p1", "Other") returns false, while
        /// ("p2", "Second") is appended and returns true.
        /// </summary>
        public bool AddProfile(DepServiceProfile depServiceProfile)
        {
            if (profiles == null)
            {
                profiles = new List<DepServiceProfile>();
            }

            foreach (var curProfile in profiles)
            {
                if ((curProfile.Id == depServiceProfile.Id) ||
                    curProfile.Name.Equals(depServiceProfile.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }

            profiles.Add(depServiceProfile);
            return true;
        }

        /// <summary>
        /// Empties the list but keeps the object. Afterwards Profiles returns an empty array and
        /// OnXmlWrite omits the depprofiles element.
        /// </summary>
        public void ClearProfiles()
        {
            if (profiles != null)
            {
                profiles.Clear();
            }
        }

        /// <summary>
        /// Matches by Id only, so a different object with the same Id is removed.
        /// </summary>
        public bool RemoveProfile(DepServiceProfile depServiceProfile)
        {
            return RemoveProfile(depServiceProfile.Id);
        }

        /// <summary>
        /// Removes the first profile whose Id matches and returns the result of List.Remove.
        /// Returning right after the removal ends the foreach; enumerating the changed list again
        /// would throw InvalidOperationException. Returns false when nothing matches or no list
        /// exists.
        /// </summary>
        public bool RemoveProfile(string id)
        {
            if (profiles != null)
            {
                foreach (var curProfile in profiles)
                {
                    if (curProfile.Id == id)
                    {
                        return profiles.Remove(curProfile);
                    }
                }
            }

            return false;
        }

        public override DomainServiceType ServiceType => DomainServiceType.AppleDEP;

        public override bool AllowDelete => true;

        public override string ServiceTypeDescription => "Apple Device Enrollment Program integration service";

        public override bool AllowMultiple => true;

        /// <summary>
        /// Stored as a tick count. The DateTimeKind is not stored, so a loaded value comes back
        /// with Unspecified kind.
        /// </summary>
        public DateTime AccessTokenExpiry
        {
            get;
            set;
        }

        /// <summary>
        /// Concatenates the settings, with AccessTokenExpiry as its tick count. It then adds the
        /// Id, Default and AwaitDeviceConfigured of each profile, sorted by Id so that insertion
        /// order does not change the result. Profile names are left out, so renaming a profile
        /// alone leaves the checksum unchanged. The CRC32 of the UTF-8 text is returned as
        /// uppercase hex.
        /// </summary>
        protected override string ChecksumString
        {
            get
            {
                var token = DeviceGroup +
                    AssignmentText +
                    AutoAssignUser +
                    ServiceStatus +
                    Convert.ToString(AccessTokenExpiry.Ticks) +
                    AssignmentPolicy;

                if (profiles != null)
                {
                    foreach (var curProfile in profiles.OrderBy(dsp => dsp.Id).ToArray())
                    {
                        token += curProfile.Id + curProfile.Default + curProfile.AwaitDeviceConfigured;
                    }
                }

                return $"{Crc32.GetStringCRC32(token, Encoding.UTF8):X}";
            }
        }

        /// <summary>
        /// Throws InvalidCastException for another service type. The profile list is assigned by
        /// reference, so afterwards both instances share one list, and AddProfile, RemoveProfile or
        /// ClearProfiles on either shows in the other.
        /// </summary>
        protected override void OnUpdate(IDomainService s)
        {
            var other = (AppleDepService)s;
            ServiceStatus = other.ServiceStatus;
            AssignmentPolicy = other.AssignmentPolicy;
            DeviceGroup = other.DeviceGroup;
            AssignmentText = other.AssignmentText;
            AutoAssignUser = other.AutoAssignUser;
            AccessTokenExpiry = other.AccessTokenExpiry;
            profiles = other.profiles;
        }

        public override void OnXmlWrite(XmlNode node)
        {
            var doc = node.OwnerDocument;
            XmlHelper.AppendElementInnerText(doc, node, "devicegroup", DeviceGroup);
            XmlHelper.AppendElementInnerText(doc, node, "assignmenttext", AssignmentText);
            XmlHelper.AppendElementInnerText(doc, node, "autoassignuser", AutoAssignUser.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "depservicestatus", ServiceStatus.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "depassignmentpolicy", AssignmentPolicy.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "tokenexpiry", Convert.ToString(AccessTokenExpiry.Ticks));

            // The depprofiles element is written only when at least one profile exists. Each
            // profile becomes a profile child with id, name, default and awaitconfig elements,
            // matching the depprofiles/profile path read by OnXmlRead.
            if (profiles != null && profiles.Count > 0)
            {
                var profilesNode = doc.CreateElement("depprofiles");

                foreach (var depProfile in profiles)
                {
                    var profileNode = doc.CreateElement("profile");
                    XmlHelper.AppendElementInnerText(doc, profileNode, "id", depProfile.Id);
                    XmlHelper.AppendElementInnerText(doc, profileNode, "name", depProfile.Name);
                    XmlHelper.AppendElementInnerText(doc, profileNode, "default", depProfile.Default.ToString());
                    XmlHelper.AppendElementInnerText(doc, profileNode, "awaitconfig", depProfile.AwaitDeviceConfigured.ToString());
                    profilesNode.AppendChild(profileNode);
                }

                node.AppendChild(profilesNode);
            }
        }

        public override void OnXmlRead(XmlNode node)
        {
            DeviceGroup = XmlHelper.GetElementInnerText(node, "devicegroup", DeviceGroup);
            AssignmentText = XmlHelper.GetElementInnerText(node, "assignmenttext", AssignmentText);
            AutoAssignUser = XmlHelper.GetElementInnerTextAsBool(node, "autoassignuser", AutoAssignUser);
            // Enum.Parse throws on unknown text. A missing element gives NotConfigured here, and
            // None for the policy below.
            ServiceStatus =
                (DepServiceStatus)
                Enum.Parse(typeof(DepServiceStatus),
                    XmlHelper.GetElementInnerText(node, "depservicestatus", DepServiceStatus.NotConfigured.ToString()));
            AssignmentPolicy =
                (DepAssignmentPolicy)
                Enum.Parse(typeof(DepAssignmentPolicy),
                    XmlHelper.GetElementInnerText(node, "depassignmentpolicy", DepAssignmentPolicy.None.ToString()));
            // Convert.ToInt64 throws on non-numeric text. The "0" fallback yields new DateTime(0),
            // which equals DateTime.MinValue.
            AccessTokenExpiry =
                new DateTime(
                    Convert.ToInt64(XmlHelper.GetElementInnerText(node, "tokenexpiry", "0")));
            // Profiles are appended to whatever the list already holds rather than replacing it.
            // Entries that clash with an existing one by Id or Name are dropped silently, because
            // the AddProfile result is ignored.
            var profilesNodes = node.SelectNodes("depprofiles/profile");

            if ((profilesNodes != null) && (profilesNodes.Count > 0))
            {
                foreach (XmlNode profileNode in profilesNodes)
                {
                    var id = XmlHelper.GetElementInnerText(profileNode, "id", null);
                    var name = XmlHelper.GetElementInnerText(profileNode, "name", null);
                    var defaultProfile = XmlHelper.GetElementInnerTextAsBool(profileNode, "default", false);
                    var awaitDeviceConfigured = XmlHelper.GetElementInnerTextAsBool(profileNode, "awaitconfig", false);

                    // An entry without id or name text is skipped, so no profile is added with a
                    // missing key.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                    {
                        AddProfile(id, name, defaultProfile, awaitDeviceConfigured);
                    }
                }
            }
        }
    }
}
