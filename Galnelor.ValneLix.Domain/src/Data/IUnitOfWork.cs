/*
 * Declares synchronous and Task-based save methods, both yielding an int result.
 */
using System.Threading.Tasks;

namespace Galnelor.ValneLix.Domain.Data
{
    public interface IUnitOfWork
    {
        int SaveChanges();
        Task<int> SaveChangesAsync();
    }
}
