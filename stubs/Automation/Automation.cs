// Stand-in for Windows PowerShell's API (System.Management.Automation.dll, not served for net48):
// runspaces, pipelines, commands and PSObjects, with only the members that ExchangeManagementShell
// calls. The commands that a pipeline runs (the Exchange snap-in's cmdlets, the ServerManager
// module's Get-WindowsFeature and Where-Object) are in Cmdlets.cs.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Security;

namespace System.Management.Automation
{
    public class PSObject
    {
        readonly object m_base;

        /// <summary>
        /// A null base object is accepted here, and ToString then gives an empty string; Windows
        /// PowerShell's PSObject constructor throws on null instead.
        /// </summary>
        public PSObject(object obj) { m_base = obj; }

        /// <summary>
        /// Holds only the properties added through Add; Windows PowerShell's PSObject also adapts
        /// the base object's own public properties into this collection.
        /// </summary>
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();

        internal PSObject Add(string name, object value)
        {
            Properties.Add(new PSPropertyInfo(name, value));
            return this;
        }

        public override string ToString() => m_base == null ? string.Empty : m_base.ToString();
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        readonly List<T> m_items = new List<T>();
        internal void Add(T item) => m_items.Add(item);
        public T this[string name] => m_items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ScriptBlock
    {
        readonly string m_text;
        ScriptBlock(string text) { m_text = text; }
        public static ScriptBlock Create(string script) => new ScriptBlock(script);
        public override string ToString() => m_text;
    }

    public struct SwitchParameter
    {
        readonly bool m_present;
        public SwitchParameter(bool isPresent) { m_present = isPresent; }
        public bool ToBool() => m_present;
        public override string ToString() => m_present.ToString();
    }

    public class ErrorRecord
    {
        readonly string m_message;
        internal ErrorRecord(string message) { m_message = message; }
        public override string ToString() => m_message;
    }

    public class PSCredential
    {
        /// <summary>
        /// Both arguments are dropped here, while PowerShell's PSCredential keeps them for its
        /// UserName and Password properties.
        /// </summary>
        public PSCredential(string userName, SecureString password) { }
    }

    public class PSSnapInException : Exception { }

    public class PSArgumentException : ArgumentException
    {
        readonly string m_message;
        public PSArgumentException(string message, string paramName) : base(message, paramName) { m_message = message; }
        public override string Message => m_message;
    }

    public class CommandNotFoundException : Exception
    {
        internal CommandNotFoundException(string name)
            : base($"The term '{name}' is not recognized as the name of a cmdlet, function, script file, or operable program. " +
                   "Check the spelling of the name, or if a path was included, verify that the path is correct and try again.") { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        internal int[] Exchange;                    // the Exchange setup numbers once its snap-in is added

        RunspaceConfiguration() { }

        public static RunspaceConfiguration Create() => new RunspaceConfiguration();

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            int[] setup = Cmdlets.ExchangeSetup();
            string snapIn = setup == null ? null : setup[0] == 8 ? "Microsoft.Exchange.Management.PowerShell.Admin"
                          : setup[0] == 14 ? "Microsoft.Exchange.Management.PowerShell.E2010" : null;
            if (!string.Equals(name, snapIn, StringComparison.OrdinalIgnoreCase))
            {
                throw new PSArgumentException($"The Windows PowerShell snap-in '{name}' is not installed on this machine.", "name");
            }
            Exchange = setup;
        }
    }

    public class InitialSessionState
    {
        internal readonly List<string> Modules = new List<string>();
        public static InitialSessionState CreateDefault() => new InitialSessionState();
        public void ImportPSModule(string[] name) => Modules.AddRange(name);
    }

    public enum AuthenticationMechanism { Kerberos = 6 }

    public class WSManConnectionInfo
    {
        /// <summary>
        /// The URI, shell URI and credential are ignored, and CreateRunspace ignores the connection
        /// as well, so no remote session is made; PowerShell connects to the given URI with the
        /// given credential when such a runspace opens.
        /// </summary>
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential) { }
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration) => new Runspace(runspaceConfiguration?.Exchange, false);

        public static Runspace CreateRunspace(InitialSessionState initialSessionState) =>
            new Runspace(null, initialSessionState.Modules.Contains("ServerManager", StringComparer.OrdinalIgnoreCase));

        // The remote Exchange shell offers the cmdlets of the Exchange version installed.
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo) => new Runspace(Cmdlets.ExchangeSetup(), false);
    }

    public class Runspace
    {
        internal readonly int[] Exchange;
        internal readonly bool ServerManager;
        internal bool Opened;

        internal Runspace(int[] exchange, bool serverManager) { Exchange = exchange; ServerManager = serverManager; }

        /// <summary>
        /// Open only sets a flag, so a runspace can be opened twice or reopened after Close;
        /// PowerShell throws in both cases.
        /// </summary>
        public void Open() => Opened = true;

        public void Close() => Opened = false;

        public Pipeline CreatePipeline() => new Pipeline(this);
    }

    public class Pipeline
    {
        readonly Runspace m_runspace;

        internal Pipeline(Runspace runspace) { m_runspace = runspace; }

        public CommandCollection Commands { get; } = new CommandCollection();
        public PipelineReader<object> Error { get; private set; } = new PipelineReader<object>(new object[0]);
        public PipelineReader<PSObject> Output { get; private set; } = new PipelineReader<PSObject>(new PSObject[0]);

        // Runs the commands in turn, each one getting the previous one's output as its input.
        public Collection<PSObject> Invoke()
        {
            if (!m_runspace.Opened)
            {
                throw new InvalidOperationException("Cannot perform operation because the runspace is not in the 'Opened' state.");
            }
            // Each call resolves and runs the commands anew, whereas a PowerShell Pipeline can be
            // invoked only once and throws on a later call.
            var cmdlets = Commands.Select(c => Cmdlets.Find(m_runspace, c.CommandText) ?? throw new CommandNotFoundException(c.CommandText)).ToList();
            var errors = new List<object>();
            List<PSObject> data = null;
            for (int i = 0; i < cmdlets.Count; i++)
            {
                data = Cmdlets.Run(cmdlets[i], Commands[i].Parameters, data, errors, m_runspace.Exchange);
            }
            data = data ?? new List<PSObject>();
            Error = new PipelineReader<object>(errors);
            Output = new PipelineReader<PSObject>(data);
            return new Collection<PSObject>(data);
        }
    }

    public class PipelineReader<T>
    {
        readonly Queue<T> m_items;
        internal PipelineReader(IEnumerable<T> items) { m_items = new Queue<T>(items); }
        public int Count => m_items.Count;
        public T Read() => m_items.Count > 0 ? m_items.Dequeue() : default(T);

        public Collection<T> ReadToEnd()
        {
            var all = new Collection<T>(m_items.ToList());
            m_items.Clear();
            return all;
        }
    }

    public class CommandCollection : Collection<Command> { }

    public class Command
    {
        public Command(string command) { CommandText = command; }
        public string CommandText { get; }
        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name) => Add(new CommandParameter(name, null));
        public void Add(string name, object value) => Add(new CommandParameter(name, value));
    }

    public class CommandParameter
    {
        public CommandParameter(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }
}
