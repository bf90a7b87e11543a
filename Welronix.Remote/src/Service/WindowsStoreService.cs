/*
 * Holds the settings of one Windows Store for Business integration service: status, automatic app
 * installation, a signature-validation switch and a language. ChecksumString hashes these four
 * settings, OnUpdate copies them, and OnXmlWrite and OnXmlRead store them as elements. The
 * signature switch is stored inverted under signaturevalidation.
 */
using System.Text;
using System.Xml;
using Welronix.Checksum;
using Welronix.Util;
using Welronix.Xml;

namespace Welronix.Remote.Service
{
    public class WindowsStoreService : DomainService
    {
        /// <summary>
        /// Defaults are auto-install on, signature validation on, language en-us, and a schedule
        /// start of 22 hours plus a minute and second drawn from Random.GetNextInt(0, 59).
        /// </summary>
        public WindowsStoreService()
            : base()
        {
            ServiceStatus = WindowsStoreServiceStatus.NotConfigured;
            AutoInstallApps = true;
            DisableSignatureValidation = false;
            Language = "en-us";
            ScheduleConfig.Interval = 1440;
            ScheduleConfig.StartTime = new System.TimeSpan(22, Random.GetNextInt(0, 59), Random.GetNextInt(0, 59));
        }

        public WindowsStoreService(XmlNode node)
            : base(node)
        { }

        public override DomainServiceType ServiceType => DomainServiceType.WindowsStore;

        public override bool AllowDelete => true;

        public override string ServiceTypeDescription => "Windows Store for Business integration service";

        public override bool AllowMultiple => true;

        public WindowsStoreServiceStatus ServiceStatus
        {
            get;
            set;
        }

        public bool AutoInstallApps
        {
            get;
            set;
        }

        public bool DisableSignatureValidation
        {
            get;
            set;
        }

        public string Language
        {
            get;
            set;
        }

        /// <summary>
        /// Concatenates the four values, with bools as True/False and the status by name, and
        /// returns the CRC32 of the UTF-8 text as uppercase hex.
        /// </summary>
        protected override string ChecksumString
        {
            get
            {
                var content = AutoInstallApps.ToString() + Language.ToString() + ServiceStatus + DisableSignatureValidation + "";
                return $"{Crc32.GetStringCRC32(content, Encoding.UTF8):X}";
            }
        }

        /// <summary>
        /// Throws InvalidCastException for another service type. It copies exactly the four
        /// settings the checksum covers.
        /// </summary>
        protected override void OnUpdate(IDomainService s)
        {
            var wsbs = (WindowsStoreService)s;
            ServiceStatus = wsbs.ServiceStatus;
            AutoInstallApps = wsbs.AutoInstallApps;
            Language = wsbs.Language;
            DisableSignatureValidation = wsbs.DisableSignatureValidation;
        }

        public override void OnXmlWrite(XmlNode node)
        {
            var doc = node.OwnerDocument;
            XmlHelper.AppendElementInnerText(doc, node, "autoinstallapps", AutoInstallApps.ToString());
            // Written inverted: a DisableSignatureValidation of true is stored as False, and
            // OnXmlRead negates it back.
            XmlHelper.AppendElementInnerText(doc, node, "signaturevalidation", (!DisableSignatureValidation).ToString());
            XmlHelper.AppendElementInnerText(doc, node, "wsbservicestatus", ServiceStatus.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "language", Language);
        }

        public override void OnXmlRead(XmlNode node)
        {
            AutoInstallApps = XmlHelper.GetElementInnerTextAsBool(node, "autoinstallapps", AutoInstallApps);
            // The fallback is passed inverted, so with the element missing the current
            // DisableSignatureValidation value is kept.
            DisableSignatureValidation = !XmlHelper.GetElementInnerTextAsBool(node, "signaturevalidation", !DisableSignatureValidation);
            // Enum.Parse throws on unknown status text, and a missing element gives NotConfigured.
            ServiceStatus = (WindowsStoreServiceStatus)System.Enum.Parse(typeof(WindowsStoreServiceStatus), XmlHelper.GetElementInnerText(node, "wsbservicestatus", WindowsStoreServiceStatus.NotConfigured.ToString()));
            // Language resets to empty when the element is missing, unlike AutoInstallApps, which
            // keeps its current value.
            Language = XmlHelper.GetElementInnerText(node, "language", "");
        }
    }
}
