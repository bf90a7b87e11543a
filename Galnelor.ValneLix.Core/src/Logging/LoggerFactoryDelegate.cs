/*
 * Creates an ApLogger for the given logger name.
 */
namespace Galnelor.ValneLix.Core.Logging
{
    public delegate ApLogger LoggerFactoryDelegate(string loggerName);
}
