/*
 * Two license kinds, with implicit values 0 and 1 fixed by member order.
 */
namespace Galnelor.ValneLix.Domain
{
    public enum LicenseType
    {
        SystemLicense,
        WorkflowLicense
    }
}
