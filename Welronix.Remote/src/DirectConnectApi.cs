using Welronix.Common;

namespace Welronix.Remote
{
}
