/*
 * Holds one scheduled report subscription and converts it to and from an XML element. A
 * subscription records which report to run, its render format, its period and delivery, and the
 * user, group and email lists it is sent to. The value constructor gives a new subscription a
 * fresh GUID id. The XmlNode constructor fills every field through XmlRead and throws when that
 * returns false. XmlWrite with the user write type emits only identity and format, while any other
 * write type also emits the schedule, the delivery and a distribution block, which XmlRead reads
 * back. Clone depends on that full round trip through the storage write type.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Welronix.Xml;
using Welronix.Util;

namespace Welronix.Remote.Reporting
{
    /// <summary>
    /// Represents scheduled report as per user specification.
    /// </summary>
    public class WelronixReportSubscription : ExecUtil, ICloneable
    {
        #region global-variables

        /// <summary>
        /// Returned by XmlNodeName, the element name the base class XML handling works with.
        /// </summary>
        public static string XMLNODENAME = "reportsubscription";

        private string id;
        private string domain;      // domain under which report is created
        private string reportName = String.Empty;
        private string name = String.Empty;
        private ReportRenderFormat format;
        private bool periodical;
        private int daysPeriod;
        /// <summary>
        /// Starts at 1, so a subscription from the value constructor has a one-month period and
        /// zero days until set, and XmlRead keeps 1 when the node has no periodmonths attribute.
        /// </summary>
        private int monthsPeriod = 1;
        private bool enableUserList;    // flag to indicate whether userlist is valid
        private bool enableGroupList;   // flag to indicate whether grouplist is valid
        private bool enableEmailList;   // flag to indicate whether emailList is valid
        private ReportSubscriptionDelivery delivery;
        
        /// <summary>
        /// Each list starts empty and is exposed directly by its property, so callers edit the live
        /// list. The Enable flags are stored apart and are never derived from whether a list has
        /// entries.
        /// </summary>
        private List<string> userList = new List<string>();     
        private List<string> groupList = new List<string>();
        private List<string> emailList = new List<string>();
        #endregion

        public WelronixReportSubscription(string domain, string reportName, ReportRenderFormat format, bool periodical)
        {
            // Each subscription built this way gets a distinct id, while name stays empty and
            // delivery keeps the enum default until set.
            this.id = StringUtil.GuidToString(System.Guid.NewGuid());
            this.domain = domain;
            this.reportName = reportName;
            this.format = format;
            this.periodical = periodical;
        }

        public WelronixReportSubscription(XmlNode node)
        {
            // XmlRead appends to the lists created by the field initializers, so here they hold
            // exactly the node's entries.
            if (!XmlRead(node))
            {
                throw new Exception("Failed to read XmlNode!");
            }
        }
        
    
        public override string ToString()
        {
            return String.Format("{0}({1}[{2}]({3})", reportName, format.ToString(), id, domain);
        }

        #region properties

        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        public bool EnableUserList
        {
            get { return enableUserList; }
            set { enableUserList = value; }
        }

        public bool EnableGroupList
        {
            get { return enableGroupList; }
            set { enableGroupList = value; }
        }

        public bool EnableEmailList
        {
            get { return enableEmailList; }
            set { enableEmailList = value; }
        }

        /// <summary>
        /// The setter replaces the list reference, so a null assigned here makes a later non-user
        /// XmlWrite throw when it enumerates the list; the same holds for GroupList and EmailList.
        /// </summary>
        public List<string> UserList
        {
            get { return userList; }
            set { userList = value; }
        }

        public List<string> GroupList
        {
            get { return groupList; }
            set { groupList = value; }
        }

        public List<string> EmailList
        {
            get { return emailList; }
            set { emailList = value; }
        }

        public string Name
    	{
    		get
    		{
    			return this.name;
    		}
    		set
    		{
    			this.name = value;
    		}
    	}

        public string ReportName
        {
            get { return reportName; }
            set { reportName = value; }
        }

        public ReportSubscriptionDelivery Delivery
        {
            get { return delivery; }
            set { delivery = value; }
        }

        public ReportRenderFormat Format
    	{
    		get
    		{
    			return this.format;
    		}
    		set
    		{
    			this.format = value;
    		}
    	}

        public bool Periodical
    	{
    		get
    		{
    			return this.periodical;
    		}
    		set
    		{
    			this.periodical = value;
    		}
    	}

        public int PeriodDays
    	{
    		get
    		{
    			return this.daysPeriod;
    		}
    		set
    		{
    			this.daysPeriod = value;
    		}
    	}

        public int PeriodMonths
    	{
    		get
    		{
    			return this.monthsPeriod;
    		}
    		set
    		{
    			this.monthsPeriod = value;
    		}
    	}

        #endregion

        #region IXmlReadWrite Members
        public override string XmlNodeName
        {
            get
            {
                return XMLNODENAME;
            }
        }

        public override XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlNode node = base.XmlWrite(doc, wt);

            // att
            XmlHelper.AppendAttribute(doc, node, "id", this.id);
            // These identity attributes and the format are written for every write type.
            XmlHelper.AppendAttribute(doc, node, "domain", this.domain);
            XmlHelper.AppendAttribute(doc, node, "name", this.name);
            XmlHelper.AppendAttribute(doc, node, "reportname", this.reportName);
            XmlHelper.AppendAttribute(doc, node, "format", this.format.ToString());

            // The user write type stops here, so a node written for users carries no schedule,
            // delivery or distribution.
            if (wt != XmlWriteType.user)
            {
                XmlHelper.AppendAttribute(doc, node, "periodical", this.periodical.ToString());
                XmlHelper.AppendAttribute(doc, node, "perioddays", this.daysPeriod.ToString());
                XmlHelper.AppendAttribute(doc, node, "periodmonths", this.monthsPeriod.ToString());
                XmlHelper.AppendAttribute(doc, node, "delivery", this.delivery.ToString());

                // The distribution element holds the three enable flags and one CDATA child per
                // entry, users first, then groups, then emails, each in list order. For example,
                // userList ["ann", "bob"] and groupList ["ops"] give user, user, group children.
                XmlElement distributionnode = XmlHelper.AppendElement(doc, node, "distribution");
                XmlHelper.AppendAttribute(doc, distributionnode, "enableusers", this.enableUserList.ToString());
                XmlHelper.AppendAttribute(doc, distributionnode, "enablegroups", this.enableGroupList.ToString());
                XmlHelper.AppendAttribute(doc, distributionnode, "enableemail", this.enableEmailList.ToString());
                foreach (string username in this.userList)
                {
                    XmlHelper.AppendElementCDATA(doc, distributionnode, "user", username);
                }
                foreach (string groupname in this.groupList)
                {
                    XmlHelper.AppendElementCDATA(doc, distributionnode, "group", groupname);
                }
                foreach (string email in this.emailList)
                {
                    XmlHelper.AppendElementCDATA(doc, distributionnode, "email", email);
                }
            }

            return node;
        }

        public override bool XmlRead(XmlNode node)
        {
            if (base.XmlRead(node))
            {
                // att
                this.id = XmlHelper.GetAttribute(node, "id");
                this.domain = XmlHelper.GetAttribute(node, "domain");
                this.reportName = XmlHelper.GetAttribute(node, "reportname");
                this.name = XmlHelper.GetAttribute(node, "name");
                // Without a format attribute the value is "HTML". Enum.Parse is case-sensitive
                // here and throws on an unknown name, which escapes through the XmlNode
                // constructor.
                this.format = (ReportRenderFormat)Enum.Parse(typeof(ReportRenderFormat), XmlHelper.GetAttribute(node, "format", "HTML"));
                // Passing the current field as the default keeps the existing value when the
                // attribute is absent, as it is in a user-type node. On a fresh instance that
                // leaves false, 0 and 1.
                this.periodical = XmlHelper.GetAttributeAsBool(node, "periodical", this.periodical);
                this.daysPeriod = XmlHelper.GetAttributeAsInt(node, "perioddays", this.daysPeriod);
                this.monthsPeriod = XmlHelper.GetAttributeAsInt(node, "periodmonths", this.monthsPeriod);
                // Delivery falls back to None by name, and an unknown name throws just as for
                // format.
                this.delivery = (ReportSubscriptionDelivery)Enum.Parse(typeof(ReportSubscriptionDelivery), XmlHelper.GetAttribute(node, "delivery", ReportSubscriptionDelivery.None.ToString()));

                // The relative XPath matches only a direct child named distribution; when there is
                // none, the enable flags and lists keep whatever they held.
                XmlNode distributionnode = node.SelectSingleNode("distribution");
                if (distributionnode != null)
                {
                    this.enableUserList = XmlHelper.GetAttributeAsBool(distributionnode, "enableusers", false);
                    this.enableGroupList = XmlHelper.GetAttributeAsBool(distributionnode, "enablegroups", false);
                    this.enableEmailList = XmlHelper.GetAttributeAsBool(distributionnode, "enableemail", false);
                    // Children are matched by exact, case-sensitive name, and any other element is
                    // ignored. Entries are appended, so duplicates in the XML stay duplicated.
                    foreach (XmlNode childustnode in distributionnode.ChildNodes)
                    {
                        if (childustnode.Name.Equals("user"))
                        {
                            this.userList.Add(childustnode.InnerText);
                        }
                        else if (childustnode.Name.Equals("group"))
                        {
                            this.groupList.Add(childustnode.InnerText);
                        }
                        else if (childustnode.Name.Equals("email"))
                        {
                            this.emailList.Add(childustnode.InnerText);
                        }
                    }
                }
                // Reports success even when no distribution element was present.
                return true;
            }
            return false;
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // Writes the full storage form into a throwaway document and parses it back, so the
            // clone has the same id and new list instances with equal entries. Only what XmlWrite
            // emits and XmlRead reads survives this copy.
            return new WelronixReportSubscription(XmlWrite(new XmlDocument(), XmlWriteType.storage));
        }

        #endregion
    }
}
