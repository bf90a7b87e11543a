/*
 * Update severity bit values and update kinds, single or cumulative.
 */
namespace Welronix.Remote.Update
{
    public enum Severity
    {
        Minor = 0x0001,
        Normal = 0x0002,
        Critical = 0x0004
    }

    public enum UpdateType
    {
        Update = 1,
        Cumulative = 2
    }
}
