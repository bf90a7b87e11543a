/*
 * Two scopes, with implicit values 0 and 1 by member order.
 */
namespace Galnelor.ValneLix.Domain
{
    public enum ServiceAccountScope
    {
        WorkflowEngine,
        AppPool
    }
}
