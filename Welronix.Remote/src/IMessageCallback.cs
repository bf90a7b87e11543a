/*
 * Two receivers for messages and events; the Ex variant also passes the Connection each one came
 * from.
 */
using Welronix.Remote.Event;
using Welronix.Remote.Session;

namespace Welronix.Remote
{
  public interface IMessageCallback
  {
    void OnMessage(IDeviceSession deviceSession, IMessage message);
    void OnEvent(IEvent e);
  }

  public interface IMessageCallbackEx
  {
    void OnMessage(Connection from, IDeviceSession deviceSession, IMessage message);
    void OnEvent(Connection from, IEvent e);
  }
}
