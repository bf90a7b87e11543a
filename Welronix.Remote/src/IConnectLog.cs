/*
 * AddItem, AppendItem and RemoveLast edit a log of connect steps.
 */
namespace Welronix.Remote
{
  public interface IConnectLog
  {
    void AddItem(string item);
    void AppendItem(string item);
    void RemoveLast();
  }
}
