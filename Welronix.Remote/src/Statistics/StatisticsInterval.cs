/*
 * Statistics intervals as power-of-two values from Second to Year.
 */
namespace Welronix.Remote.Statistics
{
    public enum StatisticsInterval
    {
        NOT_USED = 0,
        Second = 1,
        Minute = 2,
        Hour = 4,
        Day = 8,
        Month = 16,
        Year = 32,
    }
}
