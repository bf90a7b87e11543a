using System;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using Galnelor.ValneLix.Domain.Helpers;

namespace Galnelor.ValneLix.Domain.Data {

    /// <summary>
    /// Generic Repository 
    /// </summary>
    /// <typeparam name="TEntity">Type of the entity</typeparam>
    public class Repository<TEntity> : IRepository<TEntity> where TEntity : class {
        /// <summary>
        /// The context
        /// </summary>
        private readonly DbContext _context;
        /// <summary>
        /// The database set
        /// </summary>
        private readonly IDbSet<TEntity> _dbSet;
        /// <summary>
        /// The predicate builder
        /// </summary>
        private readonly IPredicateBuilder _predicateBuilder;

        /// <summary>
        /// Initializes a new instance of the Repository class.
        /// </summary>
        /// <param name="context">db context</param>
        /// <param name="predicateBuilder">The predicate builder.</param>
        public Repository(DbContext context, IPredicateBuilder predicateBuilder)
        {
            _context = context;
            if (_context != null)
            {
                // Change detection is switched off for the whole shared context, so edits to
                // tracked entities are not saved unless marked, as Update does.
                _context.Configuration.AutoDetectChangesEnabled = false;
            }
            // Throws on a null context, even though the line above allows for one.
            _dbSet = context.Set<TEntity>();
            _predicateBuilder = predicateBuilder;

        }

        /// <summary>
        /// This will get all records
        /// </summary>
        /// <returns>IQueryable of specified type</returns>
        public virtual IQueryable<TEntity> GetAll()
        {
            return _dbSet.AsQueryable();
        }

        /// <summary>
        /// This will select using native where clause
        /// </summary>
        /// <param name="predicate">Predicate</param>
        /// <returns>IQueryable of specified type</returns>
        public virtual IQueryable<TEntity> Get(Expression<Func<TEntity, bool>> predicate)
        {
            return predicate == null ? _dbSet.AsQueryable() : _dbSet.Where(predicate).AsQueryable();
        }

        /// <summary>
        /// This will return one record
        /// </summary>
        /// <param name="predicate">Lambda Expression</param>
        /// <returns>Single of specified type</returns>
        public virtual TEntity GetOne(Expression<Func<TEntity, bool>> predicate)
        {
            // A null predicate returns null rather than the first row.
            return predicate != null ? _dbSet.FirstOrDefault(predicate) : default(TEntity);
        }


        /// <summary>
        /// This will return one record
        /// </summary>
        /// <param name="referenceObject">Reference object that has values</param>
        /// <returns>Single of specified type</returns>
        public virtual TEntity GetOne<TRefObject>(TRefObject referenceObject)
        {
            return referenceObject == null
                ? default(TEntity)
                    : GetOne(_predicateBuilder.Build<TEntity, TRefObject>(referenceObject));
        }

        /// <summary>
        /// This will remove one record based on the Id passed.
        /// </summary>
        /// <param name="id">Unique identifier</param>
        public virtual void Delete(int id)
        {
            // Find takes the key value, so this works only for entities with a single integer key.
            TEntity entity = _dbSet.Find(id);
            if (entity != null)
            {
                _dbSet.Remove(entity);
            }
        }

        public void RefreshEntity(TEntity entity) {
            ((IObjectContextAdapter)_context).ObjectContext.Refresh(RefreshMode.StoreWins, entity);
        }

        public virtual DbQuery<TEntity> Include(string path)
        {
            DbQuery<TEntity> query = (DbQuery<TEntity>)_dbSet.Include(path);
            return query;
        }

        /// <summary>
        /// This will remove on record based on the entity passed.
        /// </summary>
        /// <param name="entity">Entity of the specified type to be removed</param>
        public virtual void Delete(TEntity entity)
        {
            // Attaching first lets an entity from another context be removed; Remove throws on a
            // detached entity.
            if (_context.Entry(entity).State == EntityState.Detached)
            {
                _dbSet.Attach(entity);
            }
            _dbSet.Remove(entity);
        }

        /// <summary>
        /// This will update a record.
        /// </summary>
        /// <param name="entity">Entity of the specified type to be updated</param>
        public virtual void Update(TEntity entity) {
            // Attach then Modified marks every property changed, so all columns are written on
            // save.
            _dbSet.Attach(entity);
            _context.Entry(entity).State = EntityState.Modified;
        }

        /// <summary>
        /// This will add a new record record.
        /// </summary>
        /// <param name="entity">Entity of the specified type to be added</param>
        public virtual void Insert(TEntity entity) {
            _dbSet.Add(entity);
        }

        public DbEntityEntry<TEntity> Entry(TEntity entity)
        {
            return _context.Entry(entity);
        }
    }
}
