/*
 * Runs preflight checks on a server installation under a root folder, then starts the server under
 * a Java 25 runtime. Main reads the arguments and optional start settings, requires a licence file
 * line reading eula=true, probes the configured port, and classifies the world's history file
 * through HistoryState. It then checks every installed add-on JAR against the SHA-256 values in
 * update-state.json using Hash. A world whose history is anything other than "present" or
 * "new-world" starts only if the recorded protection JAR's hash is in GuardedHistoryArtifacts. A
 * JSON report is written before the program either stops (--check-only) or finds Java with Java25
 * and relays console input and output to the child process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class HexxitServer
{
    /// <summary>
    /// Shared by ReadJson for reading and by Main for writing the report; deserialized JSON objects
    /// arrive as Dictionary&lt;string, object&gt; and arrays as ArrayList, which is why Main casts
    /// state["files"] to ArrayList.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Accepted SHA-256 digests for the protection JAR, compared ignoring case; consulted only when
    /// the world's history status requires a guarded start.
    /// </summary>
    static readonly HashSet<string> GuardedHistoryArtifacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "455db881dc9deb468882096a864ba9146249679ffb2de2381431669c04eaa374",
        "de12861f5e649b6dd89d5666ef4150ae8bc2ddf0582d336f2679a5ebf14f971c",
        "04fc266b86cd700f761f9ff164bc578fa08be6bf45fa6d9dda1a858b9eb92a54",
        "d6bd1e0bca1f644cb00ee27be16d6b8683ccfa45839fedeeaf9a09d849b0aea3",
        "3891adfc79417d50419f87d50b3bad13b010c0c4c49d75a864f8c0b48752eca4",
        "e687cc4ec551e8650bdc8fbd9cc19e237103d410b5dd06f26704a13b68f41d46",
        "36022e990a1107736c40ab2e8adc20e9003444ba37a549def07f566600f765a5",
        "c837b72746130327e6d05db8b4439da752e7e44b3f972824ca58f206e1650dbc",
        "4bba74eb869f531425c2061b9999926d0f89a8fc2ed9dea9f2ac9bb973c2d5a3"
    };

    /// <summary>
    /// Reduces the world folder's history file to one status string; Main puts the returned
    /// dictionary into the report and may add a generation_guard entry to it.
    /// </summary>
    static Dictionary<string, object> HistoryState(string folder)
    {
        string path = Path.Combine(folder, "structure-authority-history.json");
        string status = "new-world";
        string reason = "";
        // An existing history file decides the status; otherwise a world with level.dat but no
        // history is "missing", and a folder with neither counts as a new world.
        if (File.Exists(path))
        {
            try
            {
                Dictionary<string, object> history = ReadJson(path);
                // Schema must convert to 1 and a tainted key must exist, e.g.
                // {"schema":1,"tainted":true} gives "tainted" and {"schema":2,"tainted":false}
                // gives "unrecognized".
                status = history.ContainsKey("schema")
                    && Convert.ToInt32(history["schema"]) == 1
                    && history.ContainsKey("tainted")
                        ? (Convert.ToBoolean(history["tainted"]) ? "tainted" : "present")
                        : "unrecognized";
                if (history.ContainsKey("reason"))
                {
                    reason = Convert.ToString(history["reason"]);
                }
            }
            catch (Exception)
            {
                // Any read, parse or conversion failure lands here, and Main treats "unreadable"
                // as needing a guarded start.
                status = "unreadable";
            }
        }
        else if (File.Exists(Path.Combine(folder, "level.dat")))
        {
            status = "missing";
        }
        return new Dictionary<string, object>
        {
            { "status", status },
            { "reason", reason },
            { "history_modified", false }
        };
    }

    /// <summary>
    /// Produces 64 lowercase hex characters with no dashes, the same form as the entries in
    /// GuardedHistoryArtifacts.
    /// </summary>
    static string Hash(string p) { using (FileStream f = File.OpenRead(p)) using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Throws if the file is missing or its JSON is not an object, so callers rely on the outer
    /// handler in Main.
    /// </summary>
    static Dictionary<string, object> ReadJson(string p) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(p, Encoding.UTF8)); }
    /// <summary>
    /// Collects candidates in priority order: the --java path, JAVA_HOME, every PATH entry, then
    /// recursive searches of three install folders. It returns the first existing candidate whose
    /// -version run succeeds and reports version 25; duplicates are simply tried again.
    /// </summary>
    static string Java25(string root, string supplied)
    {
        List<string> candidates = new List<string>();
        if (!string.IsNullOrEmpty(supplied)) candidates.Add(supplied);
        string h = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(h)) candidates.Add(Path.Combine(h, "bin/java.exe"));
        // PATH entries may be quoted, so the quotes are trimmed before java.exe is appended.
        foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')) if (!string.IsNullOrWhiteSpace(d)) candidates.Add(Path.Combine(d.Trim('"'), "java.exe"));
        foreach (string r in new string[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Eclipse Adoptium"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft/runtime"), Path.Combine(root, "Game/runtime") })
            try { if (Directory.Exists(r)) candidates.AddRange(Directory.GetFiles(r, "java.exe", SearchOption.AllDirectories)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        foreach (string exe in candidates)
        {
            if (!File.Exists(exe)) continue;
            try
            {
                ProcessStartInfo i = new ProcessStartInfo(exe, "-version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
                using (Process proc = Process.Start(i))
                {
                    // The version banner normally goes to standard error, so both streams are
                    // joined before matching.
                    string o = proc.StandardError.ReadToEnd() + proc.StandardOutput.ReadToEnd();
                    // Matches version "25.0.1" or version "25", but not version "250", because the
                    // character after 25 must be a dot or a quote.
                    if (proc.WaitForExit(12000) && proc.ExitCode == 0 && Regex.IsMatch(o, "version \\\"25(?:[.]|\\\")")) return exe;
                }
            }
            catch (Exception) { }
        }
        // Main's handler turns this into exit code 1 and a message box.
        throw new InvalidOperationException("Java 25 required / Java 25 szükséges. https://adoptium.net/temurin/releases/?version=25");
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Scanned before parsing so the handler can suppress the message box even if parsing fails
        // before reaching this flag.
        bool check = Array.IndexOf(args, "--check-only") >= 0;
        // Any failure below prints its message to standard error, shows a message box unless
        // checking only, and returns 1.
        try
        {
            // By default the root is the parent of the executable's folder.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            string javaArg = null;
            int? memArg = null;
            bool? guiArg = null;
            for (int a = 0; a < args.Length; a++)
            {
                if (args[a] == "--root" && a + 1 < args.Length) root = Path.GetFullPath(args[++a]);
                else if (args[a] == "--check-only") check = true;
                else if (args[a] == "--memory" && a + 1 < args.Length) memArg = int.Parse(args[++a]);
                else if (args[a] == "--java" && a + 1 < args.Length) javaArg = args[++a];
                else if (args[a] == "--gui") guiArg = true;
                else if (args[a] == "--no-gui") guiArg = false;
                else throw new ArgumentException("Unknown argument: " + args[a]);
            }
            string game = Path.Combine(root, "Game");
            Dictionary<string, object> start = new Dictionary<string, object>();
            string startPath = Path.Combine(root, ".hexxit/server-start.json");
            if (File.Exists(startPath)) start = ReadJson(startPath);
            // Command line beats the start settings file, which beats the 4 GB default.
            int ram = memArg ?? (start.ContainsKey("maxRamGB") ? Convert.ToInt32(start["maxRamGB"]) : 4);
            if (ram < 1 || ram > 64) throw new ArgumentException("RAM must be 1..64 GB");
            bool gui = guiArg ?? (start.ContainsKey("gui") && Convert.ToBoolean(start["gui"]));
            string eula = Path.Combine(game, "eula.txt");
            // Needs a whole line such as "eula = true"; the match is case-sensitive, so
            // "eula=TRUE" or a commented line fails.
            if (!File.Exists(eula) || !Regex.IsMatch(File.ReadAllText(eula), "(?m)^\\s*eula\\s*=\\s*true\\s*$")) throw new InvalidOperationException("Accept the Minecraft EULA yourself in Game/eula.txt before starting.");
            Dictionary<string, string> props = new Dictionary<string, string>();
            // Key is everything before the first '='; lines starting with '#' or with '=' at
            // position 0 are skipped, keys are not trimmed, and later duplicates overwrite earlier
            // ones.
            foreach (string line in File.ReadAllLines(Path.Combine(game, "server.properties"))) { int i = line.IndexOf('='); if (i > 0 && !line.StartsWith("#")) props[line.Substring(0, i)] = line.Substring(i + 1); }
            int port = props.ContainsKey("server-port") ? int.Parse(props["server-port"]) : 25565;
            string host = props.ContainsKey("server-ip") && !string.IsNullOrWhiteSpace(props["server-ip"]) ? props["server-ip"] : "0.0.0.0";
            // Binding exclusively and releasing at once tests that no other process holds the
            // port.
            TcpListener probe = new TcpListener(IPAddress.Parse(host), port); probe.ExclusiveAddressUse = true;
            try { probe.Start(); } catch (SocketException) { throw new InvalidOperationException("Port " + port + " is already in use. Stop the other server first. / A port foglalt; előbb állítsd le a másik szervert."); } finally { probe.Stop(); }
            string level = props.ContainsKey("level-name") ? props["level-name"] : "world";
            string world = Path.GetFullPath(Path.Combine(game, level));
            Dictionary<string, object> historyState = HistoryState(world);
            string historyStatus = (string)historyState["status"];
            // The file must exist and name the Server role, or startup stops.
            Dictionary<string, object> state = ReadJson(Path.Combine(root, ".hexxit/update-state.json"));
            if ((string)state["role"] != "Server") throw new InvalidOperationException("This is not a Server installation.");
            SortedDictionary<string, string> mods = new SortedDictionary<string, string>();
            foreach (Dictionary<string, object> f in (ArrayList)state["files"])
            {
                // Only a bare file name is accepted, so an entry like "../x.jar" cannot reach
                // outside the mods folder.
                string name = (string)f["name"]; if (Path.GetFileName(name) != name) throw new InvalidOperationException("Invalid mod name");
                string p = Path.Combine(game, "mods", name); if (!File.Exists(p) || !Hash(p).Equals((string)f["sha256"], StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Installed mod mismatch: " + name);
                // Stored hashes are lowercase and end up in the report and in the guard lookup.
                mods[name] = Hash(p);
            }
            // Every recorded file was just found, so a different count means extra top-level JARs;
            // recorded entries that are not .jar files also change the count.
            if (Directory.GetFiles(Path.Combine(game, "mods"), "*.jar").Length != mods.Count) throw new InvalidOperationException("Unexpected mod JARs in Game/mods.");
            // True for "tainted", "unrecognized", "unreadable" and "missing".
            bool guardedHistoryStart = historyStatus != "present" && historyStatus != "new-world";
            if (guardedHistoryStart)
            {
                string historyArtifact;
                // Requires that exact file name among the recorded mods and its hash in the
                // accepted set.
                bool guardPresent = mods.TryGetValue("structure-authority-0.1.0-PROBE.jar", out historyArtifact)
                    && GuardedHistoryArtifacts.Contains(historyArtifact);
                if (!guardPresent)
                {
                    throw new InvalidOperationException("The installed world-protection component must be verified before this world can start. Keep the existing save and repair the launcher/package. / A meglévő mentés indításához előbb az indító és a világvédelmi komponens egyezését kell javítani.");
                }
                historyState["generation_guard"] = "verified-server-enforced";
                // UTF-8 without a byte order mark lets the accented characters in the message
                // print correctly.
                Console.OutputEncoding = new UTF8Encoding(false);
                Console.WriteLine("A meglévő világ indul. Az előzményadatok megmaradnak. / Starting the existing world; its history records are preserved.");
            }
            // Relative path; it resolves against the child's working directory, the Game folder.
            string forgeArgs = "libraries/net/minecraftforge/forge/26.3-66.1.5/win_args.txt";
            if (!File.Exists(Path.Combine(game, forgeArgs))) throw new InvalidOperationException("Forge is not installed. Run the complete server installer first.");
            // new_world comes only from the absence of level.dat, independent of the history
            // status.
            Dictionary<string, object> report = new Dictionary<string, object> { { "version", state["version"] }, { "world", level }, { "max_ram_gb", ram }, { "gui", gui }, { "port", port }, { "mods", mods }, { "preflight", true }, { "new_world", !File.Exists(Path.Combine(world, "level.dat")) }, { "structure_history", historyState }, { "guarded_start", guardedHistoryStart } };
            string hx = Path.Combine(root, ".hexxit"); Directory.CreateDirectory(hx);
            // Written in both modes and before the Java search, so the report exists even when no
            // runtime is found.
            File.WriteAllText(Path.Combine(hx, "server-start-report.json"), Json.Serialize(report), new UTF8Encoding(false));
            // Check mode ends here with 0 and never needs Java.
            if (check) { Console.WriteLine("Server preflight PASS"); return 0; }
            Console.OutputEncoding = new UTF8Encoding(false); Console.InputEncoding = new UTF8Encoding(false);
            string java = Java25(root, javaArg);
            Console.WriteLine("Hexxit 26 / " + level + " / " + ram + " GB. Stop: stop");
            // PvP stays on unless the start settings explicitly set it to false.
            bool pvp = !start.ContainsKey("pvp") || Convert.ToBoolean(start["pvp"]);
            // For 6 GB the arguments become "-Xms1G -Xmx6G @libraries/.../win_args.txt nogui"; the
            // @ prefix makes Java read further arguments from that file.
            ProcessStartInfo psi = new ProcessStartInfo(java, "-Xms1G -Xmx" + ram + "G @" + forgeArgs + (gui ? "" : " nogui")) { WorkingDirectory = game, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            using (Process child = new Process())
            {
                // configured makes the startup command fire at most once; inputLock keeps those
                // writes from interleaving with lines typed at the console.
                child.StartInfo = psi; int configured = 0; object inputLock = new object();
                // Handles both output streams; a null Data value marks the end of a stream.
                DataReceivedEventHandler forward = delegate(object sender, DataReceivedEventArgs line) {
                    if (line.Data == null) return;
                    Console.WriteLine(line.Data);
                    // Interlocked.Exchange stops the stdout and stderr handlers, which run on
                    // separate threads, from both sending the command when a line containing "Done
                    // (" appears.
                    if (line.Data.Contains("Done (") && Interlocked.Exchange(ref configured, 1) == 0 && !pvp) lock (inputLock) { child.StandardInput.WriteLine("gamerule minecraft:pvp false"); child.StandardInput.Flush(); }
                };
                child.OutputDataReceived += forward; child.ErrorDataReceived += forward; child.Start(); child.BeginOutputReadLine(); child.BeginErrorReadLine();
                // Copies typed lines to the server until console input ends; write failures after
                // the child closes its input end the thread quietly.
                Thread console = new Thread(delegate() { try { string input; while ((input = Console.ReadLine()) != null) lock (inputLock) { child.StandardInput.WriteLine(input); child.StandardInput.Flush(); } } catch (IOException) { } catch (InvalidOperationException) { } });
                // A background thread does not keep the program alive after the child exits.
                console.IsBackground = true; console.Start();
                child.WaitForExit();
                // The server's exit code becomes this program's exit code.
                return child.ExitCode;
            }
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); if (!check) MessageBox.Show(ex.Message, "Hexxit 26 Server", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
