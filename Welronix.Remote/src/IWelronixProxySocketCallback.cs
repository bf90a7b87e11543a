/*
 * Callbacks for connect, read and close of proxied sockets, keyed by a long id; a read carries a
 * sequence number, the data and its size.
 */
using Welronix.Remote.Session;

namespace Welronix.Remote
{
  public interface IWelronixProxySocketCallback
  {
    void OnConnect(long id);
    void OnRead(long id, long seq, byte[] data, int size);
    void OnClose(long id);
  }
}
