/*
 * Stand-in for Windows PowerShell's System.Management.Automation, which exists on Windows only. It
 * holds just what HexxitLauncher calls and hands each command to the real PowerShell, pwsh found on
 * PATH, as "pwsh -NoProfile -NonInteractive [-ExecutionPolicy P] -File <command> -<Name> [value]...".
 * pwsh's output goes to this console, and each line it writes on its error stream becomes one error
 * record. Set-ExecutionPolicy -Scope Process sets state of this process, which pwsh on Linux refuses,
 * so the runspace keeps that policy itself and hands it to the pwsh runs that follow.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { Default, UseCurrentThread }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() { return new Runspace(); }
    }

    /// <summary>
    /// Each command runs in its own pwsh process, so the apartment and thread options change
    /// nothing; only the process-scoped execution policy is kept between pipelines.
    /// </summary>
    public sealed class Runspace : IDisposable
    {
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        internal string ExecutionPolicy;
        public void Open() { }
        public void Dispose() { }
    }
}

namespace System.Management.Automation
{
    /// <summary>
    /// One command of the pipeline: its name and its parameters in order, a null value marking a
    /// switch.
    /// </summary>
    internal sealed class Command
    {
        internal string Name;
        internal readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();
    }

    public sealed class PSCommand
    {
        internal readonly List<Command> List = new List<Command>();
        public void Clear() { List.Clear(); }
    }

    public sealed class ErrorRecord
    {
        readonly string text;
        internal ErrorRecord(string text) { this.text = text; }
        public override string ToString() { return text; }
    }

    public sealed class PSDataStreams
    {
        public readonly List<ErrorRecord> Error = new List<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        public Runspace Runspace { get; set; }
        public PSCommand Commands { get; } = new PSCommand();
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public bool HadErrors { get { return Streams.Error.Count > 0; } }

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddCommand(string name) { Commands.List.Add(new Command { Name = name }); return this; }
        public PowerShell AddParameter(string name) { return AddParameter(name, null); }
        public PowerShell AddParameter(string name, object value)
        {
            Commands.List[Commands.List.Count - 1].Parameters.Add(new KeyValuePair<string, object>(name, value));
            return this;
        }

        /// <summary>
        /// Runs the commands one after another; their output is not collected but shown on the
        /// console.
        /// </summary>
        public void Invoke()
        {
            foreach (Command command in Commands.List)
            {
                if (command.Name == "Set-ExecutionPolicy" && command.Parameters.Contains(new KeyValuePair<string, object>("Scope", "Process")))
                {
                    Runspace.ExecutionPolicy = Convert.ToString(command.Parameters.Find(p => p.Key == "ExecutionPolicy").Value);
                    continue;
                }
                StringBuilder line = new StringBuilder("-NoProfile -NonInteractive");
                if (Runspace.ExecutionPolicy != null) line.Append(" -ExecutionPolicy ").Append(Quote(Runspace.ExecutionPolicy));
                line.Append(" -File ").Append(Quote(command.Name));
                foreach (KeyValuePair<string, object> p in command.Parameters)
                {
                    line.Append(" -").Append(p.Key);
                    if (p.Value != null) line.Append(' ').Append(Quote(Convert.ToString(p.Value)));
                }
                ProcessStartInfo info = new ProcessStartInfo("pwsh", line.ToString()) { UseShellExecute = false, RedirectStandardError = true };
                info.EnvironmentVariables["NO_COLOR"] = "1";
                using (Process pwsh = Process.Start(info))
                {
                    string error;
                    while ((error = pwsh.StandardError.ReadLine()) != null) if (error.Trim().Length > 0) Streams.Error.Add(new ErrorRecord(error));
                    pwsh.WaitForExit();
                }
            }
        }

        static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

        public void Dispose() { }
    }
}
