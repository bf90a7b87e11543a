using Welronix.Collection;
using Welronix.Common;

namespace Welronix.Remote
{
}
