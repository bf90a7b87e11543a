/*
 * Describes a plugin: name, signature, version, enabled state and its IMethodInfo entries, with
 * XML support.
 */
using Welronix.Xml;

namespace Welronix.Remote
{
  public interface IPluginInfo : IXmlReadWrite
  {
    string Name { get; }
    string Signature { get; }
    string Version { get; }
    bool Enabled { get; }
    IMethodInfo[] Methods { get; }

    string ToString();
  }
}
