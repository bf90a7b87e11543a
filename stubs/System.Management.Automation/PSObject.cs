// Stand-in for the PowerShell engine's PSObject (System.Management.Automation): an output object
// brought back from the PowerShell command line pwsh, with its text, base value, properties and
// methods as pwsh reported them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly string _text;

        internal PSObject(string text, object baseObject, IEnumerable<PSPropertyInfo> properties, IEnumerable<PSMethodInfo> methods)
        {
            _text = text;
            BaseObject = baseObject;
            Properties = new PSMemberInfoCollection<PSPropertyInfo>(properties);
            Methods = new PSMemberInfoCollection<PSMethodInfo>(methods);
        }

        /// <summary>A string, number, character or boolean as such; any other object as its text.</summary>
        public object BaseObject { get; }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; }

        public PSMemberInfoCollection<PSMethodInfo> Methods { get; }

        public override string ToString()
        {
            return _text;
        }
    }

    /// <summary>Members by name; names match ignoring case, as in PowerShell.</summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> _members;

        internal PSMemberInfoCollection(IEnumerable<T> members)
        {
            _members = members.ToList();
        }

        public T this[string name]
        {
            get { return _members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class PSMemberInfo
    {
        protected PSMemberInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PSPropertyInfo : PSMemberInfo
    {
        internal PSPropertyInfo(string name, object value) : base(name)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class PSMethodInfo : PSMemberInfo
    {
        internal PSMethodInfo(string name) : base(name)
        {
        }
    }

    /// <summary>A method defined by a script (such as a ToString override); Script is the script's text.</summary>
    public class PSScriptMethod : PSMethodInfo
    {
        internal PSScriptMethod(string name, string script) : base(name)
        {
            Script = script;
        }

        public string Script { get; }
    }
}
