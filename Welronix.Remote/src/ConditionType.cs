/*
 * Comparison kinds: equality, inequality, substring and prefix matching.
 */
namespace Welronix.Remote
{
  public enum ConditionType
  {
    equal = 0,
    notequal = 1,
    contains = 2,
    startswith = 3
  }
}
