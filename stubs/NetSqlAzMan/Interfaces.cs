// Stand-in for NetSqlAzMan.Interfaces of the NetSqlAzMan library (not served): the enums and the
// interfaces of storage, store, application, application group, group member, item, authorization and
// SID, with the members Galnelor.ValneLix.AuthorizationModule and Galnelor.ValneLix.Core call, plus the calls that create a store, an application,
// an item hierarchy and the account map (for setup).
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace NetSqlAzMan.Interfaces
{
    public enum AuthorizationType : byte
    {
        Neutral = 0,
        Allow = 1,
        Deny = 2,
        AllowWithDelegation = 3,
        NotSpecified = Neutral
    }

    public enum WhereDefined : byte
    {
        Store = 0,
        Application = 1,
        LDAP = 2,
        Local = 3,
        Database = 4
    }

    public enum GroupType : byte
    {
        Basic = 0,
        LDapQuery = 1
    }

    public enum ItemType : byte
    {
        Role = 0,
        Task = 1,
        Operation = 2
    }

    public interface IAzManSid
    {
        string StringValue { get; }
    }

    public interface IAzManStorage : IDisposable
    {
        void OpenConnection();
        void CloseConnection();
        void BeginTransaction();
        void CommitTransaction();
        void RollBackTransaction();
        bool TransactionInProgress { get; }
        Dictionary<string, IAzManStore> Stores { get; }
        IAzManStore GetStore(string storeName);
        IAzManStore CreateStore(string storeName, string description);
        /// <summary>Records the SID and group SIDs of an account name (identities whose SIDs cannot be read).</summary>
        void MapAccount(string accountName, IAzManSid sid, params IAzManSid[] groupSids);
        AuthorizationType CheckAccess(string storeName, string applicationName, string itemName, WindowsIdentity windowsIdentity,
            DateTime validFor, bool operationsOnly, out List<KeyValuePair<string, string>> attributes,
            params KeyValuePair<string, object>[] contextParameters);
    }

    public interface IAzManStore : IDisposable
    {
        string Name { get; }
        Dictionary<string, IAzManApplication> Applications { get; }
        IAzManApplication GetApplication(string applicationName);
        IAzManApplication CreateApplication(string applicationName, string description);
    }

    public interface IAzManApplication : IDisposable
    {
        string Name { get; }
        Dictionary<string, IAzManItem> Items { get; }
        IAzManItem CreateItem(string name, string description, ItemType type);
        IAzManItem[] GetItems();
        IAzManItem[] GetItems(ItemType type);
        IAzManApplicationGroup[] GetApplicationGroups();
        IAzManApplicationGroup GetApplicationGroup(string name);
        IAzManApplicationGroup GetApplicationGroup(IAzManSid sid);
        IAzManApplicationGroup CreateApplicationGroup(IAzManSid sid, string name, string description, string ldapQuery, GroupType groupType);
    }

    public interface IAzManApplicationGroup
    {
        string Name { get; }
        IAzManSid SID { get; }
        GroupType GroupType { get; }
        void Rename(string newName);
        void Delete();
        IAzManApplicationGroupMember[] GetApplicationGroupAllMembers();
        Dictionary<IAzManSid, IAzManApplicationGroupMember> Members { get; }
        IAzManApplicationGroupMember CreateApplicationGroupMember(IAzManSid sid, WhereDefined whereDefined, bool isMember);
    }

    public interface IAzManApplicationGroupMember
    {
        IAzManSid SID { get; }
        WhereDefined WhereDefined { get; }
        bool IsMember { get; }
        void Delete();
    }

    public interface IAzManItem
    {
        string Name { get; }
        ItemType ItemType { get; }
        /// <summary>The items this item contains.</summary>
        Dictionary<string, IAzManItem> Members { get; }
        void AddMember(IAzManItem member);
        void Rename(string newName);
        void Delete();
        IAzManAuthorization[] GetAuthorizations();
        IAzManAuthorization CreateAuthorization(IAzManSid owner, WhereDefined ownerSidWhereDefined, IAzManSid sid,
            WhereDefined sidWhereDefined, AuthorizationType authorizationType, DateTime? validFrom, DateTime? validTo);
    }

    public interface IAzManAuthorization
    {
        IAzManSid SID { get; }
        WhereDefined SidWhereDefined { get; }
        AuthorizationType AuthorizationType { get; }
        void Delete();
    }
}
