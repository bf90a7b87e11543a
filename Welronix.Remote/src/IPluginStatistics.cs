/*
 * Statistics keyed by method name; each entry holds a pair of InvokeStatistics values and can also
 * be read as an array.
 */
using Welronix.Collection;
using Welronix.Xml;


namespace Welronix.Remote
{
  public interface IPluginStatistics : IXmlReadWrite
  {
    Pair<InvokeStatistics, InvokeStatistics> Get(string method);
    void Add(string name, Pair<InvokeStatistics, InvokeStatistics> s);

    Pair<string, Pair<InvokeStatistics, InvokeStatistics>>[] Statistics { get; }
    string Name { get; }
  }
}
