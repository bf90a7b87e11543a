using System.Xml.Serialization;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Remote.Device;
using Welronix.Security.ActiveDirectory;
using Welronix.Security.Cryptography;
using Welronix.Remote.Statistics;
using Welronix.Remote.Deploy;
using Welronix.Remote.Data;
using Welronix.Xml;
using Welronix.Xml.Linq;

namespace Welronix.Remote.Persona
{
}
