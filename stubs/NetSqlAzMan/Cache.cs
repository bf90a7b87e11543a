// Stand-in for NetSqlAzMan.Cache of the NetSqlAzMan library (not served): StorageCache (an in-memory
// snapshot of every store and application, answering GetAuthorizedItems by the rule in
// ApplicationModel.cs), AuthorizedItem, and the WindowsIdentity extensions. Under Mono
// WindowsIdentity.User and .Groups throw NotImplementedException: the extensions then hand on the account
// name and no groups, and the store's account table (MapAccount) supplies the SIDs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan.Cache
{
    public class AuthorizedItem
    {
        public string Name { get; set; }
        public ItemType Type { get; set; }
        public AuthorizationType Authorization { get; set; }
        public List<KeyValuePair<string, string>> Attributes { get; set; }
    }

    public sealed class StorageCache
    {
        private class Snapshot
        {
            public Dictionary<string, Dictionary<string, ApplicationModel>> Stores = new Dictionary<string, Dictionary<string, ApplicationModel>>();
            public Dictionary<string, string[]> Accounts;
        }

        private readonly string _connectionString;
        private Snapshot _snapshot;

        public StorageCache(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void BuildStorageCache()
        {
            var snapshot = new Snapshot();
            using (var storage = new SqlAzManStorage(_connectionString))
            {
                foreach (IAzManStore store in storage.Stores.Values)
                {
                    snapshot.Stores[store.Name] = store.Applications.Values
                        .ToDictionary(a => a.Name, a => ApplicationModel.Load(storage, ((SqlAzManApplication)a).Id));
                }
                snapshot.Accounts = ApplicationModel.LoadAccounts(storage);
            }
            _snapshot = snapshot;
        }

        /// <summary>Each item of the application with the principal's effective authorization on it. Context parameters are not used.</summary>
        public AuthorizedItem[] GetAuthorizedItems(string storeName, string applicationName, string userSid, string[] groupSids,
            DateTime validFor, params KeyValuePair<string, object>[] contextParameters)
        {
            Snapshot snapshot = _snapshot;
            if (snapshot == null)
                throw new InvalidOperationException("BuildStorageCache has not been called.");
            ApplicationModel model = snapshot.Stores[storeName][applicationName];
            return model.AuthorizedItems(model.PrincipalSids(snapshot.Accounts, userSid, groupSids), validFor);
        }
    }

    public static class WindowsIdentityExtensions
    {
        /// <summary>The user SID, or under Mono the account name.</summary>
        public static string GetUserBinarySSid(this WindowsIdentity identity)
        {
            try
            {
                return identity.User.Value;
            }
            catch (NotImplementedException)
            {
                return identity.Name;
            }
        }

        /// <summary>The group SIDs, or under Mono none.</summary>
        public static string[] GetGroupsBinarySSid(this WindowsIdentity identity)
        {
            try
            {
                return identity.Groups.Select(g => g.Value).ToArray();
            }
            catch (NotImplementedException)
            {
                return new string[0];
            }
        }
    }
}
