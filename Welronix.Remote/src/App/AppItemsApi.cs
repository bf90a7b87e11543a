using System.Xml.Serialization;
using Welronix.Collection;
using Welronix.Common;
using Welronix.Remote;
using Welronix.Remote.App;
using Welronix.Xml;
using Welronix.Remote.Deploy;

namespace Welronix.Remote.App
{
}
