/*
 * Seventeen action states with implicit values 0 to 16, so stored integers depend on member order.
 * Inserting a member mid-list would shift every later value.
 */
namespace Galnelor.ValneLix.Domain
{
    public enum RequestActionStatus
    {
        Waiting,
        Complete,
        Error,
        WaitingForApproval,
        Started,
        Complete_Rejected,
        Complete_TimeOut,
        Rejected,
        TimeOut,
        TimeOut_Started,
        Reject_Started,
        ManuallySkipped,
        WaitingForEternity,
        Complete_Approved,
        Complete_Disabled,
        ConditionallySkipped,
        Cancelled
    }
}
