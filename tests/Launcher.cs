/*
 * Starts the built launcher under mono as a separate process with its own temporary home,
 * environment and a PATH that puts recording scripts first, then drives it over HTTP as its page
 * would. A background reader thread follows the page's /events stream and stores each parsed
 * message, while tests post commands to /post and use Next to wait for the first unread message
 * that fits. The constructor returns only once the stream has sent a line. Overlay gives a second
 * instance on the next port that shares the process and home, and Dispose stops the process and
 * deletes the home only for the instance that started or created them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvreBex;

namespace EvreBex.Tests
{
    // The built launcher started as a user starts it (mono EvreBex.exe) with a HOME of its own,
    // driven through the WebView2 stand-in's /post and /events, as its page is.
    internal sealed class Launcher : IDisposable
    {
        public readonly string Home;
        public readonly string Bin;
        public readonly int Port;
        public Process Process;
        /// <summary>
        /// Every message from the event stream in arrival order; it is filled by the reader thread
        /// and scanned by Next, so both lock on it.
        /// </summary>
        private readonly List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Index of the first message that Next has not yet examined; it only grows.
        /// </summary>
        private int taken;
        /// <summary>
        /// True when the constructor made the home itself, so Dispose deletes it; a home passed in
        /// is kept.
        /// </summary>
        private readonly bool ownHome;

        // With a server, the launcher is pointed at it; a home given is kept for a later start.
        public Launcher(StandIn.Server server = null, string home = null, params string[] args)
        {
            ownHome = home == null;
            Home = home ?? NewHome();
            Bin = Path.Combine(Home, "bin");
            Directory.CreateDirectory(Bin);
            Port = FreePort();
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["EVREBEX_WEBVIEW_PORT"] = Port.ToString();
            // Without a server, the API points at a loopback port that FreePort has just released.
            info.EnvironmentVariables["EVREBEX_API"] = server?.BaseUrl ?? "http://127.0.0.1:" + FreePort();
            if (server != null) info.EnvironmentVariables["EVREBEX_UPDATE_KEY"] = server.PublicKey;
            // Recording stand-ins for what the launcher opens on the desktop come first.
            info.EnvironmentVariables["PATH"] = Bin + ":" + Environment.GetEnvironmentVariable("PATH");
            // Records the launcher's attempts to open explorer.exe in opened.txt.
            Record("explorer.exe");
            Process = Process.Start(info);
            var events = new Thread(ReadEvents) { IsBackground = true };
            events.Start();
            // The page is up once its stream answers.
            if (!SpinWait.SpinUntil(() => connected, 60000)) throw new TimeoutException("the launcher's page did not come up");
        }

        // The overlay's page, on the port after the main page's, once the overlay is up.
        public Launcher Overlay() => new Launcher(this, Port + 1);

        /// <summary>
        /// Marks an Overlay instance; Dispose leaves the shared process running for the instance
        /// that started it.
        /// </summary>
        private readonly bool attached;

        /// <summary>
        /// Shares the home, bin folder and process of the given launcher but has its own client,
        /// message list and reader on the given port.
        /// </summary>
        private Launcher(Launcher of, int port)
        {
            Home = of.Home;
            Bin = of.Bin;
            Port = port;
            Process = of.Process;
            attached = true;
            new Thread(ReadEvents) { IsBackground = true }.Start();
            if (!SpinWait.SpinUntil(() => connected, 60000)) throw new TimeoutException("no page on port " + port);
        }

        /// <summary>
        /// Each call creates a new folder in the temporary directory, named with a 32-digit GUID.
        /// </summary>
        public static string NewHome() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evrebex-" + Guid.NewGuid().ToString("N"))).FullName;

        public static string Repo
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "EvreBex.csproj"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        // A stand-in game folder in a Steam library that the launcher finds through Steam's
        // registry value (Mono keeps the registry under HOME); returns the game folder.
        public static string SteamGame(string home)
        {
            var root = Path.Combine(home, "steam", "steamapps", "common", "Propnight");
            // The repository's make-folder script builds the game tree at root; the call waits for
            // it to finish.
            Process.Start("bash", "\"" + Path.Combine(Repo, "stubs", "game", "make-folder") + "\" \"" + root + "\"").WaitForExit();
            var key = Directory.CreateDirectory(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "valve", "steam")).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"SteamPath\"\ntype=\"string\">" + Path.Combine(home, "steam") + "</value>\n</values>\n");
            return root;
        }

        public static string Win64(string root) => Path.Combine(root, "Propnight", "Binaries", "Win64");

        // Signs up through the page, as a new player does, and waits for home.
        public void Register(string username, string password = "password1")
        {
            // Sending ready comes first; the auth view is awaited before registering, and home is
            // awaited after.
            Post("ready");
            Next(m => m.Str("view") == "auth");
            Post(new Dictionary<string, object> { ["cmd"] = "register", ["username"] = username, ["password"] = password });
            Next(m => m.Str("view") == "home");
        }

        // The launcher built beside the tests, under bin/<configuration>/net48 of the repository.
        public static string Exe
        {
            get
            {
                // If several configurations are built, the most recently written EvreBex.exe wins;
                // First throws when none is found.
                return Directory.GetFiles(Path.Combine(Repo, "bin"), "EvreBex.exe", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc).First();
            }
        }

        // Mono runs a web address that it is asked to open as a program of that name on the PATH,
        // so a script of that name records what the launcher opened.
        public void Record(string name)
        {
            var script = Path.Combine(Bin, name);
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            // The script appends its own path and arguments as one line of opened.txt, which
            // Opened returns.
            File.WriteAllText(script, "#!/bin/sh\necho \"$0 $*\" >> \"" + Path.Combine(Home, "opened.txt") + "\"\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        }

        public string DataDir => Path.Combine(Home, ".config", "EvreBex");

        public Dictionary<string, object> Settings() => Json.Parse(File.ReadAllText(Path.Combine(DataDir, "settings.json")));

        /// <summary>
        /// Empty when nothing has been opened yet; Log does the same for a missing log.
        /// </summary>
        public string Opened => File.Exists(Path.Combine(Home, "opened.txt")) ? File.ReadAllText(Path.Combine(Home, "opened.txt")) : "";

        public string Log => File.Exists(Path.Combine(DataDir, "launcher.log")) ? File.ReadAllText(Path.Combine(DataDir, "launcher.log")) : "";

        /// <summary>
        /// Volatile because it is written by the reader thread and polled by the waiting
        /// constructor.
        /// </summary>
        private volatile bool connected;

        private void ReadEvents()
        {
            // Reconnects until the launcher exits, so the reader survives a page that is not yet
            // listening or a dropped stream.
            while (!Process.HasExited)
            {
                try
                {
                    using (var stream = http.GetStreamAsync(Url + "events").Result)
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // kind holds the last event name and applies to every later data line on
                        // the same connection.
                        string kind = null, line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Any line, even a blank one, counts as the page being up.
                            connected = true;
                            if (line.StartsWith("event: ")) kind = line.Substring(7);
                            else if (line.StartsWith("data: "))
                            {
                                var data = line.Substring(6);
                                // A script event carries a JSON string, which is decoded and
                                // stored under the key "script"; any other event is a JSON object.
                                var message = kind == "script"
                                    ? new Dictionary<string, object> { ["script"] = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(data) }
                                    : Json.Parse(data);
                                lock (messages) messages.Add(message);
                            }
                        }
                    }
                }
                catch (Exception) { Thread.Sleep(300); }
            }
        }

        public string Url => "http://127.0.0.1:" + Port + "/";

        public void Post(Dictionary<string, object> message)
        {
            var answer = http.PostAsync(Url + "post", new StringContent(Json.Write(message), Encoding.UTF8, "application/json")).Result;
            // Throws when the page answers with a status outside 2xx.
            answer.EnsureSuccessStatusCode();
        }

        public void Post(string cmd) => Post(new Dictionary<string, object> { ["cmd"] = cmd });

        // The next message, after those already taken, that fits.
        public Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> fits, int ms = 20000)
        {
            Dictionary<string, object> found = null;
            SpinWait.SpinUntil(() =>
            {
                lock (messages)
                    for (; taken < messages.Count; taken++)
                        if (fits(messages[taken])) { found = messages[taken++]; return true; }
                return false;
            }, ms);
            // Lists every message received so far, so that a test failure shows what the page was
            // actually sent.
            if (found == null) throw new TimeoutException("no such message; the page was sent: " + string.Join("\n", messages.Select(Json.Write)));
            return found;
        }

        public Dictionary<string, object> Next(string key, int ms = 20000) => Next(m => m.ContainsKey(key), ms);

        public Dictionary<string, object> Toast(int ms = 20000) => Next(m => m.Str("type") == "toast", ms);

        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read back and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Only the instance that started the process kills it, then waits up to 10 s for it to
            // exit.
            if (!attached)
            {
                try { if (!Process.HasExited) Process.Kill(); } catch (Exception) { }
                Process.WaitForExit(10000);
            }
            http.Dispose();
            // A failed delete, such as from files still held, is ignored.
            if (ownHome) try { Directory.Delete(Home, true); } catch (Exception) { }
        }
    }
}
