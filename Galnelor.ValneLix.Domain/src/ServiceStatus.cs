/*
 * Three states valued 0 to 2, with Active as the default zero.
 */
namespace Galnelor.ValneLix.Domain
{
    public enum ServiceStatus
    {
        Active,
        Hidden,
        Retired
    }
}
