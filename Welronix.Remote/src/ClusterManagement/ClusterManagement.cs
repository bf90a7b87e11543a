using System.Xml.Serialization;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Remote.Statistics;
using Welronix.Remote.Data;
using Welronix.Xml;

namespace Welronix.Remote.ClusterManagement
{
}
