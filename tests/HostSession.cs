/*
 * Starts the host example under mono as a child process, given a test server's URL and a settings
 * folder, and drives it through standard input one line at a time. Output lines are queued as the
 * host prints them and read back up to the host's ready marker, so each call to Do returns the
 * output for that one line of input. Do keeps the last output that was not a layer listing as the
 * panel text; Num finds numbered controls in it, and Click, Type, SignIn and WaitFor are built on
 * Num and Do. Settings and SavedJobs read the host's settings file straight from disk. The
 * constructor waits for the first ready marker, so no input is sent before the host is up.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LorviRa.Server;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviRa.Tests
{
    /// <summary>The host example (Rhino's part) in its own process, driven line by line as a user does.</summary>
    sealed class HostSession : IDisposable
    {
        /// <summary>
        /// The folder holding LorviRaHost.exe, also used as the host's working directory.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        readonly Process _host;
        /// <summary>
        /// Filled by the process's output handler on another thread and closed when the host's
        /// output ends, so Read stops waiting at once.
        /// </summary>
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        public readonly LorviRaServer Server;
        public readonly string SettingsFolder;
        /// <summary>The panel as last printed.</summary>
        public string Panel = "";
        /// <summary>Everything the host printed, the command line included.</summary>
        public readonly StringBuilder Log = new StringBuilder();
        /// <summary>
        /// The key the last SignIn used, so a test can call the server itself as the same account.
        /// </summary>
        public string Key;

        /// <summary>
        /// Binding port 0 on loopback lets the system pick a free port, which is read and released
        /// again before the server is made on it; polls is passed on unchanged.
        /// </summary>
        public static LorviRaServer NewServer(int polls = 1)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new LorviRaServer(port, polls);
        }

        public static string Folder()
        {
            // Each call gives a new folder, named from a GUID as 32 hex digits.
            var dir = Path.Combine(Path.GetTempPath(), "lorvira-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public HostSession(LorviRaServer server, string settingsFolder = null)
        {
            Server = server;
            SettingsFolder = settingsFolder ?? Folder();
            // The server URL and the settings folder are the host's two arguments; both paths are
            // quoted in case they hold spaces.
            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "LorviRaHost.exe")}\" {server.Url} \"{SettingsFolder}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Bin,
            };
            // Makes mono write UTF-8 to match StandardOutputEncoding, since panel text holds
            // characters such as · and ✓.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            _host = Process.Start(psi);
            // A null line marks the end of the host's output; CompleteAdding then makes a waiting
            // TryTake return false instead of running to the deadline.
            _host.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); else _lines.CompleteAdding(); };
            _host.BeginOutputReadLine();
            // Drops the start-up output, up to the first ready marker.
            Read();
        }

        string Read()
        {
            var sb = new StringBuilder();
            // One 90-second deadline covers the whole answer, not each line. The remaining time is
            // clamped at zero because TryTake throws on negative timeouts other than infinite; 91
            // seconds in, it waits 0 rather than -1 s.
            var until = DateTime.UtcNow.AddSeconds(90);
            while (_lines.TryTake(out var line, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            {
                // The marker itself is not part of the answer.
                if (line == "-- ready --") return sb.ToString();
                sb.AppendLine(line);
            }
            // Also reached when the host's output ends before a marker; the message carries what
            // was read.
            throw new TimeoutException("The host did not answer. So far:\n" + sb);
        }

        /// <summary>One line of input; answers what the host printed for it.</summary>
        public string Do(string line)
        {
            _host.StandardInput.WriteLine(line);
            var output = Read();
            Log.Append(output);
            // "Layers" prints the document's layers rather than the panel, so it must not replace
            // Panel.
            if (!line.StartsWith("Layers")) Panel = output;
            return output;
        }

        /// <summary>The number the panel shows before the first (or last) usable control whose line holds this text.</summary>
        public int Num(string text, bool last = false)
        {
            // Panel lines of controls look like "[3] (Generate)"; the text may sit anywhere after
            // the number on that line, so "(Generate)" gives 3.
            var matches = Regex.Matches(Panel, @"^\[(\d+)\] .*" + Regex.Escape(text), RegexOptions.Multiline);
            Assert.True(matches.Count > 0, "No control \"" + text + "\" on the panel:\n" + Panel);
            return int.Parse(matches[last ? matches.Count - 1 : 0].Groups[1].Value);
        }

        public string Click(string text) => Do("click " + Num(text));
        public string Type(string field, string text) => Do("type " + Num(field) + " " + text);

        /// <summary>Opens the panel and signs in with a key from the sign-in page.</summary>
        public string SignIn(string email = "you@example.com", bool admin = false)
        {
            Do("LorviRa");
            Type("[key:", Key = Server.KeyFor(email, admin));
            Click("(Connect)");
            // "<Sign out>" only shows once signed in; the server gets 10 seconds to accept the
            // key.
            return WaitFor("<Sign out>", 10);
        }

        /// <summary>Waits (polling every 5 s) until the panel shows the text.</summary>
        public string WaitFor(string text, int seconds = 40)
        {
            // Checks the panel before the first "wait 1", so it returns at once when the text is
            // already there; the deadline is only checked between round trips, so the last one can
            // run past it.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !Panel.Contains(text) && DateTime.UtcNow < until;) Do("wait 1");
            Assert.Contains(text, Panel);
            return Panel;
        }

        public JObject Settings => JObject.Parse(File.ReadAllText(Path.Combine(SettingsFolder, "LorviRa.Rhino.json")));
        /// <summary>
        /// The jobs are one JSON string inside the settings JSON, hence the second parse; a missing
        /// entry gives an empty array.
        /// </summary>
        public JArray SavedJobs => JArray.Parse((string)Settings["jobs"] ?? "[]");

        public void Dispose()
        {
            // Errors are ignored because the host may have ended already and closed its input.
            try { _host.StandardInput.WriteLine("Exit"); _host.StandardInput.Close(); } catch (Exception) { }
            // A host that has not quit within 10 seconds is killed so the test run goes on.
            if (!_host.WaitForExit(10000)) _host.Kill();
        }

        /// <summary>A small real PNG image.</summary>
        public static string Photo(string name, int width = 40, int height = 30)
        {
            var path = Path.Combine(Folder(), name);
            // The blank bitmap is always saved as PNG, whatever the name says, so Photo("b.jpg")
            // writes PNG bytes under a .jpg name.
            using (var bitmap = new System.Drawing.Bitmap(width, height)) bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return path;
        }
    }
}
