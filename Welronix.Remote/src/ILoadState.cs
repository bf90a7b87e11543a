/*
 * Exposes a LoadState value that can be read and set.
 */
namespace Welronix.Remote
{
  public interface ILoadState
  {
    LoadState LoadState { get; set; }
  }
}
