// Stand-in for NetSqlAzMan.SqlAzManStorage of the NetSqlAzMan library (not served). The store lives in
// the SQLite database the connection string names (plain ADO.NET, values as parameters); the tables are
// made on first use. Every write through objects got from one storage joins its transaction, if one is
// open. Under Mono the SIDs of a WindowsIdentity cannot be read: account names are then mapped to SIDs
// by the Accounts table (MapAccount).
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Security.Principal;
using NetSqlAzMan.Cache;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
    public class SqlAzManStorage : IAzManStorage
    {
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Stores (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE, Description TEXT);
CREATE TABLE IF NOT EXISTS Applications (Id INTEGER PRIMARY KEY, StoreId INTEGER NOT NULL REFERENCES Stores(Id) ON DELETE CASCADE,
    Name TEXT NOT NULL, Description TEXT, UNIQUE (StoreId, Name));
CREATE TABLE IF NOT EXISTS ApplicationGroups (Id INTEGER PRIMARY KEY, ApplicationId INTEGER NOT NULL REFERENCES Applications(Id) ON DELETE CASCADE,
    Sid TEXT NOT NULL UNIQUE, Name TEXT NOT NULL, Description TEXT, LdapQuery TEXT, GroupType INTEGER NOT NULL, UNIQUE (ApplicationId, Name));
CREATE TABLE IF NOT EXISTS ApplicationGroupMembers (Id INTEGER PRIMARY KEY, GroupId INTEGER NOT NULL REFERENCES ApplicationGroups(Id) ON DELETE CASCADE,
    Sid TEXT NOT NULL, WhereDefined INTEGER NOT NULL, IsMember INTEGER NOT NULL, UNIQUE (GroupId, Sid));
CREATE TABLE IF NOT EXISTS Items (Id INTEGER PRIMARY KEY, ApplicationId INTEGER NOT NULL REFERENCES Applications(Id) ON DELETE CASCADE,
    Name TEXT NOT NULL, Description TEXT, ItemType INTEGER NOT NULL, UNIQUE (ApplicationId, Name));
CREATE TABLE IF NOT EXISTS ItemHierarchy (ItemId INTEGER NOT NULL REFERENCES Items(Id) ON DELETE CASCADE,
    MemberItemId INTEGER NOT NULL REFERENCES Items(Id) ON DELETE CASCADE, PRIMARY KEY (ItemId, MemberItemId));
CREATE TABLE IF NOT EXISTS Authorizations (Id INTEGER PRIMARY KEY, ItemId INTEGER NOT NULL REFERENCES Items(Id) ON DELETE CASCADE,
    OwnerSid TEXT, OwnerWhere INTEGER NOT NULL, Sid TEXT NOT NULL, SidWhere INTEGER NOT NULL, Type INTEGER NOT NULL,
    ValidFrom INTEGER, ValidTo INTEGER);
CREATE TABLE IF NOT EXISTS Accounts (Name TEXT PRIMARY KEY COLLATE NOCASE, Sid TEXT NOT NULL, GroupSids TEXT NOT NULL);
PRAGMA foreign_keys = ON;";

        private readonly string _connectionString;
        private SQLiteConnection _connection;
        private SQLiteTransaction _transaction;

        public SqlAzManStorage(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void OpenConnection()
        {
            if (_connection != null)
                return;
            _connection = new SQLiteConnection(_connectionString);
            _connection.Open();
            Execute(Schema);
        }

        public void CloseConnection()
        {
            if (_transaction != null)
                RollBackTransaction();
            if (_connection != null)
                _connection.Dispose();
            _connection = null;
        }

        public void Dispose()
        {
            CloseConnection();
        }

        public void BeginTransaction()
        {
            if (_transaction != null)
                throw new InvalidOperationException("A transaction is already in progress.");
            OpenConnection();
            _transaction = _connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            _transaction.Commit();
            _transaction.Dispose();
            _transaction = null;
        }

        public void RollBackTransaction()
        {
            _transaction.Rollback();
            _transaction.Dispose();
            _transaction = null;
        }

        public bool TransactionInProgress
        {
            get { return _transaction != null; }
        }

        public Dictionary<string, IAzManStore> Stores
        {
            get
            {
                return Rows("SELECT Id, Name FROM Stores")
                    .ToDictionary(r => (string)r[1], r => (IAzManStore)new SqlAzManStore(this, (long)r[0], (string)r[1]));
            }
        }

        public IAzManStore GetStore(string storeName)
        {
            return Stores[storeName];
        }

        public IAzManStore CreateStore(string storeName, string description)
        {
            Execute("INSERT INTO Stores (Name, Description) VALUES (@p0, @p1)", storeName, description);
            return GetStore(storeName);
        }

        public void MapAccount(string accountName, IAzManSid sid, params IAzManSid[] groupSids)
        {
            Execute("INSERT OR REPLACE INTO Accounts (Name, Sid, GroupSids) VALUES (@p0, @p1, @p2)",
                accountName, sid.StringValue, string.Join(" ", groupSids.Select(g => g.StringValue)));
        }

        /// <summary>
        /// The effective authorization of the identity on the item (ApplicationModel.Evaluate). An unknown item
        /// throws an exception whose inner exception says "Item not found". operationsOnly is not used.
        /// </summary>
        public AuthorizationType CheckAccess(string storeName, string applicationName, string itemName, WindowsIdentity windowsIdentity,
            DateTime validFor, bool operationsOnly, out List<KeyValuePair<string, string>> attributes,
            params KeyValuePair<string, object>[] contextParameters)
        {
            var app = (SqlAzManApplication)GetStore(storeName).GetApplication(applicationName);
            ApplicationModel model = ApplicationModel.Load(this, app.Id);
            long itemId;
            if (!model.ItemIds.TryGetValue(itemName, out itemId))
                throw new InvalidOperationException("CheckAccess failed for " + itemName,
                    new KeyNotFoundException("Item not found: " + itemName));
            attributes = new List<KeyValuePair<string, string>>();
            HashSet<string> sids = model.PrincipalSids(ApplicationModel.LoadAccounts(this),
                windowsIdentity.GetUserBinarySSid(), windowsIdentity.GetGroupsBinarySSid());
            return model.Evaluate(itemId, sids, validFor);
        }

        private SQLiteCommand Command(string sql, object[] values)
        {
            OpenConnection();
            var command = new SQLiteCommand(sql, _connection, _transaction);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        internal int Execute(string sql, params object[] values)
        {
            using (SQLiteCommand command = Command(sql, values))
                return command.ExecuteNonQuery();
        }

        internal long Insert(string sql, params object[] values)
        {
            Execute(sql, values);
            return _connection.LastInsertRowId;
        }

        internal List<object[]> Rows(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (SQLiteCommand command = Command(sql, values))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                }
            }
            return rows;
        }
    }
}
