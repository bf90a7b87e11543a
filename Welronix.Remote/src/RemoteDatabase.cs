/*
 * Wraps one named database on a Connection, sending each request through the connection's
 * SystemHandler and blocking on SyncHandler.WaitForResponse for the reply. Open is the only way to
 * get an instance and succeeds only when the DBOpen reply carries Ok. Each later call checks its
 * reply the same way and throws with the name, query and result text otherwise. A good reply holds
 * an XML document whose payload element carries a serialized DataTable, DataSet or base64 scalar,
 * which the methods extract and deserialize.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Text;
using Welronix.Common;
using Welronix.Serialization;
using Welronix.Log;

namespace Welronix.Remote
{
    public class RemoteDatabase 
    {
        #region Members

        private string dbname;
        private Connection connection;
        private Logger log;

        #endregion

        #region Constructor

        /// <summary>
        /// Private so that instances come only from Open, which fills in the connection and name.
        /// </summary>
        private RemoteDatabase(Logger log) 
        {
            this.log = log;
        }

        /// <summary>
        /// Throws when there is no reply or the result is not Ok, so a returned instance means the
        /// server accepted the open; "[null]" marks a missing reply in the message.
        /// </summary>
        public static RemoteDatabase Open(Connection connection, string dbname, Logger log)
        {
            RemoteDatabase db = new RemoteDatabase(log);
            db.connection = connection;
            db.dbname = dbname;

            log.Debug("RemoteDatabase.Open", "Sending DBOpen, name=" + dbname);
            IMessage resp = connection.SyncHandler.WaitForResponse(connection.SystemHandler.SendDBOpen(connection.SyncHandler, dbname));

            if ((resp == null) || (WelronixMessage.GetResult(resp) != RemoteResult.Ok))
                throw new Exception("Failed to open Database, name=" + dbname + " Result=" + (resp != null ? WelronixMessage.GetResult(resp).ToString() : "[null]"));

            log.Info("RemoteDatabase.Open", "Database is valid and open, name=" + dbname);

            return db;
        }

        /// <summary>
        /// Does nothing; the Connection passed to Open stays open.
        /// </summary>
        public void Release()
        {
            
        }
        #endregion

        #region Properties

        public string DBName
        {
            get { return dbname; }
        }

        public Connection Connection
        {
            get { return connection; }
        }

        #endregion

        #region Get Schema

        /// <summary>
        /// Reads the table sent under /payload/DataTable and rewrites it with WriteSchema, so the
        /// returned text holds the inline schema followed by the table's data. The bytes are
        /// decoded with Encoding.Default, whose code page depends on the platform.
        /// </summary>
        public string GetXmlSchema() 
        {
            string schema=null;

            log.Debug("RemoteDatabase.GetSchema", "Sending DBSchema, name=" + dbname);
            IMessage resp = connection.SyncHandler.WaitForResponse(connection.SystemHandler.SendDBSchema(connection.SyncHandler, dbname));

            if ((resp == null) || (WelronixMessage.GetResult(resp) != RemoteResult.Ok))
                throw new Exception("DBSchema failed, name=" + dbname + " Result=" + (resp != null ? WelronixMessage.GetResult(resp).ToString() : "[null]"));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resp.Data);
            
            // An absolute XPath; when the reply has no such node, SelectSingleNode returns null
            // and the OuterXml access throws.
            DataTable tbl = SerializeHelper.XmlDeserializeObject<DataTable>(doc.DocumentElement.SelectSingleNode("/payload/DataTable").OuterXml);
            using (MemoryStream ms = new MemoryStream()) 
            {
                tbl.WriteXml(ms, XmlWriteMode.WriteSchema);
                schema = System.Text.Encoding.Default.GetString(ms.ToArray());
            }

            return schema;
        }
        #endregion

        #region ExecuteReader()

        /// <summary>
        /// Wraps the text in a Reader query on this database's name; the RemoteQuery overload sends
        /// the query as given, with the caller's name and type.
        /// </summary>
        public DataSet ExecuteReader(string query)
        {
            return ExecuteReader(new RemoteQuery(dbname, query, RemoteQueryType.Reader));
        }

        public DataSet ExecuteReader(RemoteQuery query)
        {
            log.Debug("RemoteDatabase.ExecuteReader", "Sending DBExecuteReader, name=" + dbname + " query=" + query);
            // Reader, non-query and scalar calls all go through SendDBExecute; the kind of
            // execution travels in the query's RemoteQueryType.
            IMessage resp = connection.SyncHandler.WaitForResponse(connection.SystemHandler.SendDBExecute(connection.SyncHandler, query));

            if ((resp == null) || (WelronixMessage.GetResult(resp) != RemoteResult.Ok))
                throw new Exception("DBExecuteReader failed, name=" + dbname + " Query=" + query + " Result=" + (resp != null ? WelronixMessage.GetResult(resp).ToString() : "[null]"));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resp.Data);

            return SerializeHelper.XmlDeserializeObject<DataSet>(doc.DocumentElement.SelectSingleNode("/payload/DataSet").OuterXml);
        }

        #endregion

        #region ExecuteNonQuery()

        /// <summary>
        /// Wraps the text as a Non query; only the Ok result is checked, and no payload is read.
        /// </summary>
        public void ExecuteNonQuery(string query)
        {
            ExecuteNonQuery(new RemoteQuery(dbname, query, RemoteQueryType.Non));
        }

        public void ExecuteNonQuery(RemoteQuery query)
        {
            log.Debug("RemoteDatabase.ExecuteNonQuery", "Sending DBExecuteNonQuery, name=" + dbname + " query=" + query);
            IMessage resp = connection.SyncHandler.WaitForResponse(connection.SystemHandler.SendDBExecute(connection.SyncHandler, query));

            if ((resp == null) || (WelronixMessage.GetResult(resp) != RemoteResult.Ok))
                throw new Exception("DBExecuteNonQuery failed, name=" + dbname + " Query=" + query + " Result=" + (resp != null ? WelronixMessage.GetResult(resp).ToString() : "[null]"));
        }

        #endregion

        #region ExecuteScalar()

        public object ExecuteScalar(string query)
        {
            return ExecuteScalar(new RemoteQuery(dbname, query, RemoteQueryType.Scalar));
        }

        public object ExecuteScalar(RemoteQuery query)
        {
            log.Debug("RemoteDatabase.ExecuteScalar", "Sending DBExecuteScalar, name=" + dbname + " query=" + query);
            IMessage resp = connection.SyncHandler.WaitForResponse(connection.SystemHandler.SendDBExecute(connection.SyncHandler, query));

            if ((resp == null) || (WelronixMessage.GetResult(resp) != RemoteResult.Ok))
                throw new Exception("DBExecuteScalar failed, name=" + dbname + " Query=" + query + " Result=" + (resp != null ? WelronixMessage.GetResult(resp).ToString() : "[null]"));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resp.Data);

            // The scalar node holds base64 text of a serialized object; the whole decoded buffer
            // is handed to DeSerializeObject.
            byte[] buf = Convert.FromBase64String(doc.DocumentElement.SelectSingleNode("/payload/scalar").InnerText);
            return SerializeHelper.DeSerializeObject(buf, 0, buf.Length);
        }

        #endregion
    }
}
