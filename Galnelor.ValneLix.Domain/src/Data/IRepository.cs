using System;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;

namespace Galnelor.ValneLix.Domain.Data
{
    /// <summary>
    /// A generic data-access contract over Entity Framework entities.
    /// </summary>
    public interface IRepository<TEntity> where TEntity : class
    {
        /// <summary>
        /// Returns a deferred query, so filters added later are evaluated by the data source.
        /// </summary>
        IQueryable<TEntity> GetAll();

        IQueryable<TEntity> Get(Expression<Func<TEntity, bool>> predicate);

        TEntity GetOne(Expression<Func<TEntity, bool>> predicate);

        /// <summary>
        /// Looks up a single entity that matches the given reference object.
        /// </summary>
        TEntity GetOne<TRefObject>(TRefObject referenceObject);

        void Delete(int id);

        void Delete(TEntity entity);

        void Update(TEntity entity);

        void Insert(TEntity entity);

        /// <summary>
        /// Eager-loads the navigation path given in dot notation.
        /// </summary>
        DbQuery<TEntity> Include(string path);

        /// <summary>
        /// Reloads the entity from the database overwriting any property values with values from the database.
        /// </summary>
        void RefreshEntity(TEntity entity);

        /// <summary>
        /// Exposes the Entity Framework change-tracking entry for direct state changes.
        /// </summary>
        DbEntityEntry<TEntity> Entry(TEntity entity);
    }
}
