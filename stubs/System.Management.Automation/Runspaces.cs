// Stand-in for the PowerShell engine's runspaces (System.Management.Automation.Runspaces): a
// pipeline of commands is handed to the PowerShell command line pwsh, which runs it in a new process.
using System;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    /// <summary>Each pipeline runs in its own pwsh process, so no state is kept between pipelines.</summary>
    public class Runspace : IDisposable
    {
        private bool _opened;

        internal Runspace()
        {
        }

        public void Open()
        {
            _opened = true;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        internal void CheckOpened()
        {
            if (!_opened)
            {
                throw new InvalidOperationException("The runspace is not opened.");
            }
        }

        public void Dispose()
        {
            _opened = false;
        }
    }

    public class Pipeline
    {
        private readonly Runspace _runspace;

        internal Pipeline(Runspace runspace)
        {
            _runspace = runspace;
        }

        public CommandCollection Commands { get; } = new CommandCollection();

        /// <summary>Runs the commands piped one into the next; a terminating error throws RuntimeException.</summary>
        public Collection<PSObject> Invoke()
        {
            _runspace.CheckOpened();
            var result = PwshHost.Run(new[] { Commands });
            result.ThrowIfStopped();
            return result.Output;
        }
    }

    public class CommandCollection : Collection<Command>
    {
    }

    /// <summary>A command by name, or a script (run dot-sourced, as PowerShell runs an added script).</summary>
    public class Command
    {
        public Command(string command) : this(command, false)
        {
        }

        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }

        public bool IsScript { get; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        /// <summary>A switch parameter.</summary>
        public void Add(string name)
        {
            Add(new CommandParameter(name));
        }

        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }
    }

    public class CommandParameter
    {
        public CommandParameter(string name)
        {
            Name = name;
            IsSwitch = true;
        }

        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }

        internal bool IsSwitch { get; }
    }
}
