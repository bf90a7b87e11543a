using System;
using System.Reflection;
using System.Xml;
using Welronix.Util;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Welronix.Collection;

namespace Welronix.Remote.Service
{
    /// <summary>
    /// Creates services by the lower-cased name of their DomainServiceType, found by reflection.
    /// </summary>
    public class DomainServiceFactory
    {
        #region Static
        /// <summary>
        /// Dictionary that has all the types found in this assembly
        /// First is service type name and Second is type
        /// </summary>
        private static readonly Dictionary<String, Welronix.Collection.Tuple<Type, String, bool>> serviceTypes;

        /// <summary>
        /// Runs once before first use; an exception here makes the type unusable for the process
        /// lifetime.
        /// </summary>
        static DomainServiceFactory()
        {
            serviceTypes = new Dictionary<String, Welronix.Collection.Tuple<Type, String, bool>>();

            RegisterClasses();
        }

        /// <summary>
        /// Enumeraties all types in this assembly that are domain services. Registers them in the factory.
        /// </summary>
        private static void RegisterClasses()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (Type t in asm.GetTypes())
            {
                // Does the type implement IDomainService, is not abstract and is actually a class
                if (typeof(IDomainService).IsAssignableFrom(t) && !t.IsAbstract && t.IsClass)
                {
                    // Create object without initializing (no constructor called), cast as domainservice
                    var x = FormatterServices.GetUninitializedObject(t) as IDomainService;
                    // add to factory
                    lock (serviceTypes)
                    {
                        // Add throws on a duplicate key, so two classes returning the same
                        // ServiceType break the static constructor.
                        serviceTypes.Add(x.ServiceType.ToString().ToLower(), new Welronix.Collection.Tuple<Type, String, bool>(t, x.ServiceTypeDescription.NotNull(), x.AutoCreate));
                    }
                }
            }
        }

        public static Type GetType(string typename)
        {
            Welronix.Collection.Tuple<Type, string, bool> t;
            
            // Try find type, log exception if failure
            lock (serviceTypes)
            {
                // Lookup is case-insensitive because keys are stored lower-cased.
                serviceTypes.TryGetValue(typename.ToLower(), out t);
            }
            if (t == null)
                throw new Exception("Failed to find type for servicetype: " + typename.NotNull());
            return t.First;
        }

        /// <summary>
        /// Call this to create an uninitialized service (no default constructor called)
        /// </summary>
        /// <param name="typename"></param>        
        public static IDomainService CreateUninitializedService(String typename)
        {
            // Fields stay default, including a null ScheduleConfig.
            return FormatterServices.GetUninitializedObject(GetType(typename)) as IDomainService;
        }

        /// <summary>
        /// Call this to create an initialized service (default constructor)
        /// </summary>
        /// <param name="typename"></param>        
        public static IDomainService CreateInitializedService(String typename)
        {
            return Activator.CreateInstance(GetType(typename)) as IDomainService;
        }

        /// <summary>
        /// Create service from xmlnode
        /// </summary>        
        public static IDomainService CreateService(XmlNode node)
        {
            // Needs a public (XmlNode) constructor; the element name selects the type.
            return Activator.CreateInstance(GetType(node.Name), node) as IDomainService;
        }

        public static List<Pair<String, String>> ListServices()
        {
            List<Pair<String, String>> list = new List<Pair<string, string>>();
            lock (serviceTypes)
            {
                foreach (var kvp in serviceTypes)
                {
                    list.Add(new Pair<string, string>(kvp.Key, kvp.Value.Second));
                }
            }
            return list;
        }

        /// <summary>
        /// Keys of the services whose AutoCreate is true.
        /// </summary>
        public static List<String> ListAutoCreateServices()
        {
            List<String> list = new List<String>();
            lock (serviceTypes)
            {
                foreach (var kvp in serviceTypes)
                {
                    if (kvp.Value.Third)
                    {
                        list.Add(kvp.Key);
                    }
                }
            }
            return list;
        }
        #endregion
    }
}
