/*
 * Receives heartbeats carrying cluster, instance, address, port, domains, and session and device
 * counts.
 */
namespace Welronix.Remote
{
  public interface IConnectionHandlerCallback
  {
    void OnHeartbeat(string clusterName, string instanceName, string address, int port, string[] domains, int sessions, int devices);
  }
}
