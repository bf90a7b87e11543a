using Welronix.Collection;
using Welronix.Common;
using Welronix.IO;

namespace Welronix.Remote
{
}
