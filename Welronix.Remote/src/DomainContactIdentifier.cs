namespace Welronix.Remote
{
  /// <summary>
  /// Each value is stored in the database, so a value must not change.
  /// </summary>
  public enum DomainContactIdentifier
  {
    Main = 0,  // do not change numbering, are db indexes...
    Tech = 1,
    Billing = 2,
    Galnelor = 3
  }
}
