using System;
using System.Linq.Expressions;

namespace Galnelor.ValneLix.Domain.Helpers
{
    /// <summary>
    /// This is used to build dynamic lambda expressions
    /// </summary>
    public interface IPredicateBuilder
    {
        /// <summary>
        /// Builds a filter expression for TEntity from the given reference object.
        /// </summary>
        Expression<Func<TEntity, bool>> Build<TEntity, TRefObject>(TRefObject type);
    }
}
