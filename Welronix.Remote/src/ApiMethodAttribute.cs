/*
 * Marks a class as a remote API method and records its name, version, the session and message
 * types it accepts, the user privileges it requires and whether it is a singleton. The attribute
 * may appear once per class and is inherited by subclasses.
 */
using System;
using System.Collections.Generic;
using Welronix.Remote.Session;

namespace Welronix.Remote
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ApiMethodAttribute : Attribute
    {
        public string Name { get; private set; }

        public string Version { get; private set; }

        public SessionType SessionType { get; private set; }

        public MessageType MessageType { get; private set; }

        public List<string> RequiredUserPrivileges { get; private set; }

        public bool Singleton { get; private set; }

        public ApiMethodAttribute(string name, string version, SessionType sessiontype, MessageType messagetype, string[] requireduserprivs, bool singleton)
        {
            this.Name = name;
            this.Version = version;
            this.SessionType = sessiontype;
            this.MessageType = messagetype;
            this.Singleton = singleton;

            // A null privilege array becomes an empty list, so this constructor never leaves
            // RequiredUserPrivileges null.
            this.RequiredUserPrivileges = (requireduserprivs != null ? new List<string>(requireduserprivs) : new List<string>());
        }

        public override string ToString()
        {
            return "MethodName : " + this.Name;
        }
    }
}
