using Welronix.Common;
using Welronix.Remote.Statistics;
using Welronix.Remote.Data;
using Welronix.Xml;

namespace Welronix.Remote.Data
{
}
