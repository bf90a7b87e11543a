// Stand-in for the store, application, application group, group member, item and authorization objects
// of the NetSqlAzMan library (not served). Each reads and writes its rows through the storage it came
// from, so a collection read after a write (Items after CreateItem, Rename or Delete) shows the write.
using System;
using System.Collections.Generic;
using System.Linq;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
    internal class SqlAzManStore : IAzManStore
    {
        private readonly SqlAzManStorage _storage;
        internal readonly long Id;

        internal SqlAzManStore(SqlAzManStorage storage, long id, string name)
        {
            _storage = storage;
            Id = id;
            Name = name;
        }

        public string Name { get; private set; }

        public Dictionary<string, IAzManApplication> Applications
        {
            get
            {
                return _storage.Rows("SELECT Id, Name FROM Applications WHERE StoreId = @p0", Id)
                    .ToDictionary(r => (string)r[1], r => (IAzManApplication)new SqlAzManApplication(_storage, (long)r[0], (string)r[1]));
            }
        }

        public IAzManApplication GetApplication(string applicationName)
        {
            return Applications[applicationName];
        }

        public IAzManApplication CreateApplication(string applicationName, string description)
        {
            _storage.Execute("INSERT INTO Applications (StoreId, Name, Description) VALUES (@p0, @p1, @p2)", Id, applicationName, description);
            return GetApplication(applicationName);
        }

        public void Dispose()
        {
        }
    }

    internal class SqlAzManApplication : IAzManApplication
    {
        private const string GroupColumns = "SELECT Id, Sid, Name, GroupType FROM ApplicationGroups WHERE ApplicationId = @p0";
        private readonly SqlAzManStorage _storage;
        internal readonly long Id;

        internal SqlAzManApplication(SqlAzManStorage storage, long id, string name)
        {
            _storage = storage;
            Id = id;
            Name = name;
        }

        public string Name { get; private set; }

        public Dictionary<string, IAzManItem> Items
        {
            get { return GetItems().ToDictionary(i => i.Name); }
        }

        public IAzManItem CreateItem(string name, string description, ItemType type)
        {
            long id = _storage.Insert("INSERT INTO Items (ApplicationId, Name, Description, ItemType) VALUES (@p0, @p1, @p2, @p3)",
                Id, name, description, (int)type);
            return new SqlAzManItem(_storage, id, name, type);
        }

        public IAzManItem[] GetItems()
        {
            return _storage.Rows("SELECT Id, Name, ItemType FROM Items WHERE ApplicationId = @p0 ORDER BY Name", Id)
                .Select(r => (IAzManItem)new SqlAzManItem(_storage, (long)r[0], (string)r[1], (ItemType)(long)r[2])).ToArray();
        }

        public IAzManItem[] GetItems(ItemType type)
        {
            return GetItems().Where(i => i.ItemType == type).ToArray();
        }

        public IAzManApplicationGroup[] GetApplicationGroups()
        {
            return Groups(GroupColumns + " ORDER BY Name", Id);
        }

        public IAzManApplicationGroup GetApplicationGroup(string name)
        {
            return Single(Groups(GroupColumns + " AND Name = @p1", Id, name), name);
        }

        public IAzManApplicationGroup GetApplicationGroup(IAzManSid sid)
        {
            return Single(Groups(GroupColumns + " AND Sid = @p1", Id, sid.StringValue), sid.StringValue);
        }

        public IAzManApplicationGroup CreateApplicationGroup(IAzManSid sid, string name, string description, string ldapQuery, GroupType groupType)
        {
            long id = _storage.Insert("INSERT INTO ApplicationGroups (ApplicationId, Sid, Name, Description, LdapQuery, GroupType) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                Id, sid.StringValue, name, description, ldapQuery, (int)groupType);
            return new SqlAzManApplicationGroup(_storage, id, SqlAzManSID.Parse(sid.StringValue), name, groupType);
        }

        private IAzManApplicationGroup[] Groups(string sql, params object[] values)
        {
            return _storage.Rows(sql, values).Select(r => (IAzManApplicationGroup)new SqlAzManApplicationGroup(
                _storage, (long)r[0], SqlAzManSID.Parse((string)r[1]), (string)r[2], (GroupType)(long)r[3])).ToArray();
        }

        private static IAzManApplicationGroup Single(IAzManApplicationGroup[] groups, string key)
        {
            if (groups.Length == 0)
                throw new KeyNotFoundException("Application group not found: " + key);
            return groups[0];
        }

        public void Dispose()
        {
        }
    }

    internal class SqlAzManApplicationGroup : IAzManApplicationGroup
    {
        private readonly SqlAzManStorage _storage;
        private readonly long _id;

        internal SqlAzManApplicationGroup(SqlAzManStorage storage, long id, SqlAzManSID sid, string name, GroupType groupType)
        {
            _storage = storage;
            _id = id;
            SID = sid;
            Name = name;
            GroupType = groupType;
        }

        public string Name { get; private set; }
        public IAzManSid SID { get; private set; }
        public GroupType GroupType { get; private set; }

        public void Rename(string newName)
        {
            _storage.Execute("UPDATE ApplicationGroups SET Name = @p0 WHERE Id = @p1", newName, _id);
            Name = newName;
        }

        /// <summary>Deletes the group, its members, and every membership and authorization that names its SID.</summary>
        public void Delete()
        {
            _storage.Execute("DELETE FROM ApplicationGroupMembers WHERE Sid = @p0", SID.StringValue);
            _storage.Execute("DELETE FROM Authorizations WHERE Sid = @p0", SID.StringValue);
            _storage.Execute("DELETE FROM ApplicationGroups WHERE Id = @p0", _id);
        }

        public IAzManApplicationGroupMember[] GetApplicationGroupAllMembers()
        {
            return _storage.Rows("SELECT Id, Sid, WhereDefined, IsMember FROM ApplicationGroupMembers WHERE GroupId = @p0", _id)
                .Select(r => (IAzManApplicationGroupMember)new SqlAzManApplicationGroupMember(
                    _storage, (long)r[0], SqlAzManSID.Parse((string)r[1]), (WhereDefined)(long)r[2], (long)r[3] != 0)).ToArray();
        }

        public Dictionary<IAzManSid, IAzManApplicationGroupMember> Members
        {
            get { return GetApplicationGroupAllMembers().ToDictionary(m => m.SID); }
        }

        public IAzManApplicationGroupMember CreateApplicationGroupMember(IAzManSid sid, WhereDefined whereDefined, bool isMember)
        {
            long id = _storage.Insert("INSERT INTO ApplicationGroupMembers (GroupId, Sid, WhereDefined, IsMember) VALUES (@p0, @p1, @p2, @p3)",
                _id, sid.StringValue, (int)whereDefined, isMember ? 1 : 0);
            return new SqlAzManApplicationGroupMember(_storage, id, SqlAzManSID.Parse(sid.StringValue), whereDefined, isMember);
        }
    }

    internal class SqlAzManApplicationGroupMember : IAzManApplicationGroupMember
    {
        private readonly SqlAzManStorage _storage;
        private readonly long _id;

        internal SqlAzManApplicationGroupMember(SqlAzManStorage storage, long id, SqlAzManSID sid, WhereDefined whereDefined, bool isMember)
        {
            _storage = storage;
            _id = id;
            SID = sid;
            WhereDefined = whereDefined;
            IsMember = isMember;
        }

        public IAzManSid SID { get; private set; }
        public WhereDefined WhereDefined { get; private set; }
        public bool IsMember { get; private set; }

        public void Delete()
        {
            _storage.Execute("DELETE FROM ApplicationGroupMembers WHERE Id = @p0", _id);
        }
    }

    internal class SqlAzManItem : IAzManItem
    {
        private readonly SqlAzManStorage _storage;
        internal readonly long Id;

        internal SqlAzManItem(SqlAzManStorage storage, long id, string name, ItemType itemType)
        {
            _storage = storage;
            Id = id;
            Name = name;
            ItemType = itemType;
        }

        public string Name { get; private set; }
        public ItemType ItemType { get; private set; }

        public Dictionary<string, IAzManItem> Members
        {
            get
            {
                return _storage.Rows("SELECT i.Id, i.Name, i.ItemType FROM ItemHierarchy h JOIN Items i ON i.Id = h.MemberItemId WHERE h.ItemId = @p0", Id)
                    .ToDictionary(r => (string)r[1], r => (IAzManItem)new SqlAzManItem(_storage, (long)r[0], (string)r[1], (ItemType)(long)r[2]));
            }
        }

        public void AddMember(IAzManItem member)
        {
            _storage.Execute("INSERT INTO ItemHierarchy (ItemId, MemberItemId) VALUES (@p0, @p1)", Id, ((SqlAzManItem)member).Id);
        }

        public void Rename(string newName)
        {
            _storage.Execute("UPDATE Items SET Name = @p0 WHERE Id = @p1", newName, Id);
            Name = newName;
        }

        /// <summary>Deletes the item; its authorizations and hierarchy rows go with it (foreign keys).</summary>
        public void Delete()
        {
            _storage.Execute("DELETE FROM Items WHERE Id = @p0", Id);
        }

        public IAzManAuthorization[] GetAuthorizations()
        {
            return _storage.Rows("SELECT Id, Sid, SidWhere, Type FROM Authorizations WHERE ItemId = @p0", Id)
                .Select(r => (IAzManAuthorization)new SqlAzManAuthorization(_storage, (long)r[0], SqlAzManSID.Parse((string)r[1]),
                    (WhereDefined)(long)r[2], (AuthorizationType)(long)r[3]))
                .ToArray();
        }

        public IAzManAuthorization CreateAuthorization(IAzManSid owner, WhereDefined ownerSidWhereDefined, IAzManSid sid,
            WhereDefined sidWhereDefined, AuthorizationType authorizationType, DateTime? validFrom, DateTime? validTo)
        {
            long id = _storage.Insert("INSERT INTO Authorizations (ItemId, OwnerSid, OwnerWhere, Sid, SidWhere, Type, ValidFrom, ValidTo) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                Id, owner?.StringValue, (int)ownerSidWhereDefined, sid.StringValue, (int)sidWhereDefined, (int)authorizationType,
                validFrom?.Ticks, validTo?.Ticks);
            return new SqlAzManAuthorization(_storage, id, SqlAzManSID.Parse(sid.StringValue), sidWhereDefined, authorizationType);
        }
    }

    internal class SqlAzManAuthorization : IAzManAuthorization
    {
        private readonly SqlAzManStorage _storage;
        private readonly long _id;

        internal SqlAzManAuthorization(SqlAzManStorage storage, long id, IAzManSid sid, WhereDefined sidWhereDefined,
            AuthorizationType authorizationType)
        {
            _storage = storage;
            _id = id;
            SID = sid;
            SidWhereDefined = sidWhereDefined;
            AuthorizationType = authorizationType;
        }

        public IAzManSid SID { get; private set; }
        public WhereDefined SidWhereDefined { get; private set; }
        public AuthorizationType AuthorizationType { get; private set; }

        public void Delete()
        {
            _storage.Execute("DELETE FROM Authorizations WHERE Id = @p0", _id);
        }
    }
}
