/*
 * A unit of work run through Process with a state object, which can also describe itself.
 */
namespace Welronix.Remote
{
  public interface IAction
  {
    void Process(object state);
    string ToString();
  }
}
