/*
 * Describes the push service, flagged AutoCreate and not AllowMultiple: which platforms are
 * pushed, a wake-up hour window and a day count. PushProfiles turns the three platform flags into
 * the profile ids of the enabled platforms. Setting WakeUpFromHour also rewrites the base
 * schedule's start time. Because OnXmlRead and OnUpdate set it after the base class has loaded or
 * copied the schedule, the stored start time is replaced by a freshly randomised one on each read
 * or update.
 */
using Welronix.Util;
using Welronix.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Welronix.Remote.Service
{
    public class DevicePushService : DomainService
    {
        public static string CSRFilePath = "root/system/data/apple/etc";

        /// <summary>
        /// PushProfiles adds these ids when the matching platform flag is set. Apple contributes
        /// two ids, Google and WP one each.
        /// </summary>
        public static string[] ApplePushProfileIds =
        {
            "5946AEA1-CCDF-45AC-8B1E-5ADD46D43960", "53BBEBF5-3272-4557-8DC4-18A9311D8154"
        };

        public static string[] GooglePushProfileIds = { "D29DBAF3-3793-4735-ABBA-C807A13762B9" };
        public static string[] WPPushProfileIds = { "836C33C7-8A06-4667-AE1A-710DA6E3EAA3" };

        public bool ApplePush { get; set; }
        public bool GooglePush { get; set; }
        public bool WPPush { get; set; }
        public int WakeUpToHour { get; set; }

        /// <summary>
        /// Set only by the parameterless constructor. ChecksumString, OnUpdate and the XML methods
        /// don't carry it, so a service built from XML keeps the enum's default value.
        /// </summary>
        public DeviceScheduleType ScheduleType { get; set; }

        public int DeviceInfoDays { get; set; }

        /// <summary>
        /// Backing field for WakeUpFromHour, whose setter also moves the schedule start.
        /// </summary>
        private int wakeUpFromHour;

        public DevicePushService() : base()
        {
            Name = "DevicePush";

            GooglePush = true;
            WPPush = true;
            ApplePush = false;

            ScheduleConfig.Interval = 1440; // Interval in minutes 60*24=1440min
            // Runs the WakeUpFromHour setter, which needs the ScheduleConfig already created by
            // the base constructor.
            WakeUpFromHour = 8; // Start 8am
            WakeUpToHour = 20; // End 20pm (8pm)
            ScheduleType = DeviceScheduleType.Daily;
            DeviceInfoDays = 1;
        }

        public DevicePushService(XmlNode node) : base(node)
        {
        }

        public int WakeUpFromHour
        {
            get { return this.wakeUpFromHour; }
            set
            {
                // Values outside 0–23 are ignored, leaving both the hour and the schedule
                // unchanged.
                if ((value < 0) || (value >= 24))
                {
                    return;
                }

                this.wakeUpFromHour = value;
                // The start time is one hour before the wake-up hour plus random minutes and
                // seconds, so 8 gives 07:mm:ss.
                ScheduleConfig.StartTime = new TimeSpan(this.wakeUpFromHour - 1, Welronix.Util.Random.GetNextInt(0, 59), Welronix.Util.Random.GetNextInt(1, 59)); // Start 8am-9am
            }
        }

        public List<String> PushProfiles
        {
            get
            {
                // The order is Apple, Google, WP. With the default flags (Google and WP on), the
                // list holds two ids.
                var profiles = new List<String>();

                if (this.ApplePush)
                {
                    profiles.AddRange(ApplePushProfileIds);
                }

                if (this.GooglePush)
                {
                    profiles.AddRange(GooglePushProfileIds);
                }

                if (this.WPPush)
                {
                    profiles.AddRange(WPPushProfileIds);
                }

                return profiles;
            }
        }

        #region DomainService impl.

        protected override string ChecksumString
        {
            get
            {
                StringBuilder b = new StringBuilder();

                // The two hours are appended back to back with no separator, so 8 and 20
                // contribute "820".
                b.Append(this.GooglePush)
                    .Append("#")
                    .Append(this.ApplePush)
                    .Append("#")
                    .Append(this.WPPush)
                    .Append("#")
                    .Append(this.WakeUpFromHour)
                    .Append(this.WakeUpToHour)
                    .Append("#")
                    .Append(this.DeviceInfoDays);

                return b.ToString();
            }
        }

        /// <summary>
        /// Called by UpdateXX method. Defines updating of object additional properties, not
        /// mentioned in ChecksumString
        /// </summary>
        protected override void OnUpdate(IDomainService s)
        {
            // With another service type, 'as' yields null and the first property read throws
            // NullReferenceException.
            var other = s as DevicePushService;

            this.ApplePush = other.ApplePush;
            this.GooglePush = other.GooglePush;
            this.WPPush = other.WPPush;
            // Set after DomainService.Update has copied the other schedule, so this setter
            // re-randomises the start time just copied.
            this.WakeUpFromHour = other.WakeUpFromHour;
            this.WakeUpToHour = other.WakeUpToHour;
            this.DeviceInfoDays = other.DeviceInfoDays;
        }

        public override Welronix.Remote.Service.DomainServiceType ServiceType
        {
            get
            {
                return DomainServiceType.DevicePush;
            }
        }

        public override bool AllowDelete
        {
            get
            {
                return false;
            }
        }

        public override string ServiceTypeDescription
        {
            get
            {
                return "Push for devices";
            }
        }

        public override bool AllowMultiple
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Flag to show that this service is created automatically
        /// </summary>
        public override bool AutoCreate
        {
            get
            {
                // DomainServiceFactory records this flag at registration, so
                // ListAutoCreateServices includes this type.
                return true;
            }
        }

        public override void OnXmlWrite(XmlNode node)
        {
            var doc = node.OwnerDocument;

            XmlHelper.AppendElementInnerText(doc, node, "applepush", ApplePush.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "googlepush", GooglePush.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "wppush", WPPush.ToString());

            XmlHelper.AppendElementInnerText(doc, node, "wakeupfrom", WakeUpFromHour.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "wakeupto", WakeUpToHour.ToString());

            XmlHelper.AppendElementInnerText(doc, node, "deviceinfo", DeviceInfoDays.ToString());
        }

        public override void OnXmlRead(XmlNode node)
        {
            // The fallbacks match the parameterless constructor's defaults, since that constructor
            // doesn't run on the XmlNode path.
            ApplePush = XmlHelper.GetElementInnerTextAsBool(node, "applepush", false);
            GooglePush = XmlHelper.GetElementInnerTextAsBool(node, "googlepush", true);
            WPPush = XmlHelper.GetElementInnerTextAsBool(node, "wppush", true);

            // Runs the setter after the base has read the schedule element, so the stored start
            // time is replaced. An out-of-range stored hour is ignored, leaving the hour at 0.
            WakeUpFromHour = XmlHelper.GetElementInnerTextAsInt(node, "wakeupfrom", 8);
            WakeUpToHour = XmlHelper.GetElementInnerTextAsInt(node, "wakeupto", 20);

            DeviceInfoDays = XmlHelper.GetElementInnerTextAsInt(node, "deviceinfo", 1);
        }

        #endregion DomainService impl.
    }
}
