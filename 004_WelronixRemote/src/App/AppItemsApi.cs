using System.Xml.Serialization;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Remote.App;
using Welronix.Security.Cryptography;
using Welronix.Xml;
using Welronix.Xml.Linq;
using Welronix.Remote.Deploy;
using Welronix.IO;

namespace Welronix.Remote.App
{
}
