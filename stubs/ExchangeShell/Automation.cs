// Stand-in for Windows PowerShell's hosting API (System.Management.Automation) with the Exchange
// management snap-ins: the cmdlets the project runs work on a mailbox store kept in exchange.xml
// under STANDIN_DATA. Not Microsoft's code; only the members the project calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
    public class PSArgumentException : ArgumentException
    {
        public PSArgumentException(string message, string paramName) : base(message, paramName)
        {
        }
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string message) : base(message)
        {
        }
    }

    public class ParameterBindingException : Exception
    {
        public ParameterBindingException(string message) : base(message)
        {
        }
    }

    public class PSPropertyInfo
    {
        public PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class PSMemberInfoCollection : IEnumerable<PSPropertyInfo>
    {
        private readonly List<PSPropertyInfo> _items;

        internal PSMemberInfoCollection(List<PSPropertyInfo> items)
        {
            _items = items;
        }

        /// <summary>
        /// Null when the object has no such property.
        /// </summary>
        public PSPropertyInfo this[string name]
        {
            get { return _items.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<PSPropertyInfo> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PSObject
    {
        internal PSObject(IEnumerable<KeyValuePair<string, object>> properties)
        {
            Properties = new PSMemberInfoCollection(properties.Select(p => new PSPropertyInfo(p.Key, p.Value)).ToList());
        }

        public PSMemberInfoCollection Properties { get; private set; }
    }
}

namespace System.Management.Automation.Runspaces
{
    using StandIn;

    public class PSSnapInException : Exception
    {
    }

    /// <summary>
    /// A snap-in can be added only when the stand-in's store lists it as installed.
    /// </summary>
    public class RunspaceConfiguration
    {
        internal readonly List<string> SnapIns = new List<string>();

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (!ExchangeStore.Load().Root.Elements("snapin").Any(s => (string)s.Attribute("name") == name))
                throw new PSArgumentException(string.Format("The Windows PowerShell snap-in '{0}' is not installed on this computer.", name), "mshsnapinId");
            SnapIns.Add(name);
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration configuration)
        {
            return new Runspace(configuration);
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace(RunspaceConfiguration configuration)
        {
            Configuration = configuration;
        }

        internal RunspaceConfiguration Configuration { get; private set; }

        /// <summary>
        /// Open does nothing in this stub, and a pipeline runs whether or not it was called; in
        /// PowerShell a runspace must be opened before a pipeline on it can be invoked.
        /// </summary>
        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public void Dispose()
        {
        }
    }

    public class Command
    {
        public Command(string command)
        {
            CommandText = command;
            Parameters = new CommandParameterCollection();
        }

        public string CommandText { get; private set; }

        public CommandParameterCollection Parameters { get; private set; }
    }

    public class CommandParameterCollection : List<KeyValuePair<string, object>>
    {
        public void Add(string name, object value)
        {
            Add(new KeyValuePair<string, object>(name, value));
        }
    }

    public class PipelineReader<T>
    {
        private readonly List<T> _items;

        internal PipelineReader(List<T> items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public Collection<T> ReadToEnd()
        {
            var all = new Collection<T>(_items.ToList());
            _items.Clear();
            return all;
        }
    }

    /// <summary>
    /// Runs its commands once, each one's output feeding the next. A cmdlet's failure is written
    /// to Error (the run goes on with the next input); an unknown command throws.
    /// </summary>
    public class Pipeline : IDisposable
    {
        private readonly Runspace _runspace;
        private readonly List<object> _errors = new List<object>();
        private bool _invoked;

        internal Pipeline(Runspace runspace)
        {
            _runspace = runspace;
            Commands = new List<Command>();
            Error = new PipelineReader<object>(_errors);
        }

        public List<Command> Commands { get; private set; }

        public PipelineReader<object> Error { get; private set; }

        public Collection<PSObject> Invoke()
        {
            if (_invoked)
                throw new InvalidOperationException("The pipeline was already invoked.");
            _invoked = true;
            if (!_runspace.Configuration.SnapIns.Any())
                throw new CommandNotFoundException("The term '" + Commands[0].CommandText + "' is not recognized as the name of a cmdlet.");
            var shell = new ExchangeCmdlets();
            List<PSObject> input = null;
            foreach (var command in Commands)
                input = shell.Run(command.CommandText, command.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase), input, _errors);
            return new Collection<PSObject>(input);
        }

        public void Dispose()
        {
        }
    }
}
