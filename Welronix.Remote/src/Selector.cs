/*
 * Parses an XML selector of role elements, each with include and exclude action lists of field
 * tests, and decides which roles a user enters or is kept out of. A field tests a named metadata
 * value or the user's name with equal, notequal, contains or startswith, using the string's own
 * Equals, Contains and StartsWith. A role's list matches when any one of its fields matches.
 * Select checks every role and puts a role among the excluded when any exclude field matches, even
 * if includes match too, and otherwise among the included when any include field matches.
 */
using System.Collections.Generic;
using System.Xml;

using Welronix.Log;
using Welronix.Xml;
using Welronix.Remote.User;

namespace Welronix.Remote
{
    /// <summary>
    /// Built from a field element: the name, type and match attributes pick what to test and how,
    /// and the inner text is the value compared.
    /// </summary>
    class SelectionField
    {
        private string name;
        private string value;
        private SelectorMatchType type;
        private SelectorMatchTest match;

        public static string XMLNODENAME = "field";

        public SelectionField(XmlNode node)
        {
            XmlRead(node);
        }

        /// <summary>
        /// Metadata fields look up the value under the field's name, and a missing Metadata or
        /// value gives false. User fields compare only when the name is "name" (any case); every
        /// other name or type gives false.
        /// </summary>
        public bool Match(User.User user)
        {
            var ret = false;
            if (type == SelectorMatchType.metadata)
            {
                if (user.Metadata != null)
                {
                    var metaval = user.Metadata.GetValue(name);
                    if (metaval != null)
                        ret = MatchValue(match, metaval, value);
                }
            }
            else if ((type == SelectorMatchType.user) && name.Equals("name", System.StringComparison.CurrentCultureIgnoreCase))
                ret = MatchValue(match, user.Name, value);

            return ret;
        }

        private bool MatchValue(SelectorMatchTest t, string val, string test)
        {
            // val is the user's value and test the configured text; startswith "adm" matches a
            // user named "admin", while equal "Admin" does not, since Equals compares
            // case-sensitively.
            if (((t == SelectorMatchTest.equal) && (val.Equals(test))) ||
                ((t == SelectorMatchTest.notequal) && (!val.Equals(test))) ||
                 ((t == SelectorMatchTest.contains) && (val.Contains(test))) ||
                 ((t == SelectorMatchTest.startswith) && (val.StartsWith(test)))
                )
            {
                return true;
            }
            return false;
        }


        #region RemoteObject Members

        // Xml Members

        public bool XmlRead(XmlNode node)
        {
            // The element name is compared after ToLower; Enum.Parse on type and match throws on
            // text that is no member name. For any other element it returns false and leaves the
            // fields unset.
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                name = XmlHelper.GetAttribute(node, "name");
                type = (SelectorMatchType)System.Enum.Parse(typeof(SelectorMatchType), XmlHelper.GetAttribute(node, "type"));
                match = (SelectorMatchTest)System.Enum.Parse(typeof(SelectorMatchTest), XmlHelper.GetAttribute(node, "match"));
                value = node.InnerText;

                return true;
            }
            return false;
        }

        #endregion
    }

    /// <summary>
    /// Built from a role element; its name is what Select reports when the role matches.
    /// </summary>
    class RoleSelectorEntry : ISelectorEntry
    {
        private string name;
        private List<SelectionField> includeList = new List<SelectionField>();
        private List<SelectionField> excludeList = new List<SelectionField>();

        public static string XMLNODENAME = "role";

        public RoleSelectorEntry(XmlNode node)
        {
            XmlRead(node);
        }

        public string Name
        {
            get { return name; }
        }

        public bool MatchInclude(User.User user)
        {
            return Match(user, includeList);
        }

        public bool MatchExclude(User.User user)
        {
            return Match(user, excludeList);
        }

        /// <summary>
        /// True as soon as one field matches; an empty list gives false.
        /// </summary>
        private bool Match(User.User user, List<SelectionField> list)
        {
            var ret = false;
            
            foreach (var sl in list)
            {
                if (sl.Match(user))
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        #region RemoteObject Members

        // XML Members

        public bool XmlRead(XmlNode node)
        {
            // Action names are matched in any case, and each include or exclude action adds to the
            // same list, so several of one kind merge; other children and actions are skipped.
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                name = XmlHelper.GetAttribute(node, "name");
                if (node.HasChildNodes)
                {
                    foreach (XmlNode n in node.ChildNodes)
                    {
                        if (n.Name.Equals("action", System.StringComparison.CurrentCultureIgnoreCase))
                        {
                            var aname = XmlHelper.GetAttribute(n, "name");
                            if (aname.Equals("include", System.StringComparison.CurrentCultureIgnoreCase))
                            {
                                AddFields(n, includeList);
                            }
                            else if (aname.Equals("exclude", System.StringComparison.CurrentCultureIgnoreCase))
                            {
                                AddFields(n, excludeList);
                            }
                        }

                    }
                }
                return true;
            }
            return false;
        }
        
        private void AddFields(XmlNode node, List<SelectionField> list)
        {
            if (node.HasChildNodes)
            {
                foreach (XmlNode t in node.ChildNodes)
                {
                    // This compares case-sensitively, so only children named exactly "field"
                    // become fields.
                    if (t.Name.Equals(SelectionField.XMLNODENAME))
                    {
                        list.Add(new SelectionField(t));
                    }
                }
            }
        }

        #endregion
    }

    public class Selector
    {
        private List<ISelectorEntry> entries = new List<ISelectorEntry>();

        public static string XMLNODENAME = "selector";

        public Selector(XmlNode node)
        {
            XmlRead(node);
        }

        /// <summary>
        /// Returns true when at least one role went into either list; a list that got no role is
        /// left null, not empty. A role whose include and exclude both match goes into exRoles
        /// only.
        /// </summary>
        public bool Select(User.User user, out List<string> inRoles, out List<string> exRoles)
        {
            var ret = false;
            inRoles = null;
            exRoles = null;

            foreach (var e in entries)
            {
                var include = e.MatchInclude(user);
                // Both lists are tested for every role; exclude wins over include.
                var exclude = e.MatchExclude(user);

                if (exclude)
                {
                    if (exRoles == null)
                        exRoles = new List<string>();

                    exRoles.Add(e.Name);
                    ret = true;
                }
                else if (include)
                {
                    if (inRoles == null)
                        inRoles = new List<string>();

                    inRoles.Add(e.Name);
                    ret = true;
                }
            }


            return ret;
        }

        #region RemoteObject Members

        // XML Members


        public bool XmlRead(XmlNode node)
        {
            var ret = false;
            if (node.Name.ToLower().Equals(XMLNODENAME))
            {
                foreach (XmlNode n in node.ChildNodes)
                {
                    // Only children named exactly "role" are read; the method returns true for a
                    // selector element even when it has no roles.
                    if (n.Name.Equals(RoleSelectorEntry.XMLNODENAME))
                    {
                        entries.Add(new RoleSelectorEntry(n));
                    }
                }
                ret = true;
            }

            return ret;
        }

        #endregion
    }
}
