using Welronix.IO;


namespace Welronix.Remote.HostedApp.Messaging
{
}
