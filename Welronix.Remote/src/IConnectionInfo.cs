/*
 * Receives ConnectionInfoEvent values together with their Connection.
 */
namespace Welronix.Remote
{
  public interface IConnectionInfo
  {
    void OnConnectionInfoEvent(Connection c, ConnectionInfoEvent e);
  }
}
