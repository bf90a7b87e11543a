/*
 * Eight instance states valued 0 to 7, with SavedInCart as the default zero.
 */
namespace Galnelor.ValneLix.Domain
{
    public enum ServiceInstanceStatus
    {
        SavedInCart,
        Ordered, 
        WaitingForApproval,
        Approved,
        Active,
        Retired,
        InService,
        Failed
    }
}
