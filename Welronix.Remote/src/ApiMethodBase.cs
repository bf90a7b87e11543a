/*
 * Lets API method classes copy the settings from the ApiMethodAttribute on their own type into
 * properties, which callers read once ProcessAttributes has returned true.
 */
using System;
using System.Linq;
using Welronix.Remote.Session;
using Welronix.Log;
using Welronix.Serialization;

namespace Welronix.Remote
{
	public abstract class ApiMethodBase
	{
		public virtual string Name { get; protected set; }

        public string Version { get; protected set; }

        public bool Singleton { get; protected set; }

        public int Access { get; protected set; }

        public int MessageTypes { get; protected set; }

        public string[] RequiredUserPrivileges { get; protected set; }

        protected bool ProcessAttributes()
        {
            // Passing false means only an attribute placed directly on the concrete type counts.
            // One on a base class is not found here, so a subclass without its own attribute
            // returns false.
            object[] attrs = this.GetType().GetCustomAttributes(typeof(ApiMethodAttribute), false);
            if (attrs.Length == 1)
            {
                ApiMethodAttribute methodAttr = attrs[0] as ApiMethodAttribute;

                this.Name = methodAttr.Name;
                this.Version = methodAttr.Version;
                this.Singleton = methodAttr.Singleton;
                // The two enum values are kept as their int values.
                this.Access = (int)methodAttr.SessionType;
                this.MessageTypes = (int)methodAttr.MessageType;
                // An empty privilege list is turned into null, so callers test
                // RequiredUserPrivileges for null rather than for length zero.
                this.RequiredUserPrivileges = (methodAttr.RequiredUserPrivileges != null && methodAttr.RequiredUserPrivileges.Count > 0 ? methodAttr.RequiredUserPrivileges.ToArray() : null);

                return true;
            }
            
            // With no attribute the properties keep whatever values they had.
            return false;
        }
	}
}
