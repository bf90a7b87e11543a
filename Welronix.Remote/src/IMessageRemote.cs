/*
 * Posts messages, events and log entries to a session; only PostMessage returns a RemoteResult.
 */
using Welronix.Remote.Event;
using Welronix.Remote.Session;

namespace Welronix.Remote
{
  public interface IMessageRemote
  {
    RemoteResult PostMessage(ISession session, IDeviceSession deviceSession, IMessage message);
    void PostEvent(ISession session, IEvent e);
    void PostLog(ISession session, Welronix.Remote.LogEntry entry);
  }
}
