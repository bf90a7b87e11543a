using Welronix.Common;
using Welronix.Compression;

namespace Welronix.Remote.Messaging
{
}
