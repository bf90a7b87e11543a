/*
 * Handler given a client type, version, URL, description and force flag; it returns a bool.
 */
using Welronix.Remote.Session;

namespace Welronix.Remote.Update
{
    public interface IUpdateHandler
    {
        bool OnUpdate(ClientType ct, string updatever, string updateurl, string description, bool force);
    }
}
