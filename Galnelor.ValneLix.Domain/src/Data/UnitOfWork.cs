using System.Data.Entity;
using System.Threading.Tasks;

namespace Galnelor.ValneLix.Domain.Data
{
    /// <summary>
    /// Saves what the repositories sharing the same context have changed.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        private readonly DbContext _context;

        public UnitOfWork(DbContext context)
        {
            _context = context;
        }

        public int SaveChanges()
        {
            return _context.SaveChanges();
        }

        public Task<int> SaveChangesAsync()
        {
            return _context.SaveChangesAsync();
        }
    }
}
