/*
 * Holds the settings of one Android EMM integration service and moves them through the
 * DomainService hooks it overrides. The settings live in auto-properties. ChecksumString folds
 * fourteen of them into one CRC32 hex string, and OnUpdate copies the same fourteen from another
 * instance. OnXmlWrite and OnXmlRead store and load them as child elements whose names match one
 * to one. Enum values are written as their names and read back with Enum.Parse, so renaming an
 * enum member stops stored text from loading. When an element is missing, enums fall back to fixed
 * members, while booleans and some strings keep their current values.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Welronix.Checksum;
using Welronix.Remote.Google.AndroidEMM.Products;
using Welronix.Remote.Google.AndroidEMM.Users;
using Welronix.Util;
using Welronix.Xml;
using Random = Welronix.Util.Random;

namespace Welronix.Remote.Service
{
    public class AndroidEmmService : DomainService
    {
        /// <summary>
        /// Used when the service is created rather than loaded. The schedule start is 22 hours plus
        /// a minute and a second, each drawn from Random.GetNextInt(0, 59), so separately created
        /// services are likely to get different start times.
        /// </summary>
        public AndroidEmmService()
            : base()
        {
            ScheduleConfig.Interval = 1440;
            ScheduleConfig.StartTime = new TimeSpan(22, Random.GetNextInt(0, 59), Random.GetNextInt(0, 59));
        }

        /// <summary>
        /// Builds from stored XML through the base constructor. The property initializers of this
        /// class, such as Language "en-us" and UserGroupRoot "root/users", run before base(node),
        /// so those values are already in place while the base constructor runs.
        /// </summary>
        public AndroidEmmService(XmlNode node)
            : base(node)
        { }

        public override DomainServiceType ServiceType => DomainServiceType.AndroidEMM;

        public override bool AllowDelete => true;

        public override string ServiceTypeDescription => "Android EMM integration service";

        public override bool AllowMultiple => true;

        /// <summary>
        /// Starts empty. On load it also falls back to empty when the element is missing, rather
        /// than keeping the current value.
        /// </summary>
        public string EnterpriseId
        {
            get;
            set;
        } = "";

        /// <summary>
        /// The initial NotConfigured matches the fallback that OnXmlRead uses when the
        /// servicestatus element is missing.
        /// </summary>
        public AndroidEmmServiceStatus ServiceStatus
        {
            get;
            set;
        } = AndroidEmmServiceStatus.NotConfigured;

        public UserAccountType AccountType
        {
            get;
            set;
        }

        public AndroidEmmWorkProfilePolicy WorkProfilePolicy
        {
            get;
            set;
        }

        public bool SkipEncryption
        {
            get;
            set;
        }

        public bool AutoInstallApps
        {
            get;
            set;
        }

        public bool AutoRemoveApps
        {
            get;
            set;
        }

        /// <summary>
        /// This initializer value is also the effective default on load, because OnXmlRead passes
        /// the current Language as the fallback.
        /// </summary>
        public string Language
        {
            get;
            set;
        } = "en-us";

        /// <summary>
        /// Like Language, this value survives a load without a usergroup element, because OnXmlRead
        /// falls back to the current value.
        /// </summary>
        public string UserGroupRoot
        {
            get;
            set;
        } = "root/users";

        public string MainWorkProfileColor
        {
            get;
            set;
        } = "";

        public ProductSetBehavior ProductBehaviour
        {
            get;
            set;
        }

        public ApprovedPermissions DefaultPermissions
        {
            get;
            set;
        }

        public string ProfileName
        {
            get;
            set;
        } = "";

        public string DefaultDeploymentId
        {
            get;
            set;
        } = "";

        /// <summary>
        /// Appends the fourteen settings in a fixed order, with bools as True/False and enums by
        /// name. It then takes the CRC32 of the UTF-8 text and formats it as uppercase hex without
        /// leading zeros, so a CRC of 0x00ABCDEF gives "ABCDEF". Reordering the appends changes the
        /// result for identical settings, and a setting left out here does not affect the checksum.
        /// </summary>
        protected override string ChecksumString
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append(AutoInstallApps)
                    .Append(AutoRemoveApps)
                    .Append(Language)
                    .Append(ServiceStatus)
                    .Append(EnterpriseId)
                    .Append(AccountType)
                    .Append(WorkProfilePolicy)
                    .Append(SkipEncryption)
                    .Append(UserGroupRoot)
                    .Append(MainWorkProfileColor)
                    .Append(ProductBehaviour)
                    .Append(ProfileName)
                    .Append(DefaultPermissions)
                    .Append(DefaultDeploymentId);
                return $"{Crc32.GetStringCRC32(sb.ToString(), Encoding.UTF8):X}";
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if s is not an AndroidEmmService. It copies exactly
        /// the fields that ChecksumString covers, so afterwards both instances yield the same
        /// checksum.
        /// </summary>
        protected override void OnUpdate(IDomainService s)
        {
            var other = (AndroidEmmService)s;
            ServiceStatus = other.ServiceStatus;
            AccountType = other.AccountType;
            WorkProfilePolicy = other.WorkProfilePolicy;
            SkipEncryption = other.SkipEncryption;
            AutoInstallApps = other.AutoInstallApps;
            AutoRemoveApps = other.AutoRemoveApps;
            EnterpriseId = other.EnterpriseId;
            Language = other.Language;
            UserGroupRoot = other.UserGroupRoot;
            ProductBehaviour = other.ProductBehaviour;
            DefaultPermissions = other.DefaultPermissions;
            MainWorkProfileColor = other.MainWorkProfileColor;
            ProfileName = other.ProfileName;
            DefaultDeploymentId = other.DefaultDeploymentId;
        }

        /// <summary>
        /// Appends one child element per setting, created through the node's owner document. Enums
        /// and bools go through ToString, so they are stored as member names and True/False text.
        /// </summary>
        public override void OnXmlWrite(XmlNode node)
        {
            var doc = node.OwnerDocument;
            Xml.XmlHelper.AppendElementInnerText(doc, node, "servicestatus", ServiceStatus.ToString());
            Xml.XmlHelper.AppendElementInnerText(doc, node, "accounttype", AccountType.ToString());
            Xml.XmlHelper.AppendElementInnerText(doc, node, "wp_policy", WorkProfilePolicy.ToString());
            Xml.XmlHelper.AppendElementInnerText(doc, node, "prod_behav", ProductBehaviour.ToString());
            Xml.XmlHelper.AppendElementInnerText(doc, node, "skip_enc", SkipEncryption.ToString());
            Xml.XmlHelper.AppendElementInnerText(doc, node, "autoinstallapps", AutoInstallApps.ToString());
            Xml.XmlHelper.AppendElementInnerText(doc, node, "autoremoveapps", AutoRemoveApps.ToString());
            Xml.XmlHelper.AppendElementInnerText(doc, node, "enterpriseid", EnterpriseId);
            Xml.XmlHelper.AppendElementInnerText(doc, node, "language", Language);
            Xml.XmlHelper.AppendElementInnerText(doc, node, "usergroup", UserGroupRoot);
            Xml.XmlHelper.AppendElementInnerText(doc, node, "main_wp_color", MainWorkProfileColor);
            Xml.XmlHelper.AppendElementInnerText(doc, node, "profilename", ProfileName);
            Xml.XmlHelper.AppendElementInnerText(doc, node, "default_perm", DefaultPermissions.ToString());
            Xml.XmlHelper.AppendElementInnerText(doc, node, "default_dpyid", DefaultDeploymentId);
        }

        public override void OnXmlRead(XmlNode node)
        {
            // Enum.Parse throws on text that is neither a member name nor a number of the enum.
            // Because this is the first assignment, such text stops the read here and leaves every
            // later setting unread. A missing element gives NotConfigured.
            ServiceStatus = (AndroidEmmServiceStatus)Enum.Parse(typeof(AndroidEmmServiceStatus),
                XmlHelper.GetElementInnerText(node, "servicestatus",
                    AndroidEmmServiceStatus.NotConfigured.ToString()));
            AccountType =
                (UserAccountType)Enum.Parse(typeof(UserAccountType),
                    XmlHelper.GetElementInnerText(node, "accounttype", UserAccountType.UserAccount.ToString()));
            WorkProfilePolicy = (AndroidEmmWorkProfilePolicy)Enum.Parse(typeof(AndroidEmmWorkProfilePolicy),
                XmlHelper.GetElementInnerText(node, "wp_policy",
                    AndroidEmmWorkProfilePolicy.EnrollingDevices.ToString()));
            ProductBehaviour = (ProductSetBehavior)Enum.Parse(typeof(ProductSetBehavior),
                XmlHelper.GetElementInnerText(node, "prod_behav", ProductSetBehavior.AllApproved.ToString()));
            DefaultPermissions = (ApprovedPermissions)Enum.Parse(typeof(ApprovedPermissions),
                XmlHelper.GetElementInnerText(node, "default_perm", ApprovedPermissions.AllPermissions.ToString()));
            // Boolean settings fall back to their current values, so a missing element leaves them
            // unchanged.
            SkipEncryption = XmlHelper.GetElementInnerTextAsBool(node, "skip_enc", SkipEncryption);
            AutoInstallApps = XmlHelper.GetElementInnerTextAsBool(node, "autoinstallapps", AutoInstallApps);
            AutoRemoveApps = XmlHelper.GetElementInnerTextAsBool(node, "autoremoveapps", AutoRemoveApps);
            // EnterpriseId, MainWorkProfileColor, ProfileName and DefaultDeploymentId reset to
            // empty when their element is missing, whereas Language and UserGroupRoot keep their
            // current values.
            EnterpriseId = XmlHelper.GetElementInnerText(node, "enterpriseid", "");
            Language = XmlHelper.GetElementInnerText(node, "language", Language);
            UserGroupRoot = XmlHelper.GetElementInnerText(node, "usergroup", UserGroupRoot);
            MainWorkProfileColor = XmlHelper.GetElementInnerText(node, "main_wp_color", "");
            ProfileName = XmlHelper.GetElementInnerText(node, "profilename", "");
            DefaultDeploymentId = XmlHelper.GetElementInnerText(node, "default_dpyid", "");
        }
    }
}
