using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Galnelor.ValneLix.Domain.Helpers
{
    /// <summary>
    /// Predicate Builder
    /// </summary>
    public class PredicateBuilder : IPredicateBuilder
    {
        /// <summary>
        /// Builds a expression that has criteria that matches properties in "refernceObject" with "TEntity" target type
        /// </summary>
        /// <typeparam name="TEntity">Target type </typeparam>
        /// <typeparam name="TRefObject">Reference type</typeparam>
        /// <param name="tRefObject">Reference Object</param>
        /// <returns>Expression used to build criteria into IQueryable</returns>
        public Expression<Func<TEntity, Boolean>> Build<TEntity, TRefObject>(TRefObject tRefObject)
        {
            // Only non-null properties of the reference object become criteria.
            IDictionary<string, object> fieldValues = GetFields(tRefObject);
            ParameterExpression param = Expression.Parameter(typeof(TEntity), "x");
            PropertyInfo[] targetObjectProperties = typeof(TEntity).GetProperties();
            // Properties are matched by exact, case-sensitive name; a type mismatch makes
            // Expression.Convert throw.
            var expressions = fieldValues.Where(x => targetObjectProperties.Any(y => y.Name.Equals(x.Key))).Select(x => GetBinaryExpression(param, x.Key, x.Value)).ToList();
            if (expressions.Count == 0)
            {
                throw new ArgumentException(@"None of the properties in the reference object matches
                                              the target object, or the values are null.
                                              Ref type: " + typeof(TRefObject).Name + " Entity type: " + typeof(TEntity).Name);
            }
            // All criteria are joined with AND, so an entity matches only if every listed property
            // is equal.
            BinaryExpression body = expressions.Aggregate((a, b) => Expression.AndAlso(a, b));
            LambdaExpression lambda = Expression.Lambda(body, new List<ParameterExpression> { param });
            return lambda as Expression<Func<TEntity, Boolean>>;
        }

        /// <summary>
        /// Gets the field name and field value from "entity"
        /// </summary>
        /// <typeparam name="TRefObject">The type of the ref object.</typeparam>
        /// <param name="entity">The entity.</param>
        /// <returns>IDictionary&lt;System.String, System.Object&gt;.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when the value of entity is null</exception>
        public IDictionary<string, object> GetFields<TRefObject>(TRefObject entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("Value of 'entity' cannot be null");
            }
            Type refType = entity.GetType();
            // Each getter runs twice, once for the null check and once for the value.
            var dict = refType.GetProperties().Where(x => x.GetValue(entity, null) != null).ToDictionary(x => x.Name, x => x.GetValue(entity));
            return dict;
        }

        /// <summary>
        /// Gets the binary expression.
        /// </summary>
        /// <param name="paramExpression">The type of the parameter.</param>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="paramValue">The param value.</param>
        /// <returns>BinaryExpression.</returns>
        public BinaryExpression GetBinaryExpression(ParameterExpression paramExpression, string paramName, object paramValue)
        {
            MemberExpression property = Expression.Property(paramExpression, paramName);
            // Converts the constant to the property type so, for example, an int value compares
            // with a nullable int property.
            return Expression.Equal(property, Expression.Convert(Expression.Constant(paramValue), property.Type));
        }
    }
}
