/*
 * Declares async ServiceInstance queries, returned as IQueryable or List, keyed by user and
 * computer name, a lookup id, or a parent id with a LookUp. In the second overload the optional
 * child id defaults to null and both lookup value strings default to empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galnelor.ValneLix.Domain.Helpers
{
    public interface IServiceInstancesHelper
    {
        Task<IQueryable<ServiceInstance>> GetDynamicServiceInstancesAsync(string userId, string computerName, int lookupId);
        Task<List<ServiceInstance>> GetDynamicServiceInstancesAsync(string parentId, LookUp lookUp, int userId, string childId = null, 
            string actualLookupValue = "", string lookupValue = "");
        Task<IQueryable<ServiceInstance>> GetStaticUserServiceInstances(string userId, string computerName);
        Task<List<ServiceInstance>> GetDynamicServiceInstances(int userId, int lookUpId, string childId);
    }
}
