/*
 * Certificate kinds as bit values 0x01 to 0x10, with Unknown as zero.
 */
namespace Welronix.Remote
{
  public enum CertificateType
  {
    Unknown      = 0x00,
    SSL_Server   = 0x01,
    SSL_Client   = 0x02,
    SSL_Apple_MDM= 0x04,
    SSL_Apple_App= 0x08,
    SSL_Other    = 0x10
  }
}
