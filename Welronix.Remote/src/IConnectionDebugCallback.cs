/*
 * Hooks for messages received and sent, each given with its connection and device session.
 */
using Welronix.Remote.Session;

namespace Welronix.Remote
{
  public interface IConnectionDebugCallback
  {
    void OnMessageRecv(Connection c, IDeviceSession deviceSession, IMessage message);
    void OnMessageSend(Connection c, IDeviceSession deviceSession, IMessage message);
  }
}
