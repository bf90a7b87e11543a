/*
 * Declares an int version lookup by activity file name and a read-only TmpPath string.
 */
namespace Galnelor.ValneLix.Domain.Helpers
{
    public interface IActivityHelper
    {
        int GetNextActivityVersion(string activityFileName);
        string TmpPath { get; }
    }
}
