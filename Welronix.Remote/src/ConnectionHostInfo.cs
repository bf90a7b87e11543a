/*
 * Holds the host, port, domain, user, key, encryption switch and culture id for one connection.
 */
namespace Welronix.Remote
{
    public class ConnectionHostInfo
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string Domain { get; set; }

        public string User { get; set; }

        public string Key { get; set; }

        public bool UseEncryption { get; set; }

        public string CultureId { get; set; }
    }
}
