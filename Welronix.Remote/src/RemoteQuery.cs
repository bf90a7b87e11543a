namespace Welronix.Remote
{
    /// <summary>
    /// A query run on one of the server's databases through RemoteSystemHandler.SendDBExecute.
    /// </summary>
    public class RemoteQuery
    {
        public RemoteQuery(string db, string query, RemoteQueryType type)
        {
            this.Database = db;
            this.Query = query;
            this.Type = type;
        }

        public string Database { get; private set; }

        public string Query { get; private set; }

        public RemoteQueryType Type { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}:{1}:{2}", this.Database, this.Type, this.Query);
        }
    }
}
