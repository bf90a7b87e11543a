/*
 * Payload formats: text, XML or binary, with Unknown as zero.
 */
namespace Welronix.Remote
{
  public enum DataFormat
  {
    Unknown = 0,
    Txt = 1,
    Xml = 2,
    Bin = 3
  }

}
