/*
 * Work item statuses; Unknown is zero, and the others are single bits from 1 to 256, so they can
 * be combined bitwise.
 */
namespace Welronix.Remote.Work
{
  public enum EWorkStatus
  {
    Unknown = 0,
    Created = 1,
    Scheduled = 2,
    Activated = 4,
    Processing = 8,
    Finished = 16,
    Stopped = 32,
    Error = 64,
    Warning = 128,
    Archived = 256
  }
}
