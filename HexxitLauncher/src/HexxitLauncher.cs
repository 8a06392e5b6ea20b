/*
 * Picks a role, Client or Server, from a single argument or, when none is given, from the trimmed
 * text of role.txt in the program folder. It then runs Launcher.ps1 from that folder in an
 * in-process Windows PowerShell runspace, passing the role as -Role, after setting the execution
 * policy to Bypass for this process only. Any exception, including the first error record from
 * either PowerShell call, becomes an error dialog and exit code 1; success returns 0.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;

internal static class HexxitLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "role.txt");
            if (args.Length == 0 && File.Exists(file)) args = new[] { File.ReadAllText(file).Trim() };
            // The role must match "Client" or "Server" exactly, since the comparison is
            // case-sensitive, and any extra argument also fails.
            if (args.Length != 1 || (args[0] != "Client" && args[0] != "Server"))
                throw new InvalidOperationException("Use the CLIENT or SERVER update file beside Game.");
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.ps1");
            if (!File.Exists(script)) throw new FileNotFoundException("Extract the complete updater ZIP.", script);
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\WindowsPowerShell\v1.0");
            // Replaces the inherited module path for this process with the two standard Windows
            // PowerShell module folders, so the script loads modules only from there.
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(root, "Modules") + ";" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"WindowsPowerShell\Modules"));
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.ApartmentState = ApartmentState.STA;
                // With an STA apartment, the pipeline runs on the STA main thread itself rather
                // than on a separate runspace thread.
                runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runspace.Open();
                using (PowerShell shell = PowerShell.Create())
                {
                    shell.Runspace = runspace;
                    shell.AddCommand("Set-ExecutionPolicy").AddParameter("Scope", "Process").AddParameter("ExecutionPolicy", "Bypass").AddParameter("Force");
                    shell.Invoke();
                    if (shell.HadErrors) throw new InvalidOperationException(shell.Streams.Error[0].ToString());
                    // Clearing the commands and errors keeps the first call out of the second
                    // pipeline and out of Error[0].
                    shell.Commands.Clear();
                    shell.Streams.Error.Clear();
                    shell.AddCommand(script).AddParameter("Role", args[0]);
                    shell.Invoke();
                    if (shell.HadErrors) throw new InvalidOperationException(shell.Streams.Error[0].ToString());
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Hexxit 26", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
