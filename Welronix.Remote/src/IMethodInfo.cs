/*
 * Describes a method: name, version, singleton flag, and integer access and message-type values,
 * with XML support.
 */
using Welronix.Xml;

namespace Welronix.Remote
{
  public interface IMethodInfo : IXmlReadWrite
  {
    string Name { get; }
    string Version { get; }
    bool Singleton { get; }
    int Access { get; }
    int MessageTypes { get; }

    string ToString();
  }
}
