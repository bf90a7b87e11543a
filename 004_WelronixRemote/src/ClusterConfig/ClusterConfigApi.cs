using System.Xml.Serialization;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Security.Cryptography;
using Welronix.Remote;
using Welronix.Xml;

namespace Welronix.Remote.ClusterConfig
{
}
