/*
 * Reports an RTActivity together with its size, processed size and total bytes.
 */
namespace Welronix.Remote
{
  public interface IRTActivityCallback
  {
    void OnActivity(RTActivity act, int size, int processedsize, int totalbytes);
  }
}
