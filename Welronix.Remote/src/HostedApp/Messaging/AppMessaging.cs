

namespace Welronix.Remote.HostedApp.Messaging
{
}
