/*
 * Keeps a list of action flags, each a NotificationAction paired with a bool, that both
 * notifications and notification filters use, and converts that list to and from XML "action"
 * elements. Every instance method locks the list object itself, and subclasses take the same lock
 * before they enumerate or replace the list. Lookups use the first entry found for an action.
 * SetAction updates that entry or appends a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Welronix.Collection;
using Welronix.Xml;

namespace Welronix.Remote.Notifications
{
    [DataContract]
	public abstract class NotificationBase
	{
        [DataMember]
        public List<Pair<NotificationAction, bool>> Actions
        {
            get
            {
                lock (_actions) 
                    return _actions.ToList(); 
            }
            set
            {
                lock (_actions)
                {
                    _actions.Clear();
                    if (value != null)
                        _actions.AddRange(value);
                }
            }
        }
        /// <summary>
        /// Also serves as the lock object for every method here and in the subclasses.
        /// OnDeserializing replaces it.
        /// </summary>
        protected List<Pair<NotificationAction, bool>> _actions = new List<Pair<NotificationAction, bool>>();

        /// <summary>
        /// DataContract deserialization runs neither field initializers nor constructors. Without
        /// this hook the list would be null when the Actions setter locks it.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            _actions = new List<Pair<NotificationAction, bool>>();
        }

        public bool IsActionDefined(NotificationAction a)
        {
            bool set;
            return IsActionDefined(a, out set);
        }

        public bool GetAction(NotificationAction a)
        {
            bool set;
            IsActionDefined(a, out set);
            return set;
        }

        /// <summary>
        /// Returns whether an entry exists for the action. The out value is that entry's flag, or
        /// false when there is none, so callers cannot tell "defined as false" from "undefined"
        /// without the return value.
        /// </summary>
        public bool IsActionDefined(NotificationAction a, out bool set)
        {
            lock (_actions)
            {
                Pair<NotificationAction, bool> p = _actions.Find(p1 => p1.First == a);
                set = p != null && p.Second;
                return p != null;
            }
        }
        /// <summary>
        /// Updates the first matching entry in place or appends a new one, so calling this
        /// repeatedly never adds a duplicate for the same action.
        /// </summary>
        public void SetAction(NotificationAction a, bool set)
        {
            lock (_actions)
            {
                Pair<NotificationAction, bool> p = _actions.Find(p1 => p1.First == a);
                if (p == null)
                    _actions.Add(new Pair<NotificationAction, bool>(a, set));
                else p.Second = set;
            }
        }
        public void ClearActions()
        {
            lock (_actions)
            {
                _actions.Clear();
            }
        }

        /// <summary>
        /// Writes one action element per entry, in list order. Each holds a name child with the
        /// enum name and a set child with bool.ToString(), for example name "Read" and set "True".
        /// This method takes no lock; the callers shown here lock the list before calling it.
        /// </summary>
        public static void WriteActions(List<Pair<NotificationAction, bool>> actions, XmlDocument doc, XmlNode node)
		{
			foreach (Pair<NotificationAction, bool> p in actions)
			{
                XmlNode acNode = XmlHelper.AppendElement(doc, node, "action");
                XmlHelper.AppendElementInnerText(doc, acNode, "name", p.First.ToString());
                XmlHelper.AppendElementInnerText(doc, acNode, "set", p.Second.ToString());
			}
		}

		public static List<Pair<NotificationAction, bool>> ReadActions(XmlNode node)
		{
            List<Pair<NotificationAction, bool>> actions = new List<Pair<NotificationAction, bool>>();

			// read all actions defined:
			XmlNodeList actionDefinitionNodes = node.SelectNodes("action");
			if (actionDefinitionNodes != null)
			{
				foreach (XmlNode actionDefinitionNode in actionDefinitionNodes)
				{
                    // Enum.Parse ignores case but throws on a name that is not a
                    // NotificationAction member, which aborts the whole read. A missing set
                    // element counts as false, and duplicate entries are kept.
                    actions.Add(
                            new Pair<NotificationAction, bool>(
                                (NotificationAction)Enum.Parse(typeof(NotificationAction), 
                                    XmlHelper.GetElementInnerText(actionDefinitionNode, "name"), true),
                                XmlHelper.GetElementInnerTextAsBool(actionDefinitionNode, "set", false)
                                )
                            );
				}
			}
            
            return actions;
		}
	}
}
