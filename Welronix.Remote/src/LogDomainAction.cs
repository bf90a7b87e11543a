/*
 * Domain action codes 2000–2006, with General at 2099 and NotUsed as zero.
 */
namespace Welronix.Remote
{
  public enum LogDomainAction
  {
    NotUsed = 0,
    DomainCreate = 2000,
    DomainRename = 2001,
    DomainDisable = 2002,
    DomainDelete = 2003,
    DomainImport = 2004,
    DomainFlags = 2005,
    DomainImportMIA = 2006,

    General = 2099  
  }
}
