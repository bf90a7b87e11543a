/*
 * Six request states, valued 0 to 5 by declaration order.
 */
namespace Galnelor.ValneLix.Domain
{
    public enum RequestStatus
    {
        Saved,
        Submitted,
        Completed,
        Error,
        Submitting,
        PreparedForSubmit
    }
}
