/*
 * Contract for a connector that holds a Connection, opens it with an address, port and
 * credentials, and can disconnect.
 */
using Welronix.Remote;

namespace Galnelor.ValneLix.Sdm.Integration
{
    public interface ISdmConnector : IMessageCallback, IConnectionInfo
    {
        Connection Connection { get; set; }

        void Connect(string address, int port, string userName, string password);

        void Disconnect();
    }
}
