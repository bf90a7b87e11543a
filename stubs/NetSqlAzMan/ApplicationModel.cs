// Part of the stand-in for the NetSqlAzMan library (not served): one application's items, hierarchy,
// authorizations and groups read into memory, and the effective-authorization rule that CheckAccess and
// StorageCache.GetAuthorizedItems share:
//   1. the authorizations on the item and on every item that contains it (recursively),
//   2. valid at the given time,
//   3. whose SID is the user's, one of its group SIDs, or an application group the principal belongs to
//      (basic groups, nested groups recursively; a matching non-member entry excludes; LDAP-query groups
//      need a directory and match nobody here),
//   4. merged: Deny wins, then AllowWithDelegation, then Allow; none gives Neutral.
using System;
using System.Collections.Generic;
using System.Linq;
using NetSqlAzMan.Cache;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
    internal sealed class ApplicationModel
    {
        private class Authorization
        {
            public string Sid;
            public AuthorizationType Type;
            public DateTime? ValidFrom, ValidTo;
        }

        private class Group
        {
            public GroupType Type;
            public List<KeyValuePair<string, bool>> Members = new List<KeyValuePair<string, bool>>();
        }

        internal readonly Dictionary<string, long> ItemIds = new Dictionary<string, long>();
        internal readonly Dictionary<long, ItemType> ItemTypes = new Dictionary<long, ItemType>();
        private readonly Dictionary<long, List<long>> _parents = new Dictionary<long, List<long>>();
        private readonly Dictionary<long, List<Authorization>> _authorizations = new Dictionary<long, List<Authorization>>();
        private readonly Dictionary<string, Group> _groups = new Dictionary<string, Group>();

        internal static DateTime? Date(object ticks)
        {
            return ticks == null ? (DateTime?)null : new DateTime((long)ticks);
        }

        internal static ApplicationModel Load(SqlAzManStorage storage, long applicationId)
        {
            var model = new ApplicationModel();
            foreach (object[] r in storage.Rows("SELECT Id, Name, ItemType FROM Items WHERE ApplicationId = @p0", applicationId))
            {
                model.ItemIds[(string)r[1]] = (long)r[0];
                model.ItemTypes[(long)r[0]] = (ItemType)(long)r[2];
                model._parents[(long)r[0]] = new List<long>();
                model._authorizations[(long)r[0]] = new List<Authorization>();
            }
            foreach (object[] r in storage.Rows("SELECT h.ItemId, h.MemberItemId FROM ItemHierarchy h JOIN Items i ON i.Id = h.ItemId WHERE i.ApplicationId = @p0", applicationId))
                model._parents[(long)r[1]].Add((long)r[0]);
            foreach (object[] r in storage.Rows("SELECT a.ItemId, a.Sid, a.Type, a.ValidFrom, a.ValidTo FROM Authorizations a JOIN Items i ON i.Id = a.ItemId WHERE i.ApplicationId = @p0", applicationId))
                model._authorizations[(long)r[0]].Add(new Authorization { Sid = (string)r[1], Type = (AuthorizationType)(long)r[2], ValidFrom = Date(r[3]), ValidTo = Date(r[4]) });
            foreach (object[] r in storage.Rows("SELECT Sid, GroupType FROM ApplicationGroups WHERE ApplicationId = @p0", applicationId))
                model._groups[(string)r[0]] = new Group { Type = (GroupType)(long)r[1] };
            foreach (object[] r in storage.Rows("SELECT g.Sid, m.Sid, m.IsMember FROM ApplicationGroupMembers m JOIN ApplicationGroups g ON g.Id = m.GroupId WHERE g.ApplicationId = @p0", applicationId))
                model._groups[(string)r[0]].Members.Add(new KeyValuePair<string, bool>((string)r[1], (long)r[2] != 0));
            return model;
        }

        /// <summary>Account name (case-insensitive) → its SID followed by its group SIDs.</summary>
        internal static Dictionary<string, string[]> LoadAccounts(SqlAzManStorage storage)
        {
            return storage.Rows("SELECT Name, Sid, GroupSids FROM Accounts").ToDictionary(r => (string)r[0],
                r => new[] { (string)r[1] }.Concat(((string)r[2]).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray(),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The SIDs a principal acts with: the user SID and group SIDs given, those the account table holds for a
        /// user given by name, and the application groups it belongs to.
        /// </summary>
        internal HashSet<string> PrincipalSids(Dictionary<string, string[]> accounts, string userSidOrName, IEnumerable<string> groupSids)
        {
            var sids = new HashSet<string>(groupSids ?? new string[0]);
            string[] mapped;
            if (userSidOrName != null)
            {
                sids.Add(userSidOrName);
                if (accounts.TryGetValue(userSidOrName, out mapped))
                    sids.UnionWith(mapped);
            }
            var principal = new HashSet<string>(sids);
            sids.UnionWith(_groups.Keys.Where(g => IsMember(g, principal, new HashSet<string>())));
            return sids;
        }

        private bool IsMember(string groupSid, HashSet<string> principal, HashSet<string> visiting)
        {
            Group group;
            if (!_groups.TryGetValue(groupSid, out group) || group.Type != GroupType.Basic || !visiting.Add(groupSid))
                return false;
            Func<KeyValuePair<string, bool>, bool> matches = m => principal.Contains(m.Key) || IsMember(m.Key, principal, new HashSet<string>(visiting));
            return !group.Members.Where(m => !m.Value).Any(matches) && group.Members.Where(m => m.Value).Any(matches);
        }

        internal AuthorizationType Evaluate(long itemId, HashSet<string> sids, DateTime validFor)
        {
            var items = new HashSet<long>();
            var pending = new Stack<long>(new[] { itemId });
            while (pending.Count > 0)
            {
                long id = pending.Pop();
                if (items.Add(id))
                    _parents[id].ForEach(pending.Push);
            }
            List<AuthorizationType> types = items.SelectMany(i => _authorizations[i])
                .Where(a => (a.ValidFrom == null || a.ValidFrom <= validFor) && (a.ValidTo == null || a.ValidTo >= validFor) && sids.Contains(a.Sid))
                .Select(a => a.Type).ToList();
            foreach (AuthorizationType type in new[] { AuthorizationType.Deny, AuthorizationType.AllowWithDelegation, AuthorizationType.Allow })
            {
                if (types.Contains(type))
                    return type;
            }
            return AuthorizationType.Neutral;
        }

        /// <summary>Each item of the application with the effective authorization of the SIDs on it.</summary>
        internal AuthorizedItem[] AuthorizedItems(HashSet<string> sids, DateTime validFor)
        {
            return ItemIds.OrderBy(i => i.Key).Select(i => new AuthorizedItem
            {
                Name = i.Key,
                Type = ItemTypes[i.Value],
                Authorization = Evaluate(i.Value, sids, validFor),
                Attributes = new List<KeyValuePair<string, string>>()
            }).ToArray();
        }
    }
}
