using System.Xml.Serialization;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Xml;

namespace Welronix.Remote.ClusterConfig
{
}
