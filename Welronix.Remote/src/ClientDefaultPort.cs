/*
 * Default port numbers as int values; Server is 11000.
 */
namespace Welronix.Remote
{
  public enum ClientDefaultPort : int
  {
    Server = 11000
  }
}
