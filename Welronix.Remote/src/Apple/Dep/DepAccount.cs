/*
 * Holds a DEP account description parsed from a JSON object and stores it in XML as the original
 * JSON text. The JSON constructor fills each property from its snake_case key and keeps the
 * unparsed string in Raw. XmlWrite persists only Raw. XmlRead parses the element text into a
 * temporary instance and copies its properties back, so each XML round trip parses the JSON again.
 */
using Newtonsoft.Json.Linq;
using Welronix.Xml;
using System;
using System.Xml;

namespace Welronix.Remote.Apple.Dep
{
    public sealed class DepAccount : IXmlReadWrite
    {
        /// <summary>
        /// Element name written by XmlWrite and compared by XmlRead; changing it makes previously
        /// written elements fail the XmlRead name check.
        /// </summary>
        public const string XMLNODENAME = "depaccount";

        public string ServerName { get; private set; }
        public string ServerUuid { get; private set; }
        public string AdminId { get; private set; }
        public string FacilitatorId { get; private set; }
        public string OrganizationName { get; private set; }
        public string OrganizationEmail { get; private set; }
        public string OrganizationPhone { get; private set; }
        public string OrganizationAddress { get; private set; }
        public string OrganizationId { get; private set; }
        public string OrganizationIdHash { get; private set; }
        public string OrganizationVersion { get; private set; }
        public DepOrganizationType OrganizationType { get; private set; }
        /// <summary>
        /// The unparsed JSON given to the constructor; it is the only value XmlWrite persists, so
        /// every other property is rebuilt from it on read.
        /// </summary>
        public string Raw { get; private set; }

        /// <summary>
        /// Leaves every property at its default; because the setters are private, such an instance
        /// gets data only through a successful XmlRead.
        /// </summary>
        public DepAccount()
        {
        }

        public DepAccount(string json)
        {
            Raw = json;
            // JObject.Parse throws on malformed JSON or a non-object root, so the constructor
            // fails outright rather than returning a partly filled account.
            JObject jsonObject = JObject.Parse(json);
            // Every key below is optional, and a missing key leaves its property null; this one
            // token variable is reused for each lookup through the assignment inside each
            // condition.
            JToken jsonToken;
            if ((jsonToken = jsonObject["server_name"]) != null)
            {
                ServerName = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["server_uuid"]) != null)
            {
                ServerUuid = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["admin_id"]) != null)
            {
                AdminId = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["facilitator_id"]) != null)
            {
                FacilitatorId = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["org_name"]) != null)
            {
                OrganizationName = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["org_email"]) != null)
            {
                OrganizationEmail = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["org_phone"]) != null)
            {
                OrganizationPhone = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["org_address"]) != null)
            {
                OrganizationAddress = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["org_id"]) != null)
            {
                OrganizationId = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["org_id_hash"]) != null)
            {
                OrganizationIdHash = (string)jsonToken;
            }
            if ((jsonToken = jsonObject["org_version"]) != null)
            {
                OrganizationVersion = (string)jsonToken;
            }
            // Example: "edu" maps to Education, "org" to Organization, and any other string, such
            // as "gov" or "EDU" (the match is case-sensitive), maps to Unknown; when the key is
            // absent the property keeps the enum's default value.
            if ((jsonToken = jsonObject["org_type"]) != null)
            {
                switch ((string)jsonToken)
                {
                    case "org":
                        OrganizationType = DepOrganizationType.Organization;
                        break;
                    case "edu":
                        OrganizationType = DepOrganizationType.Education;
                        break;
                    default:
                        OrganizationType = DepOrganizationType.Unknown;
                        break;
                }
            }
        }

        public string XmlNodeName
        {
            get { return XMLNODENAME; }
        }

        /// <summary>
        /// Emits a depaccount element whose text is the raw JSON; wt is never consulted, so every
        /// write type produces the same element.
        /// </summary>
        public XmlNode XmlWrite(XmlDocument doc, XmlWriteType wt)
        {
            XmlElement account = doc.CreateElement(XMLNODENAME);
            account.AppendChild(doc.CreateTextNode(Raw));
            return account;
        }

        /// <summary>
        /// Returns false and leaves this instance untouched when the node name differs from
        /// XMLNODENAME by an exact, case-sensitive comparison; on a match, malformed element text
        /// throws from the JSON constructor instead of returning false.
        /// </summary>
        public bool XmlRead(XmlNode node)
        {
            if (node.Name.Equals(XMLNODENAME))
            {
                // Parsing into a temporary instance reuses the constructor's key mapping; copying
                // every property back, Raw included, means no value from an earlier read survives,
                // and keys missing from the new JSON become null.
                DepAccount account = new DepAccount(node.InnerText);
                ServerName = account.ServerName;
                ServerUuid = account.ServerUuid;
                AdminId = account.AdminId;
                FacilitatorId = account.FacilitatorId;
                OrganizationName = account.OrganizationName;
                OrganizationEmail = account.OrganizationEmail;
                OrganizationPhone = account.OrganizationPhone;
                OrganizationAddress = account.OrganizationAddress;
                OrganizationId = account.OrganizationId;
                OrganizationIdHash = account.OrganizationIdHash;
                OrganizationVersion = account.OrganizationVersion;
                OrganizationType = account.OrganizationType;
                Raw = account.Raw;
                return true;
            }
            return false;
        }
    }
}
