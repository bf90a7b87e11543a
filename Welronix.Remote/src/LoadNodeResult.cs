/*
 * Outcomes of a node load: Error, Archived, Exists, Updated or New.
 */
namespace Welronix.Remote
{
  public enum LoadNodeResult
  {
    Error    = 0,
    Archived = 1,
    Exists   = 2,
    Updated  = 3,
    New      = 4
  }
}
