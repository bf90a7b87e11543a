// Stand-in for NetSqlAzMan.SqlAzManSID of the NetSqlAzMan library (not served): a SID made from a Windows SID
// or from bytes. Bytes that form a Windows SID read as "S-1-..."; others (the SIDs made for application groups) as hex.
using System;
using System.Linq;
using System.Security.Principal;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
    public class SqlAzManSID : IAzManSid
    {
        public SqlAzManSID(SecurityIdentifier sid)
        {
            StringValue = sid.Value;
        }

        public SqlAzManSID(byte[] binary)
        {
            bool windowsSid = binary.Length >= 8 && binary[0] == 1 && binary.Length == 8 + 4 * binary[1];
            StringValue = windowsSid ? new SecurityIdentifier(binary, 0).Value : string.Concat(binary.Select(b => b.ToString("X2")));
        }

        /// <summary>A new unique SID (for a new application group).</summary>
        public static SqlAzManSID NewSqlAzManSid()
        {
            return new SqlAzManSID(Guid.NewGuid().ToByteArray());
        }

        /// <summary>The SID of a stored string value.</summary>
        internal static SqlAzManSID Parse(string value)
        {
            if (value.StartsWith("S-", StringComparison.OrdinalIgnoreCase))
                return new SqlAzManSID(new SecurityIdentifier(value));
            return new SqlAzManSID(Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(2 * i, 2), 16)).ToArray());
        }

        public string StringValue { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as IAzManSid;
            return other != null && other.StringValue == StringValue;
        }

        public override int GetHashCode()
        {
            return StringValue.GetHashCode();
        }

        public override string ToString()
        {
            return StringValue;
        }
    }
}
