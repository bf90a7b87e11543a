/*
 * Makes a shallow copy of an entity by reflection: a new instance of the entity's runtime type
 * receives the values of the public writable properties declared on that type, while relationship
 * properties are left unset.
 */
namespace Galnelor.ValneLix.Domain
{
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Reflection;

    /// <summary>
    /// Utilities Class for Entities
    /// </summary>
    public static class EntityUtils
    {
        /// <summary>
        /// Clones the specified entity.
        /// </summary>
        /// <param name="Entity">The Entity.</param>
        /// <returns>Cloned Entity</returns>
        public static EntityObject Clone(this EntityObject Entity)
        {
            // The runtime type is used rather than EntityObject, so the copy has the same derived
            // type; a null Entity throws here.
            System.Type ObjectType = Entity.GetType();
            // The type needs a public parameterless constructor, otherwise Activator throws.
            var copiedEntity = System.Activator.CreateInstance(ObjectType);
            // DeclaredOnly leaves out properties inherited from EntityObject or from a base entity
            // class.
            foreach (PropertyInfo p in ObjectType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.GetProperty | BindingFlags.SetProperty))
            {
                // Single references, entity collections and properties typed as another entity are
                // all skipped, so related objects are not carried over.
                if (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(EntityReference<>))
                    continue;

                if (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(EntityCollection<>))
                    continue;

                if (p.PropertyType.IsSubclassOf(typeof(EntityObject)))
                    continue;

                // Read-only properties are skipped; values are assigned as they are, so a
                // reference-type value such as an array ends up shared by both objects.
                if (p.CanWrite)
                    p.SetValue(copiedEntity, p.GetValue(Entity, null), null);
            }

            return (EntityObject)copiedEntity;
        }
    }
}
