/*
 * Location sources; Any (3) equals Cell (1) plus GPS (2) numerically.
 */
namespace Welronix.Remote
{
  public enum LocationSource
  {
    None = 0,
    Cell = 1,
    GPS = 2,
    Any = 3
  }
}
