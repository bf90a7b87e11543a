// Stand-in for the PowerShell engine's PowerShell class (System.Management.Automation): the added
// scripts and commands are handed to the PowerShell command line pwsh, and its output, error
// records and terminating error are brought back.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>
    /// As in PowerShell, commands stay added after Invoke, so each Invoke runs all of them again;
    /// every Invoke runs in a new pwsh process, so a later Invoke sees what the earlier ones defined
    /// only because they are run again.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        private readonly List<List<Command>> _statements = new List<List<Command>> { new List<Command>() };

        private PowerShell()
        {
        }

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public bool HadErrors => Streams.Error.Count > 0;

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        /// <summary>Adds a script to the current statement's pipeline.</summary>
        public PowerShell AddScript(string script)
        {
            _statements.Last().Add(new Command(script, true));
            return this;
        }

        public PowerShell AddCommand(string cmdlet)
        {
            _statements.Last().Add(new Command(cmdlet));
            return this;
        }

        /// <summary>A switch parameter of the last added command.</summary>
        public PowerShell AddParameter(string parameterName)
        {
            _statements.Last().Last().Parameters.Add(parameterName);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            _statements.Last().Last().Parameters.Add(parameterName, value);
            return this;
        }

        /// <summary>Starts a new statement; what follows does not take the previous output as input.</summary>
        public PowerShell AddStatement()
        {
            _statements.Add(new List<Command>());
            return this;
        }

        /// <summary>Returns the output; error records go to Streams.Error; a terminating error throws RuntimeException.</summary>
        public Collection<PSObject> Invoke()
        {
            var result = PwshHost.Run(_statements);
            Streams.Error.Clear();
            foreach (var error in result.Errors)
            {
                Streams.Error.Add(error);
            }
            result.ThrowIfStopped();
            return result.Output;
        }

        public void Dispose()
        {
        }
    }

    public sealed class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public class ErrorRecord
    {
        internal ErrorRecord(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }
}
