// Runs the built programs under mono as a user would, each on its own copy of the files it needs.
// The dialogs need a display (the tests run under xvfb-run); xdotool presses their OK button.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Helpers shared by the test classes below: they find the repository and the build output, give
/// each test its own copy of the files, and run a built program under mono, collecting its exit
/// code, output and error text.
/// </summary>
static class Run
{
    /// <summary>
    /// Walks up from the test binary's directory, one parent at a time, until a directory holding
    /// Hexxit.slnx is found.
    /// </summary>
    public static readonly string Root = Up(AppContext.BaseDirectory);
    /// <summary>
    /// Parent of the test's own output directory: for a base directory ending in
    /// bin/Release/&lt;framework&gt;/ this is Release, so the programs are looked up in the same
    /// configuration as the tests.
    /// </summary>
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;

    /// <summary>
    /// TrimEnd is needed because Path.GetDirectoryName of a path ending in '/' returns that same
    /// directory, so the walk would never climb.
    /// </summary>
    static string Up(string dir) => File.Exists(Path.Combine(dir, "Hexxit.slnx")) ? dir : Up(Path.GetDirectoryName(dir.TrimEnd('/')));

    /// <summary>
    /// For example, Output("HexxitServer") gives Root/HexxitServer/bin/&lt;Config&gt;/net48.
    /// </summary>
    public static string Output(string part) => Path.Combine(Root, part, "bin", Config, "net48");

    /// <summary>
    /// Each copy goes to a new temp directory named with a GUID, so tests never share or see each
    /// other's files; directories are made before files so that every copy has its parent.
    /// </summary>
    public static string Copy(string from)
    {
        string to = Path.Combine(Path.GetTempPath(), "hexxit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(to);
        foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(d.Replace(from, to));
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(f, f.Replace(from, to));
        return to;
    }

    /// <summary>
    /// Runs mono exe args and writes the input once a line of output contains after, or at once.
    /// With a dialog title, presses Return on that dialog until the program ends.
    /// </summary>
    public static (int code, string output, string error) Mono(string exe, string args, string dialog = null, string javaHome = null, string after = null, string input = "")
    {
        // Only exe is quoted; args is passed through as it stands, so callers split arguments with
        // spaces.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // JAVA_HOME is removed so the caller's environment cannot pick the Java; only the javaHome
        // argument sets it.
        info.Environment.Remove("JAVA_HOME");
        if (javaHome != null) info.Environment["JAVA_HOME"] = javaHome;
        using Process p = Process.Start(info);
        // Standard error is read in the background while standard output is read, so neither pipe
        // can fill up and stall the program.
        Task<string> error = p.StandardError.ReadToEndAsync();
        Task<string> output = Task.Run(() =>
        {
            string line, text = "";
            // With no trigger text, the input is written at once and stdin is closed, so the
            // program sees end of input after it.
            if (after == null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                text += line + "\n";
                // The input goes in only once: after is cleared on the first matching line, and
                // stdin is closed after writing.
                if (after != null && line.Contains(after)) { after = null; p.StandardInput.Write(input); p.StandardInput.Close(); }
            }
            return text;
        });
        bool shown = false;
        // Up to 120 tries, 500 ms apart (about 60 s), while the program is still running; the
        // title is anchored with ^ and $, so only a window with exactly that title gets the Return
        // key.
        for (int i = 0; dialog != null && i < 120 && !p.WaitForExit(500); i++)
        {
            using Process x = Process.Start("xdotool", new[] { "search", "--name", "^" + dialog + "$", "windowfocus", "--sync", "key", "Return" });
            x.WaitForExit();
            // xdotool exits with 0 only when it found the window, so shown records that the dialog
            // appeared at least once.
            shown |= x.ExitCode == 0;
        }
        // Allows 60 more seconds, then kills the program and its child processes.
        if (!p.WaitForExit(60000)) p.Kill(true);
        Assert.True(dialog == null || shown, "no dialog titled " + dialog);
        // Result waits for both streams to reach their end.
        return (p.ExitCode, output.Result, error.Result);
    }
}

public class LauncherTests
{
    /// <summary>
    /// A fresh copy of the launcher build; a given script replaces its Launcher.ps1.
    /// </summary>
    static string Install(string script = null)
    {
        string dir = Run.Copy(Run.Output("HexxitLauncher"));
        if (script != null) File.WriteAllText(Path.Combine(dir, "Launcher.ps1"), script);
        return dir;
    }

    [Fact]
    public void RunsTheScriptForTheRoleFromTheArgumentOrRoleTxt()
    {
        string dir = Install();
        var server = Run.Mono(Path.Combine(dir, "HexxitLauncher.exe"), "Server");
        Assert.Equal((0, "Hexxit 26 updater started for the Server role.\n"), (server.code, server.output));
        // With an empty argument the role comes from role.txt; the leading space and CRLF must be
        // trimmed for the role to read as Client.
        File.WriteAllText(Path.Combine(dir, "role.txt"), " Client\r\n");
        var client = Run.Mono(Path.Combine(dir, "HexxitLauncher.exe"), "");
        Assert.Equal((0, "Hexxit 26 updater started for the Client role.\n"), (client.code, client.output));
    }

    /// <summary>
    /// Refused cases: a lowercase role, two roles, no Launcher.ps1, and a script that writes an
    /// error; each must end with exit code 1 after a dialog titled Hexxit 26.
    /// </summary>
    [Theory]
    [InlineData("server", null)]
    [InlineData("Client Server", null)]
    [InlineData("Server", "")]
    [InlineData("Server", "param($Role) Write-Error \"cannot update $Role\"")]
    public void RefusesWithTheDialog(string args, string script)
    {
        string dir = Install(script);
        // An empty script marks the missing-script case: Install writes an empty Launcher.ps1,
        // which is then deleted.
        if (script == "") File.Delete(Path.Combine(dir, "Launcher.ps1"));
        Assert.Equal(1, Run.Mono(Path.Combine(dir, "HexxitLauncher.exe"), args, dialog: "Hexxit 26").code);
    }
}

public class ServerTests
{
    static readonly string Exe = Path.Combine(Run.Output("HexxitServer"), "HexxitServer.exe");
    static readonly string Java = Path.Combine(Run.Root, "stubs", "java");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own copy of stubs/server.
    /// </summary>
    readonly string root = Run.Copy(Path.Combine(Run.Root, "stubs", "server"));
    readonly int port;

    public ServerTests()
    {
        // Binding to port 0 makes the system pick a free port; the listener is stopped at once so
        // the server can bind it, and it replaces 25565 in server.properties.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Write("Game/server.properties", File.ReadAllText(Path.Combine(root, "Game/server.properties")).Replace("25565", port.ToString()));
        Write("Game/eula.txt", "eula=true\n");
    }

    void Write(string file, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))); File.WriteAllText(Path.Combine(root, file), text); }
    string Report() => File.ReadAllText(Path.Combine(root, ".hexxit/server-start-report.json"));

    [Fact]
    public void PreflightPassesAndWritesTheReport()
    {
        // maxRamGB 6 from the settings file must show up in the report as max_ram_gb 6; the second
        // run shows that --memory 8 overrides it, with the options in a different order.
        Write(".hexxit/server-start.json", "{\"maxRamGB\":6}");
        Write("Game/world/structure-authority-history.json", "{\"schema\":1,\"tainted\":false}");
        var settings = Run.Mono(Exe, "--root " + root + " --check-only");
        Assert.Equal((0, "Server preflight PASS\n"), (settings.code, settings.output));
        Assert.Contains("\"max_ram_gb\":6,", Report());
        Assert.Equal(0, Run.Mono(Exe, "--check-only --memory 8 --root " + root).code);
        string report = Report();
        foreach (string part in new[] { "\"version\":\"26.0.0\"", "\"max_ram_gb\":8,", "\"port\":" + port + ",", "\"hexxit-core-26.0.0.jar\":\"81003f00d8bacb0edbd59d500d3104c0e7a9ecd27841c3e6d2db5d3fbf3bc07d\"", "\"new_world\":true", "\"status\":\"present\"" })
            Assert.Contains(part, report);
    }

    [Fact]
    public void StartsJavaInGameAndRelaysBothWays()
    {
        Write(".hexxit/server-start.json", "{\"pvp\":false,\"maxRamGB\":6}");
        // Console input is sent only after the server has printed "> gamerule", so the test can
        // check that the pvp setting was applied before the relayed say and stop.
        var run = Run.Mono(Exe, "--root " + root, javaHome: Java, after: "> gamerule", input: "say hello\nstop\n");
        Assert.Equal(0, run.code);
        // -Xmx6G comes from maxRamGB 6, and nogui appears because --gui is not given.
        Assert.Contains("arguments: -Xms1G -Xmx6G @libraries/net/minecraftforge/forge/26.3-66.1.5/win_args.txt nogui\n", run.output);
        Assert.Matches("Done \\(.*\n.*> gamerule minecraft:pvp false\n.*> say hello\n.*> stop\n", run.output);
    }

    [Fact]
    public void JavaArgumentWinsAndTheServersExitCodeIsKept()
    {
        // A fake java: it answers -version with version 25 on stderr, otherwise echoes its
        // arguments and exits with 7; 0x1ED is mode 0755, which makes it executable.
        Write("java", "#!/bin/sh\n[ \"$1\" = -version ] && { echo 'version \"25\"' >&2; exit 0; }\necho \"$*\"\nexit 7\n");
        File.SetUnixFileMode(Path.Combine(root, "java"), (UnixFileMode)0x1ED);
        var run = Run.Mono(Exe, "--gui --root " + root + " --java " + Path.Combine(root, "java"), javaHome: Java);
        // --java wins over JAVA_HOME, and with no RAM setting -Xmx4G is used; nogui is left out
        // because of --gui. The first output line is skipped, and only the line after it is
        // compared.
        Assert.Equal((7, "-Xms1G -Xmx4G @libraries/net/minecraftforge/forge/26.3-66.1.5/win_args.txt\n"), (run.code, run.output.Split('\n', 2)[1]));
    }

    [Theory]
    [InlineData("Game/eula.txt", "eula=TRUE\n", "", "Accept the Minecraft EULA")]
    [InlineData("Game/mods/hexxit-core-26.0.0.jar", "changed", "", "Installed mod mismatch: hexxit-core-26.0.0.jar")]
    [InlineData("Game/mods/extra.jar", "extra", "", "Unexpected mod JARs")]
    [InlineData(".hexxit/update-state.json", "{\"role\":\"Client\",\"files\":[]}", "", "This is not a Server installation.")]
    [InlineData(null, null, "--memory 65", "RAM must be 1..64 GB")]
    [InlineData(null, null, "--memory", "Unknown argument: --memory")]
    [InlineData(null, null, "held port", "is already in use")]
    public void CheckRefusesOnStandardErrorWithoutDialog(string file, string text, string args, string message)
    {
        if (file != null) Write(file, text);
        var held = new TcpListener(IPAddress.Any, port);
        // The listener holds the server's port only in the held-port case; Stop is also called on
        // a listener that was never started.
        if (args == "held port") { held.Start(); args = ""; }
        var run = Run.Mono(Exe, "--check-only --root " + root + " " + args);
        held.Stop();
        Assert.Equal(1, run.code);
        Assert.Contains(message, run.error);
    }

    [Theory]
    [InlineData("Game/world/structure-authority-history.json", "{\"schema\":1,\"tainted\":true}")]
    [InlineData("Game/world/structure-authority-history.json", "{\"schema\":2,\"tainted\":false}")]
    [InlineData("Game/world/structure-authority-history.json", "{")]
    [InlineData("Game/world/level.dat", "")]
    public void GuardedWorldNeedsTheVerifiedProtectionJar(string file, string text)
    {
        Write(file, text);
        Write("Game/mods/structure-authority-0.1.0-PROBE.jar", "not the verified component");
        string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "Game/mods/structure-authority-0.1.0-PROBE.jar"))));
        Write(".hexxit/update-state.json", File.ReadAllText(Path.Combine(root, ".hexxit/update-state.json")).Replace("}]}", "},{\"name\":\"structure-authority-0.1.0-PROBE.jar\",\"sha256\":\"" + hash + "\"}]}"));
        var run = Run.Mono(Exe, "--check-only --root " + root);
        Assert.Equal(1, run.code);
        Assert.Contains("world-protection component must be verified", run.error);
    }

    [Fact]
    public void StartFailureShowsTheDialogAfterTheReport()
    {
        // Neither JAVA_HOME nor --java is set here, so the start fails; the report must already
        // exist with preflight true when the dialog is shown.
        var run = Run.Mono(Exe, "--root " + root, dialog: "Hexxit 26 Server");
        Assert.Equal(1, run.code);
        Assert.Contains("Java 25 required", run.error);
        Assert.Contains("\"preflight\":true", Report());
    }
}
