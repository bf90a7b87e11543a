/*
 * Receives notice of a closing Connection through its single member, OnCloseConnection.
 */
using System.Net.Sockets;
using Welronix.Remote.Acl;
using Welronix.Remote.Event;
using Welronix.Remote.Session;
using Welronix.Serialization;

namespace Welronix.Remote
{
  public interface IRemoteConnection
  {
    void OnCloseConnection(Connection c);
  }
}
