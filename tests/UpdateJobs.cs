using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace EvreBex.Tests
{
    // Jobs 3, 5, 19, 20, 22 to 25 and 27: the game folder, its updates and the launcher's own,
    // driven as the page, the command line and a restart drive them.
    public class UpdateJobs
    {
        private static StandIn.Server Serve()
        {
            // Callers wrap the returned server in using, so each test has its own server for its
            // whole run.
            var server = new StandIn.Server(0);
            server.Start();
            return server;
        }

        private static Dictionary<string, object> Cmd(string cmd, string key, object value, bool? on = null)
        {
            // The message holds "cmd" plus one keyed value, and "on" only when it is given. For
            // example, Cmd("dlc", "id", "classic-2022", true) gives {cmd: dlc, id: classic-2022,
            // on: true}, while Cmd("testVersion", "on", true) uses "on" as the key itself.
            var m = new Dictionary<string, object> { ["cmd"] = cmd, [key] = value };
            if (on != null) m["on"] = on.Value;
            return m;
        }

        // The revival's files that every install wants, laid by hand.
        private static void Install(StandIn.Server server, string root)
        {
            // Only files outside every pack are laid, so pack files stay off disk. The lock keeps
            // the server's file list from changing during the loop.
            lock (server.State.Sync)
                foreach (var f in server.State.Public.Files.Where(f => f.Packs.Count == 0))
                    Write(Path.Combine(root, f.Path), f.Data);
        }

        private static void Write(string path, byte[] data)
        {
            // Game paths reach several folders deep, so the parent folders are made before the
            // bytes are written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Matching on the start of the text lets a test ignore the part that varies, such as the
        /// size after "3 files to download". The == true turns a missing play object or text into
        /// no match.
        /// </summary>
        private static Dictionary<string, object> Play(Launcher l, string text)
            => l.Next(m => m.Obj("play")?.Str("text")?.StartsWith(text) == true).Obj("play");

        private static Dictionary<string, object> Toast(Launcher l, string title)
            => l.Next(m => m.Str("type") == "toast" && m.Str("title") == title);

        /// <summary>
        /// Current and next must match exactly and in order. Queue(l, null) with no further ids
        /// waits for a queue with no current pack and an empty next list.
        /// </summary>
        private static Dictionary<string, object> Queue(Launcher l, string current, params string[] next)
            => l.Next(m => m.Obj("dlcQueue") is Dictionary<string, object> q && q.Str("current") == current && q.Strs("next").SequenceEqual(next));

        // The built exe (or a copy) started as users start it, without the fixture's page.
        private static Process Mono(string exe, string args, string home, string api, string key, int port = 0)
        {
            // The exe path is quoted so folders with spaces survive. UseShellExecute must be false
            // for EnvironmentVariables to take effect.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            // HOME and the XDG variables keep config and data inside the test's home, so a run
            // never touches the real user's files.
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            // MONO_IOMAP=all makes Mono map paths case-insensitively and with either slash, as the
            // launcher's Windows-style paths need.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["EVREBEX_API"] = api;
            info.EnvironmentVariables["EVREBEX_UPDATE_KEY"] = key;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            // With port 0 the variable is left unset, so only the update test, which posts to the
            // page itself, fixes the page's port.
            if (port > 0) info.EnvironmentVariables["EVREBEX_WEBVIEW_PORT"] = port.ToString();
            return Process.Start(info);
        }

        /// <summary>
        /// Paths the launcher reports may use backslashes, so they are turned to forward slashes
        /// before being compared with root. Null passes through.
        /// </summary>
        private static string Slashed(string path) => path?.Replace('\\', '/');

        [Fact]
        public void Check_ReportsEachFileAndFailsWithoutServer()
        {
            // The check runs twice. First it runs against the server with only the first public
            // file in place. Then it runs against a port from FreePort that no server answers, and
            // that run has to exit 1 with an ERROR line.
            var home = Launcher.NewHome();
            var report = Path.Combine(home, ".config", "EvreBex", "check.txt");
            try
            {
                var root = Launcher.SteamGame(home);
                string key;
                using (var server = Serve())
                {
                    key = server.PublicKey;
                    // Files[0] is the file the report must call up to date, revival.dll, so the
                    // pak file stays to download.
                    Write(Path.Combine(root, server.State.Public.Files[0].Path), server.State.Public.Files[0].Data);
                    using (var check = Mono(Launcher.Exe, "--check", home, server.BaseUrl, key))
                    {
                        Assert.True(check.WaitForExit(60000));
                        Assert.Equal(0, check.ExitCode);
                    }
                    var text = Slashed(File.ReadAllText(report));
                    Assert.Contains("game: " + root + "\n", text);
                    Assert.Contains("manifest 1.4.2: signature OK\nlauncher update: none\n", text);
                    Assert.Contains("up to date  Propnight/Binaries/Win64/revival.dll\n", text);
                    Assert.Contains("to download Propnight/Content/Paks/pakchunk0-WindowsNoEditor.pak\n", text);
                }
                using (var check = Mono(Launcher.Exe, "--check", home, "http://127.0.0.1:" + Launcher.FreePort(), key))
                {
                    Assert.True(check.WaitForExit(60000));
                    Assert.Equal(1, check.ExitCode);
                }
                // The failing run rewrites the report: the game line comes first and the error
                // comes straight after it.
                var failed = File.ReadAllLines(report);
                Assert.Equal("game: " + root, Slashed(failed[0]));
                Assert.StartsWith("ERROR: ", failed[1]);
            }
            finally { Directory.Delete(home, true); }
        }

        // On a copy of the built exe in a folder of its own, signed in by a first start.
        [Fact]
        public void LauncherUpdate_ReplacesTheExeAndStartsTheNewOne()
        {
            // The update replaces an exe, so it works on a copy in home/app and leaves the built
            // exe untouched for other tests.
            var home = Launcher.NewHome();
            var exe = Path.Combine(home, "app", "EvreBex.exe");
            var log = Path.Combine(home, ".config", "EvreBex", "launcher.log");
            Process next = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.Copy(Launcher.Exe, exe);
                // The offered exe is the built one with bytes after its end, so it is told apart.
                File.WriteAllBytes(Path.Combine(home, "offered.exe"), File.ReadAllBytes(Launcher.Exe).Concat(new byte[] { 1, 2, 3 }).ToArray());
                using (var server = Serve())
                using (var http = new HttpClient())
                {
                    // The three offer fields are set under the lock so the server never answers
                    // with half an offer.
                    lock (server.State.Sync)
                    {
                        server.State.OfferLauncherUpdate = true;
                        server.State.LauncherFile = Path.Combine(home, "offered.exe");
                        server.State.LauncherVersion = "1.0.1";
                    }
                    // This first start signs in, and disposing it ends that launcher before the
                    // real run starts.
                    using (var l = new Launcher(server, home)) l.Register("updater");
                    // Deleting the log means the waits below only see lines from the exe started
                    // here.
                    File.Delete(log);
                    var port = Launcher.FreePort();
                    var url = "http://127.0.0.1:" + port + "/";
                    // Commands go to the page's own post endpoint on the fixed port, as the page
                    // sends them. A failed post throws.
                    Action<string> post = cmd => http.PostAsync(url + "post", new StringContent("{\"cmd\":\"" + cmd + "\"}")).Result.EnsureSuccessStatusCode();
                    using (var old = Mono(exe, "", home, server.BaseUrl, server.PublicKey, port))
                    {
                        // The page is there once it is served (after the launcher took its messages).
                        Assert.True(SpinWait.SpinUntil(() => { try { return http.GetStringAsync(url).Result.Contains("<html"); } catch (Exception) { return false; } }, 60000));
                        post("ready");
                        // The log line with ", launcher 1.0.1" shows the launcher has seen the
                        // offer, so updateLauncher has something to install.
                        Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains(", launcher 1.0.1"), 60000));
                        post("updateLauncher");
                        Assert.True(old.WaitForExit(60000));
                        Assert.Equal(0, old.ExitCode);
                        // The old process exits 0 and starts the new exe with "--after-update" and
                        // its own pid, which is how the new one is found.
                        var started = "--after-update " + old.Id;
                        Assert.True(SpinWait.SpinUntil(() => (next = Started(exe + " " + started)) != null, 30000));
                    }
                    // The new process removes the .old copy. After that, the exe must hold the
                    // offered bytes and no staged EvreBex.new.exe may remain.
                    Assert.True(SpinWait.SpinUntil(() => !File.Exists(exe + ".old"), 30000));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(home, "offered.exe")), File.ReadAllBytes(exe));
                    Assert.False(File.Exists(Path.Combine(home, ".config", "EvreBex", "EvreBex.new.exe")));
                    Assert.Contains("launcher updated to 1.0.1: restarting", File.ReadAllText(log));
                }
            }
            finally
            {
                // The new launcher outlives the old process, so it is killed here. Errors are
                // ignored because it may already have exited.
                try { next?.Kill(); next?.WaitForExit(10000); } catch (Exception) { }
                Directory.Delete(home, true);
            }
        }

        // The process whose command line holds this text (the new launcher, started by the old).
        private static Process Started(string text)
        {
            // This scan reads /proc, so it works only on Linux. Command-line arguments there are
            // NUL-separated, so NULs become spaces before matching "exe --after-update pid".
            // Processes can end or deny reads during the scan, which is why each failure is
            // skipped. The first match wins; null means none was found.
            foreach (var dir in Directory.GetDirectories("/proc"))
                try
                {
                    if (int.TryParse(Path.GetFileName(dir), out var pid) && File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ').Contains(text))
                        return Process.GetProcessById(pid);
                }
                catch (Exception) { }
            return null;
        }

        [Fact]
        public void GameFolder_ChooseFolderWithoutGameThenFoundInSecondLibrary()
        {
            // Moving the game out of the default library makes the first start find none, so it
            // must offer an enabled CHOOSE FOLDER.
            var home = Launcher.NewHome();
            try
            {
                using (var server = Serve())
                {
                    var spare = Path.Combine(home, "spare");
                    Directory.Move(Launcher.SteamGame(home), spare);
                    using (var l = new Launcher(server, home))
                    {
                        l.Register("folderless");
                        var button = l.Next(m => m.Obj("play")?.Str("label") == "CHOOSE FOLDER").Obj("play");
                        Assert.False(button.Bool("disabled"));
                    }
                    var library = Path.Combine(home, "library two");
                    var root = Path.Combine(library, "steamapps", "common", "Propnight");
                    Directory.CreateDirectory(Path.GetDirectoryName(root));
                    Directory.Move(spare, root);
                    // The libraryfolders.vdf lists the default library and the second one, and the
                    // second one's apps block names the game. The next start searches there and
                    // must show the game on the home view, offer Game update and save GameRoot.
                    File.WriteAllText(Path.Combine(home, "steam", "steamapps", "libraryfolders.vdf"),
                        "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + Path.Combine(home, "steam") + "\"\n\t}\n" +
                        "\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"1412210\"\t\t\"1\"\n\t\t}\n\t}\n}\n");
                    using (var l = new Launcher(server, home))
                    {
                        l.Post("ready");
                        Assert.Equal(root, Slashed(l.Next(m => m.Str("view") == "home").Str("gameRoot")));
                        Assert.Equal("Game update", l.Next(m => m.Obj("play")?.Str("label") == "Game update").Obj("play").Str("label"));
                        Assert.Equal(root, Slashed(l.Settings().Str("GameRoot")));
                    }
                }
            }
            finally { Directory.Delete(home, true); }
        }

        // In ShowIdleButton's order: checking, the game update (PLAY downloads it), the exe
        // patch, and up to date once the exe is patched.
        [Fact]
        public void UpdateCheck_ButtonGoesThroughItsStates()
        {
            // The manifest gets a patched Propnight.exe (the local bytes plus a suffix) and a
            // 1,500,000-byte pak, which shows as 1.5 MB in the download text.
            var home = Launcher.NewHome();
            try
            {
                using (var server = Serve())
                {
                    var root = Launcher.SteamGame(home);
                    var patched = File.ReadAllBytes(Path.Combine(root, "Propnight.exe")).Concat(Encoding.UTF8.GetBytes("patched")).ToArray();
                    lock (server.State.Sync)
                    {
                        server.State.Public.AddFile("Propnight.exe", patched);
                        server.State.Public.AddFile("Propnight/Content/Paks/~revival/big.pak", new byte[1500000]);
                    }
                    using (var l = new Launcher(server, home))
                    {
                        l.Register("checker");
                        // Progress is -1 while the check runs.
                        Assert.Equal(-1.0, Convert.ToDouble(Play(l, "Checking for updates…")["progress"]));
                        var update = Play(l, "4 files to download (1.5 MB).");
                        Assert.Equal("Game update", update.Str("label"));
                        // PLAY here downloads the game update. Afterwards the button turns to PLAY
                        // with the exe patch announced, not to up to date.
                        l.Post("play");
                        Toast(l, "Game updated");
                        Assert.Equal("PLAY", Play(l, "A game fix is ready: Propnight.exe is patched").Str("label"));
                    }
                    // Once the exe holds the patched bytes, a new start must reach "Everything is
                    // up to date." with the button enabled.
                    File.WriteAllBytes(Path.Combine(root, "Propnight.exe"), patched);
                    using (var l = new Launcher(server, home))
                    {
                        l.Post("ready");
                        Play(l, "Checking for updates…");
                        Assert.False(Play(l, "Everything is up to date.").Bool("disabled"));
                    }
                }
            }
            finally { Directory.Delete(home, true); }
        }

        [Fact]
        public void Verify_DownloadsDamagedFileAgain()
        {
            using (var server = Serve())
            using (var l = new Launcher(server))
            {
                var root = Launcher.SteamGame(l.Home);
                // The base files are laid by hand so the first start reports up to date without
                // downloading.
                Install(server, root);
                l.Register("verifier");
                Play(l, "Everything is up to date.");
                var dll = server.State.Public.Files[0];
                // Zeros of the same length keep the size right, so only the hash can reveal the
                // damage. That gives "1 of 3".
                File.WriteAllBytes(Path.Combine(root, dll.Path), new byte[dll.Data.Length]);
                l.Post("verify");
                Assert.Equal("1 of 3 file(s) were missing or damaged and were downloaded again.", Toast(l, "Game files repaired").Str("text"));
                Assert.Equal(dll.Data, File.ReadAllBytes(Path.Combine(root, dll.Path)));
            }
        }

        // The original pak is kept when the revival (installed here by verify) replaces it.
        [Fact]
        public void Uninstall_PutsOriginalsBackAndRemovesRevivalFiles()
        {
            using (var server = Serve())
            using (var l = new Launcher(server))
            {
                var root = Launcher.SteamGame(l.Home);
                var pak = Path.Combine(root, "Propnight/Content/Paks/pakchunk0-WindowsNoEditor.pak");
                var dll = Path.Combine(root, "Propnight/Binaries/Win64/revival.dll");
                // The game's own pak is written first. When verify installs the revival's pak in
                // its place, the launcher keeps this one as the original.
                Write(pak, Encoding.UTF8.GetBytes("Steam's own pak"));
                l.Register("uninstaller");
                Play(l, "3 files to download");
                l.Post("verify");
                Toast(l, "Game files repaired");
                Assert.True(File.Exists(dll));
                // The first uninstall puts the original pak back, removes revival.dll, clears
                // GameBuild and reports "good". With nothing left to restore, the second one
                // reports "warn" and mentions no backup.
                l.Post("uninstall");
                Assert.Equal("good", Toast(l, "Revival uninstalled").Str("kind"));
                Assert.Equal("Steam's own pak", File.ReadAllText(pak));
                Assert.False(File.Exists(dll));
                Assert.Null(l.Settings().Str("GameBuild"));
                l.Post("uninstall");
                var toast = Toast(l, "Revival uninstalled");
                Assert.Equal("warn", toast.Str("kind"));
                Assert.Contains("no backup", toast.Str("text"));
            }
        }

        // The server holds every answer while the test holds its lock, so a pack's download
        // waits while the queue is edited.
        [Fact]
        public void MapsAndDlc_QueueInstallRemoveUnqueueStop()
        {
            using (var server = Serve())
            using (var l = new Launcher(server))
            {
                var root = Launcher.SteamGame(l.Home);
                var paks = Path.Combine(root, "Propnight/Content/Paks/~revival");
                l.Register("mapper");
                // The dlc message must arrive before commands about packs are posted.
                l.Next("dlc");
                lock (server.State.Sync)
                {
                    // dlcAll queues both packs. dlcStop keeps the current one and drops the rest.
                    // Posting dlc with on=true puts 2022 back in the queue.
                    l.Post("dlcAll");
                    Queue(l, "classic-2021", "classic-2022");
                    l.Post("dlcStop");
                    Queue(l, "classic-2021");
                    l.Post(Cmd("dlc", "id", "classic-2022", true));
                    Queue(l, "classic-2021", "classic-2022");
                }
                // The downloads only proceed once the lock is released, and then both install
                // toasts follow in queue order.
                Toast(l, "Classic maps 2021 installed");
                Toast(l, "Classic maps 2022 installed");
                Assert.True(File.Exists(Path.Combine(paks, "classic-2021.pak")) && File.Exists(Path.Combine(paks, "classic-2022.pak")));
                foreach (var id in new[] { "2021", "2022" })
                {
                    // Turning a pack off removes its pak file.
                    l.Post(Cmd("dlc", "id", "classic-" + id, false));
                    Toast(l, "Classic maps " + id + " removed");
                    Assert.False(File.Exists(Path.Combine(paks, "classic-" + id + ".pak")));
                }
                lock (server.State.Sync)
                {
                    l.Post("dlcAll");
                    Queue(l, "classic-2021", "classic-2022");
                    // Unqueueing 2022 leaves only 2021 to install. The queue then empties, and the
                    // settings record 2021 on and 2022 off.
                    l.Post(Cmd("dlcUnqueue", "id", "classic-2022"));
                    Queue(l, "classic-2021");
                }
                Toast(l, "Classic maps 2021 installed");
                Queue(l, null);
                Assert.False(File.Exists(Path.Combine(paks, "classic-2022.pak")));
                var dlc = l.Settings().Obj("Dlc");
                Assert.True(dlc.Bool("classic-2021"));
                Assert.False(dlc.Bool("classic-2022"));
            }
        }

        [Fact]
        public void TestVersion_SwitchesToTheAccountsChannelAndBack()
        {
            using (var server = Serve())
            using (var l = new Launcher(server))
            {
                // The account is enrolled in the beta before login, so testVersion has a channel
                // to switch to.
                server.State.CreateAccount("tester", "password1");
                server.State.EnrollBeta("tester");
                l.Post("ready");
                l.Next(m => m.Str("view") == "auth");
                l.Post(new Dictionary<string, object> { ["cmd"] = "login", ["username"] = "tester", ["password"] = "password1" });
                // The public version is 1.4.2. Turning the test version on moves to the beta's
                // 1.5.0 and stores the beta code, and turning it off returns to 1.4.2 and clears
                // the code.
                l.Next(m => m.Obj("update")?.Str("version") == "1.4.2");
                l.Post(Cmd("testVersion", "on", true));
                Toast(l, "Test version on");
                l.Next(m => m.Obj("update")?.Str("version") == "1.5.0");
                Assert.Equal("standin-beta", l.Settings().Str("BetaCode"));
                l.Post(Cmd("testVersion", "on", false));
                Toast(l, "Test version off");
                l.Next(m => m.Obj("update")?.Str("version") == "1.4.2");
                Assert.Null(l.Settings().Str("BetaCode"));
            }
        }

        [Fact]
        public void PatchNotes_CachedFirstThenServersUnseenOnce()
        {
            var home = Launcher.NewHome();
            Func<string, Dictionary<string, object>> note = v => new Dictionary<string, object> { ["version"] = v, ["title"] = "Revival " + v, ["date"] = "2025-01-01", ["text"] = "Notes " + v };
            Func<Launcher, Dictionary<string, object>> notes = l => l.Next("notes").Obj("notes");
            try
            {
                using (var server = Serve())
                {
                    // The first start sees only 2.0, marked unseen, and NotesSeen is then polled
                    // until it reaches 2.0.
                    server.State.SetPatchNotes(new List<Dictionary<string, object>> { note("2.0") });
                    using (var l = new Launcher(server, home))
                    {
                        l.Register("reader");
                        var first = notes(l);
                        Assert.Equal("2.0", first.Objs("releases").First().Str("version"));
                        Assert.True(first.Bool("unseen"));
                        Assert.True(SpinWait.SpinUntil(() => l.Settings().Str("NotesSeen") == "2.0", 20000));
                    }
                    server.State.SetPatchNotes(new List<Dictionary<string, object>> { note("2.1"), note("2.0") });
                    using (var l = new Launcher(server, home))
                    {
                        l.Post("ready");
                        // On the second start the cached notes arrive first: only 2.0, now seen.
                        // The server's list follows with 2.1 unseen, and NotesSeen moves to 2.1.
                        var cached = notes(l);
                        Assert.Equal("2.0", cached.Objs("releases").Single().Str("version"));
                        Assert.False(cached.Bool("unseen"));
                        var fresh = notes(l);
                        Assert.Equal(new[] { "2.1", "2.0" }, fresh.Objs("releases").Select(n => n.Str("version")));
                        Assert.True(fresh.Bool("unseen"));
                        Assert.True(SpinWait.SpinUntil(() => l.Settings().Str("NotesSeen") == "2.1", 20000));
                    }
                }
            }
            finally { Directory.Delete(home, true); }
        }
    }
}
