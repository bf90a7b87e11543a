/*
 * Declares create, read, update and delete members for InventoryService, with deletion by id or by
 * instance. It also declares an async run that returns a LookUpBundle from a parent id and
 * lookups, and a check on a PowerShell command string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galnelor.ValneLix.Domain.Helpers
{
    public interface IInventoryServicesHelper
    {
        Task<LookUpBundle> RunInventoryService(string parentID, LookUp lookup, List<DynamicLookupServiceBoundle> lookups);
        void ValidatePowershellInventoryService(string command);
        InventoryService GetSingleService(int serviceId);
        void CreateService(InventoryService service);
        void UpdateService(InventoryService service);
        void DeleteService(int serviceID);
        void DeleteService(InventoryService service);
        IQueryable<InventoryService> GetAllServices();
    }
}
