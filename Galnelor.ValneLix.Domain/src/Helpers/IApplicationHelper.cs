/*
 * Declares two read-only string properties, one of them the executable path.
 */
namespace Galnelor.ValneLix.Domain.Helpers
{
    public interface IApplicationHelper
    {
        string ExecutablePath { get; }
        string CoreScripts { get; }
    }
}
