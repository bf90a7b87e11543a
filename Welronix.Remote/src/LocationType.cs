/*
 * Location forms; All combines the Coordinates and Url bits into 3.
 */
namespace Welronix.Remote
{
  public enum LocationType
  {
    Coordinates = 0x1,
    Url = 0x2,
    All = Coordinates | Url
  }
}
