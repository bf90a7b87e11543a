/*
 * Holds the settings of an Apple Volume Purchase Program service on top of the shared
 * DomainService fields. The parameterless constructor sets defaults and a nightly schedule. The
 * XmlNode constructor leaves every value to the base reader, which ends by calling OnXmlRead.
 * ChecksumString, OnUpdate, OnXmlWrite and OnXmlRead each cover the same five properties, so a
 * property added to one of them belongs in all four.
 */
using System;
using System.Linq;
using System.Text;
using Welronix.Xml;
using System.Xml;
using Welronix.Util;
using Welronix.Checksum;

namespace Welronix.Remote.Service
{
    public class AppleVppService: DomainService
    {
        public VppServiceStatus ServiceStatus { get; set; }
        public bool AutoInstallApps { get; set; }
        public bool NotifyDisassociation { get; set; }
        public DateTime ServiceTokenExpiry { get; set; }
        public string CountryCode { get; set; }

        public AppleVppService() :base()
        {
            this.ServiceStatus = VppServiceStatus.NotConfigured;
            AutoInstallApps = true;
            NotifyDisassociation = true;
            CountryCode = "";
            ScheduleConfig.Interval = 1440; // Interval in minutes 60*24=1440min
            // The hour stays 22, while minutes and seconds come from Welronix.Util.Random,
            // spreading the start times of separate services across the following hour.
            ScheduleConfig.StartTime = new TimeSpan(22, Welronix.Util.Random.GetNextInt(0, 59), Welronix.Util.Random.GetNextInt(0, 59)); // Start 10pm and add a little bit to increase load spread
        }

        /// <summary>
        /// No defaults are applied on this path. When OnXmlRead falls back to the current values,
        /// AutoInstallApps and NotifyDisassociation are still false, so a missing element reads as
        /// false rather than the parameterless constructor's true.
        /// </summary>
        public AppleVppService(XmlNode node): base(node)
        {

        }

        public override Remote.Service.DomainServiceType ServiceType
        {
            get
            {
                return DomainServiceType.AppleVPP;
            }
        }

        public override bool AllowDelete
        {
            get
            {
                return true;
            }
        }

        public override string ServiceTypeDescription
        {
            get
            {
                return "Apple Volume Purchase Program integration service";
            }
        }

        public override bool AllowMultiple
        {
            get
            {
                return true;
            }
        }

        #region DomainService impl.
        /// <summary>
        /// Create string to calculate checksum off and return.
        /// This includes all fields
        /// </summary>
        protected override string ChecksumString
        {
            get
            {
                StringBuilder b = new StringBuilder();

                b.Append(this.AutoInstallApps.ToString());
                b.Append(this.NotifyDisassociation.ToString());
                b.Append(this.ServiceStatus.ToString());
                b.Append(Convert.ToString(this.ServiceTokenExpiry.Ticks));
                b.Append(CountryCode);

                // CRC32 over the UTF-8 bytes of the five values joined without separators,
                // formatted as uppercase hex. DomainService.GetChecksum hashes this together with
                // the base fields to decide whether Update copies anything.
                return string.Format("{0:X}", Crc32.GetStringCRC32(b.ToString(), Encoding.UTF8));
            }
        }

        /// <summary>
        /// Called by UpdateXX method. Defines updating of object additional properties, not
        /// mentioned in ChecksumString
        /// </summary>
        protected override void OnUpdate(IDomainService s)
        {
            // A direct cast, so passing any other service type throws InvalidCastException.
            var other = (AppleVppService)s;

            this.ServiceStatus = other.ServiceStatus;
            this.AutoInstallApps = other.AutoInstallApps;
            this.NotifyDisassociation = other.NotifyDisassociation;
            this.ServiceTokenExpiry = other.ServiceTokenExpiry;
            this.CountryCode = other.CountryCode;
        }

        public override void OnXmlWrite(XmlNode node)
        {
            var doc = node.OwnerDocument;
            XmlHelper.AppendElementInnerText(doc, node, "autoinstallapps", AutoInstallApps.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "notifydisassociation", NotifyDisassociation.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "vppservicestatus", ServiceStatus.ToString());
            // Ticks are stored so the expiry reads back exactly, including its sub-second part.
            XmlHelper.AppendElementInnerText(doc, node, "tokenexpiry", Convert.ToString(ServiceTokenExpiry.Ticks));
            XmlHelper.AppendElementInnerText(doc, node, "countrycode", CountryCode);
        }

        public override void OnXmlRead(XmlNode node)
        {
            this.AutoInstallApps = XmlHelper.GetElementInnerTextAsBool(node, "autoinstallapps", AutoInstallApps);
            this.NotifyDisassociation = XmlHelper.GetElementInnerTextAsBool(node, "notifydisassociation", this.NotifyDisassociation);
            // Enum.Parse throws on text that isn't a VppServiceStatus name, and the exception
            // propagates out of XmlRead. A missing element yields NotConfigured.
            this.ServiceStatus = (VppServiceStatus)Enum.Parse(typeof(VppServiceStatus), XmlHelper.GetElementInnerText(node, "vppservicestatus", VppServiceStatus.NotConfigured.ToString()));
            // A missing element gives 0 ticks, which is DateTime.MinValue.
            this.ServiceTokenExpiry = new DateTime(Convert.ToInt64(XmlHelper.GetElementInnerText(node, "tokenexpiry", "0")));
            this.CountryCode = XmlHelper.GetElementInnerText(node, "countrycode", "");
        }

        #endregion
    }
}
