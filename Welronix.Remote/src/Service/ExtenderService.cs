/*
 * Holds the extender service's settings: a service user name, a set of Mailbox_ options and a
 * report level, on top of the DomainService base fields. The parameterless constructor fills
 * defaults, including a generated user name and a randomised start after 22:00. The XmlNode
 * constructor relies on the base reader, which ends in OnXmlRead. ChecksumString, OnUpdate,
 * OnXmlWrite and OnXmlRead each handle the same eight properties, so Update copies only when one
 * of them or a base field has changed.
 */
using System;
using Welronix.Xml;
using System.Xml;
using Welronix.Util;
using Welronix.Checksum;

namespace Welronix.Remote.Service
{
    public class ExtenderService : DomainService
    {
        public String ServiceUsername { get; set; }

        public Boolean Mailbox_DeleteDevices { get; set; }
        public Boolean Mailbox_RemoveDuplicatePartnerships { get; set; }
        public int Mailbox_FilterIfNotSynkedForDays { get; set; }
        public int Mailbox_RemoveIfNotSynkedForDays { get; set; }
        public Boolean Mailbox_CreateSyncUser { get; set; }
        public Boolean Mailbox_PartialImeiMatch { get; set; }

        public ExtenderReportLevel ReportLevel { get; set; }

        #region Constructors
        public ExtenderService() : base()
        {                        
            // Produces "remote_service_" plus a lower-cased six-character pin, so each new
            // instance normally gets its own name. Because the name is part of ChecksumString, a
            // differing name alone makes Update copy.
            ServiceUsername = Welronix.Util.StringUtil.Format("remote_service_{0}", PinUtil.CreatePin(6).ToLower()); // remote_service_<random 6 letter pin>
            Mailbox_DeleteDevices = true;
            Mailbox_CreateSyncUser = false;
            Mailbox_PartialImeiMatch = true;
            Mailbox_RemoveDuplicatePartnerships = true;
            Mailbox_FilterIfNotSynkedForDays = 0;
            Mailbox_RemoveIfNotSynkedForDays = 0;

            ReportLevel = ExtenderReportLevel.Normal;

            ScheduleConfig.Interval = 1440; // Interval in minutes 60*24=1440min
            // The hour stays 22, with random minutes and seconds from Welronix.Util.Random.
            ScheduleConfig.StartTime = new TimeSpan(22, Welronix.Util.Random.GetNextInt(0, 59), Welronix.Util.Random.GetNextInt(0, 59)); // Start 10pm and add a little bit to increase load spread
        }

        /// <summary>
        /// Nothing is set here, so OnXmlRead's fallbacks see type defaults. A missing
        /// "partialimeimatch" or "deletedevices" element reads as false, and a missing "username"
        /// reads as null, unlike on a new instance.
        /// </summary>
        public ExtenderService(XmlNode node) : base(node)
        {
            
        }
        #endregion
        #region DomainService impl.
        protected override string ChecksumString
        {
            get
            {
                // Eight values joined by '#'. With constructor defaults, the user name is followed
                // by "#True#True#False#True#0#0#" and then the report level.
                String str = StringUtil.Format("{0}#{1}#{2}#{3}#{4}#{5}#{6}#{7}",
                    ServiceUsername.NotNull(), Mailbox_DeleteDevices.ToString(), Mailbox_RemoveDuplicatePartnerships.ToString(), Mailbox_CreateSyncUser.ToString(), Mailbox_PartialImeiMatch.ToString(), Mailbox_FilterIfNotSynkedForDays, Mailbox_RemoveIfNotSynkedForDays, ReportLevel);
                return str;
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
            var other = s as ExtenderService;
            
            this.ServiceUsername = other.ServiceUsername;

            this.Mailbox_DeleteDevices = other.Mailbox_DeleteDevices;
            this.Mailbox_CreateSyncUser = other.Mailbox_CreateSyncUser;
            this.Mailbox_PartialImeiMatch = other.Mailbox_PartialImeiMatch;
            this.Mailbox_FilterIfNotSynkedForDays = other.Mailbox_FilterIfNotSynkedForDays;
            this.Mailbox_RemoveIfNotSynkedForDays = other.Mailbox_RemoveIfNotSynkedForDays;
            // All eight checksummed properties are copied, the same set ChecksumString covers.
            this.Mailbox_RemoveDuplicatePartnerships = other.Mailbox_RemoveDuplicatePartnerships;

            this.ReportLevel = other.ReportLevel;
        }

        public override DomainServiceType ServiceType
        {
            get { return DomainServiceType.Extender; }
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
                return "The Cloud Extender allows a domain to remotely integrate various services such as ActiveDirectory/LDAP, Exchange, SCEP and RemoteBox.";
            }
        }

        /// <summary>
        /// Unlike DevicePushService, several extender services may exist, and each can be deleted.
        /// </summary>
        public override bool AllowMultiple
        {
            get 
            {
                return true;
            }
        }

        public override void OnXmlWrite(XmlNode node)
        {
            var doc = node.OwnerDocument;

            XmlHelper.AppendElementInnerText(doc, node, "username", ServiceUsername);
            XmlHelper.AppendElementInnerText(doc, node, "deletedevices", Mailbox_DeleteDevices.ToString());

            XmlHelper.AppendElementInnerText(doc, node, "createsyncuser", Mailbox_CreateSyncUser.ToString());

            XmlHelper.AppendElementInnerText(doc, node, "partialimeimatch", Mailbox_PartialImeiMatch.ToString());

            XmlHelper.AppendElementInnerText(doc, node, "removeduplicatepartnerships", Mailbox_RemoveDuplicatePartnerships.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "filterifnotsynkedfordays", Mailbox_FilterIfNotSynkedForDays.ToString());
            XmlHelper.AppendElementInnerText(doc, node, "removeifnotsynkedfordays", Mailbox_RemoveIfNotSynkedForDays.ToString());

            // Stored as the enum's integer value and cast back in OnXmlRead, so the numbering of
            // ExtenderReportLevel members defines what stored values mean.
            XmlHelper.AppendElementInnerText(doc, node, "reportlevel", ((int)ReportLevel).ToString());
        }

        public override void OnXmlRead(XmlNode node)
        {
            // Falls back to the current ServiceUsername, which is null on the XmlNode path.
            this.ServiceUsername = XmlHelper.GetElementInnerText(node, "username", ServiceUsername);

            this.Mailbox_DeleteDevices = XmlHelper.GetElementInnerTextAsBool(node, "deletedevices", Mailbox_DeleteDevices);

            this.Mailbox_CreateSyncUser = XmlHelper.GetElementInnerTextAsBool(node, "createsyncuser", Mailbox_CreateSyncUser);

            this.Mailbox_PartialImeiMatch = XmlHelper.GetElementInnerTextAsBool(node, "partialimeimatch", Mailbox_PartialImeiMatch);

            this.Mailbox_RemoveDuplicatePartnerships = XmlHelper.GetElementInnerTextAsBool(node, "removeduplicatepartnerships", Mailbox_RemoveDuplicatePartnerships);
            this.Mailbox_FilterIfNotSynkedForDays = XmlHelper.GetElementInnerTextAsInt(node, "filterifnotsynkedfordays", Mailbox_FilterIfNotSynkedForDays);
            this.Mailbox_RemoveIfNotSynkedForDays = XmlHelper.GetElementInnerTextAsInt(node, "removeifnotsynkedfordays", Mailbox_RemoveIfNotSynkedForDays);

            // Any integer is cast without a range check, so a stored number with no matching
            // member is kept as it is.
            this.ReportLevel = (ExtenderReportLevel)XmlHelper.GetElementInnerTextAsInt(node, "reportlevel", (int)ReportLevel);
        }
        #endregion
    }
}
