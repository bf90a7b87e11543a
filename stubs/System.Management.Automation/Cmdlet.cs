// Stand-in for the cmdlet-hosting part of the PowerShell engine (System.Management.Automation):
// a cmdlet is run straight from .NET code, as Cmdlet.Invoke does, without a PowerShell pipeline.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        private List<object> _output;

        protected virtual void BeginProcessing()
        {
        }

        protected virtual void ProcessRecord()
        {
        }

        protected virtual void EndProcessing()
        {
        }

        /// <summary>Writes one object to the output, as it is (a collection stays one object).</summary>
        public void WriteObject(object sendToPipeline)
        {
            if (_output == null)
            {
                throw new InvalidOperationException("WriteObject may only be called while the cmdlet is invoked.");
            }
            _output.Add(sendToPipeline);
        }

        /// <summary>Runs BeginProcessing, ProcessRecord and EndProcessing; returns what WriteObject wrote.</summary>
        public IEnumerable Invoke()
        {
            _output = new List<object>();
            try
            {
                BeginProcessing();
                ProcessRecord();
                EndProcessing();
                return _output;
            }
            finally
            {
                _output = null;
            }
        }

        public IEnumerable<T> Invoke<T>()
        {
            return Invoke().Cast<T>().ToList();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; }

        public string NounName { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public int Position { get; set; } = int.MinValue;

        public bool Mandatory { get; set; }

        public bool ValueFromPipeline { get; set; }

        public bool ValueFromPipelineByPropertyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateNotNullOrEmptyAttribute : Attribute
    {
    }

    public static class VerbsCommon
    {
        public const string Get = "Get";

        public const string Open = "Open";
    }
}
