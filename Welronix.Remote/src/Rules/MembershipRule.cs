/*
 * A user rule that yields its configured action depending on whether a user belongs to a named
 * group. Process takes a directory node, reads the user's memberships from the "ad_membership"
 * metadata value, and decides using the Match flag. The base Rule supplies the name and the XML
 * element, and this class adds the membership, match, action and action value.
 */
using System;
using System.Xml;
using System.Data;

using Welronix.Util;
using Welronix.Xml;
using Welronix.Remote.User;

namespace Welronix.Remote.Rules
{
    public class MembershipRule : Rule
    {
        private string membership;
        private UserRuleAction action;
        private string actionValue;
        /// <summary>
        /// Defaults to true, the same default XmlRead uses when the "match" attribute is missing.
        /// </summary>
        private bool match = true;

        public MembershipRule() : base() { }

        public MembershipRule(XmlNode node)
        {
            if (!XmlRead(node))
                throw new Exception("Failed to read XmlNode!");
        }

        public override RuleType RuleType { get { return RuleType.Membership; } }
        public override EntityType EntityType { get { return EntityType.User; } }

        public string Membership
        {
            get { return membership; }
            set { membership = value; }
        }

        /// <summary>
        /// True=Look for match. False=match nothing equal.
        /// </summary>
        public bool Match
        {
            get { return match; }
            set { match = value; }
        }

        public UserRuleAction Action
        {
            get { return action; }
            set { action = value; }
        }

        public override string ActionValue
        {
            get { return actionValue; }
            set { actionValue = value; }
        }

        public UserRuleAction Process(IDirectoryNode node)
        {
            if (node.EntityType == EntityType.User)
            {
                User.User user = node as User.User;
                if (StringUtil.HasContent(membership))
                {
                    // The stored value is a '#'-separated list: "Staff#Admins" gives ["Staff",
                    // "Admins"]. A missing value yields the empty string and so a one-element
                    // array holding "".
                    string[] memberships = user.Metadata.GetValue("ad_membership", "").Split('#');
                    if (memberships != null && memberships.Length > 0)
                    {
                        return Process(memberships);
                    }
                }
            }

            return UserRuleAction.None;
        }

        public UserRuleAction Process(string[] usermemberships)
        {
            if (StringUtil.HasContent(membership) && (usermemberships != null) && (usermemberships.Length>0))
            {
                bool isMemberOf = StringUtil.IsInList(membership, usermemberships, true);
                // With Match=true the action is returned only for a member, with Match=false only
                // for a non-member. For membership "Admins" and memberships ["Staff"], Match=false
                // returns the action and Match=true returns None.
                if (match && isMemberOf || !match && !isMemberOf)
                {
                    return action;
                }
            }

            // None also covers an empty membership setting or an empty or null membership array,
            // whatever Match says.
            return UserRuleAction.None;
        }


        public override XmlNode XmlWrite(XmlDocument doc, Welronix.Xml.XmlWriteType wt)
        {
            XmlNode xml = base.XmlWrite(doc, wt);

            // The membership goes in a child element's inner text and the other values go in
            // attributes; null strings pass through StringUtil.NotNull first.
            XmlHelper.AppendElementInnerText(doc, xml, "membership", StringUtil.NotNull(membership));
            XmlHelper.AppendAttribute(doc, xml, "match", match.ToString());
            XmlHelper.AppendAttribute(doc, xml, "action", action.ToString());
            XmlHelper.AppendAttribute(doc, xml, "actionvalue", StringUtil.NotNull(actionValue));

            return xml;
        }

        public override bool XmlRead(XmlNode node)
        {
            // Fields are read only once the base accepts the node, so a node not named "rule"
            // returns false and leaves them unchanged.
            if (base.XmlRead(node))
            {
                membership = XmlHelper.GetElementInnerText(node, "membership", "");
                match = XmlHelper.GetAttributeAsBool(node, "match", true);
                action = (UserRuleAction)Enum.Parse(typeof(UserRuleAction),
                    XmlHelper.GetAttribute(node, "action", UserRuleAction.None.ToString()));
                actionValue = XmlHelper.GetAttribute(node, "actionvalue", "");
                return true;
            }
            return false;
        }

    }


}
