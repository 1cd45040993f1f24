/*
 * Tests what PLAY does and what the launcher does for the running game afterwards, using a
 * Propnight.exe installed in a Steam library and a StandIn.Server. The Game fixture owns the
 * server, a fresh home folder, the game folders and a launcher with alice signed up. Its Install
 * and Play are called in that order, and it tears everything down in Dispose. The tests act as the
 * game by writing files into Win64 and then wait, with Until or the launcher's Next, for either
 * the files the launcher writes back or changes in server state, which are always read under
 * State.Sync through Locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EvreBex.StandIn;
using Xunit;

namespace EvreBex.Tests
{
    // Jobs 21, 26 and 38 to 44: PLAY and what the launcher does for the running game, with the
    // stand-in game in a Steam library and the server stand-in.
    public class PlayJobs
    {
        // A player signed up on a machine with the game; Install presses PLAY for the game
        // update, Play presses it again and waits for the running game.
        private sealed class Game : IDisposable
        {
            public readonly Server Server = new Server(0);
            /// <summary>
            /// Home is set by the field initializer, before the constructor body runs, so Root and
            /// Win64 can be made under it there.
            /// </summary>
            public readonly string Home = Launcher.NewHome(), Root, Win64;
            public readonly Launcher L;
            public readonly Account A;

            // With a clock, the launcher's wall clock runs Skew(seconds) ahead (a preloaded shim
            // over gettimeofday and clock_gettime), so that its 10-minute update timer comes due.
            public Game(bool clock = false)
            {
                Server.Start();
                Root = Launcher.SteamGame(Home);
                Win64 = Launcher.Win64(Root);
                // The shim's variables are set before the Launcher is built so the launcher picks
                // them up.
                if (clock) Clock();
                // The finally clears both variables even when building the launcher throws, so
                // later processes from this test run do not load the clock shim.
                try { L = new Launcher(Server, Home); }
                finally { Environment.SetEnvironmentVariable("LD_PRELOAD", null); Environment.SetEnvironmentVariable("EVREBEX_TEST_SKEW", null); }
                L.Register("alice");
                // The server's own account object; the tests read its fields only inside Locked.
                A = Server.State.Find("alice");
            }

            public void Install()
            {
                // Install waits for the "Game update" label before pressing play, then for the
                // "Game updated" toast and the up-to-date text, each within 60 seconds.
                L.Next(m => Label(m) == "Game update");
                L.Post("play");
                Assert.Equal("Game updated", L.Toast(60000).Str("title"));
                L.Next(m => m.Obj("play")?.Str("text") == "Everything is up to date.", 60000);
            }

            public void Play()
            {
                L.Post("play");
                // Returns only once the play label reads RUNNING, so the game has been started.
                L.Next(m => Label(m) == "RUNNING", 60000);
            }

            private void Clock()
            {
                // Writes a small C library that wraps gettimeofday and clock_gettime. skew()
                // rereads the number in the file named by EVREBEX_TEST_SKEW on every call and
                // treats a missing or unreadable file as 0, so Skew can move the clock while the
                // launcher runs. Only CLOCK_REALTIME is shifted, and the other clocks keep their
                // real values.
                var c = Path.Combine(Home, "clock.c");
                File.WriteAllText(c, @"#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/time.h>
#include <time.h>
static long skew(void) { long s = 0; const char *p = getenv(""EVREBEX_TEST_SKEW""); FILE *f = p ? fopen(p, ""r"") : 0;
  if (f) { if (fscanf(f, ""%ld"", &s) != 1) s = 0; fclose(f); } return s; }
int gettimeofday(struct timeval *tv, void *tz) { static int (*real)(struct timeval *, void *);
  if (!real) real = dlsym(RTLD_NEXT, ""gettimeofday""); int r = real(tv, tz); if (tv) tv->tv_sec += skew(); return r; }
int clock_gettime(clockid_t id, struct timespec *ts) { static int (*real)(clockid_t, struct timespec *);
  if (!real) real = dlsym(RTLD_NEXT, ""clock_gettime""); int r = real(id, ts); if (ts && id == CLOCK_REALTIME) ts->tv_sec += skew(); return r; }
");
                // Waiting for gcc to exit ensures the .so is in place before LD_PRELOAD points at
                // it.
                System.Diagnostics.Process.Start("gcc", "-shared -fPIC -O2 -o \"" + c + ".so\" \"" + c + "\" -ldl").WaitForExit();
                Environment.SetEnvironmentVariable("EVREBEX_TEST_SKEW", Path.Combine(Home, "skew"));
                Environment.SetEnvironmentVariable("LD_PRELOAD", c + ".so");
            }

            /// <summary>
            /// The skew is an absolute offset rather than an added one: Skew(660) and then
            /// Skew(1320) put the clock 11 and then 22 minutes ahead of real time.
            /// </summary>
            public void Skew(int seconds) => File.WriteAllText(Path.Combine(Home, "skew"), seconds.ToString());

            public void Quit() => File.WriteAllText(Path.Combine(Win64, "stand-in-quit"), "");

            public string File64(string name) => Path.Combine(Win64, name);

            public string Read(string name) => Text(File64(name));

            /// <summary>
            /// The save file's name takes the six characters at index 11 of alice's SteamId.
            /// </summary>
            public string Save => Path.Combine(Home, ".local", "share", "Propnight", "Saved", "SaveGames",
                "SaveUserData" + A.SteamId.Substring(11, 6) + ".sav");

            /// <summary>
            /// Runs the read under Sync and returns its result. Callers that only assign something
            /// return a dummy value such as 0 so that T can be inferred.
            /// </summary>
            public T Locked<T>(Func<State, T> read) { lock (Server.State.Sync) return read(Server.State); }

            // The stand-in game outlives the launcher: it is told to quit before its folder goes.
            private bool GameRuns() => Directory.GetDirectories("/proc").Any(d =>
            {
                // A process counts as the game when its /proc cmdline starts with the game's path;
                // an entry that cannot be read, such as one that has just ended, counts as no
                // match.
                try { return File.ReadAllText(Path.Combine(d, "cmdline")).StartsWith(Path.Combine(Root, "Propnight.exe")); }
                catch (Exception) { return false; }
            });

            public void Dispose()
            {
                // Order matters here: the game is asked to quit and given up to 10 seconds, then
                // the launcher and server are disposed, and only then is the home folder deleted.
                // Failures of the quit and the delete are ignored.
                try { Quit(); } catch (Exception) { }
                SpinWait.SpinUntil(() => !GameRuns(), 10000);
                L?.Dispose();
                Server.Dispose();
                try { Directory.Delete(Home, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Null when the message carries no play object.
        /// </summary>
        private static string Label(Dictionary<string, object> m) => m.Obj("play")?.Str("label");

        // A file's text, or null while it is missing or being replaced.
        private static string Text(string path)
        {
            // Missing files and folders raise subclasses of IOException, so they also give null
            // here.
            try { return File.ReadAllText(path); } catch (IOException) { return null; }
        }

        /// <summary>
        /// Fails the test with what as its message if done has not held within ms milliseconds.
        /// </summary>
        private static void Until(Func<bool> done, string what, int ms = 30000) => Assert.True(SpinWait.SpinUntil(done, ms), what);

        private static string Sha(string s)
        {
            // Lowercase hex SHA-256 of the UTF-8 bytes; the proof answer the tests write is
            // Sha(challenge + build).
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void Play_UpdatesThenStartsProvesSyncsAndChecksAfter()
        {
            using (var g = new Game())
            {
                g.L.Post(new Dictionary<string, object> { ["cmd"] = "dx11", ["on"] = true });
                g.Install();
                // Install updates the game without starting it, so no arguments file has been
                // written yet.
                Assert.Null(g.Read("stand-in-args.txt"));
                // Changing revival.dll after the update is what makes the play-stage check report
                // it.
                File.AppendAllText(g.File64("revival.dll"), "changed");
                var server = Encoding.UTF8.GetBytes("server copy");
                // The server's save is set before Play, so the launcher should write it into the
                // local save before the game runs.
                g.Locked(s => g.A.Save = server);
                g.Play();
                Until(() => g.Read("stand-in-args.txt") == "-dx11\n", "the game was not started with -dx11");
                var tamper = g.Locked(s => g.A.Tampers.Single());
                Assert.Equal("play", tamper.Str("stage"));
                Assert.Equal(new[] { "revival.dll" }, tamper.Strs("files"));
                var challenge = g.Read("revival-proof.txt");
                var ticket = g.Locked(s => s.Proofs.Values.Single());
                Assert.Equal(ticket.Challenge, challenge);
                File.WriteAllText(g.File64("revival-proof-answer.json"), Json.Write(new Dictionary<string, object> { ["answer"] = Sha(challenge + ticket.Build) }));
                Until(() => g.Locked(s => ticket.Passed), "the proof was not answered");
                // The server copy has reached the local save once the proof has passed.
                Assert.Equal(server, File.ReadAllBytes(g.Save));
                var played = Encoding.UTF8.GetBytes("played a match");
                File.WriteAllBytes(g.Save, played);
                g.Quit();
                // Once the game quits, the launcher goes back to an idle PLAY, and by then the
                // save the game wrote has been uploaded.
                g.L.Next(m => Label(m) == "PLAY" && !m.Obj("play").Bool("busy"), 60000);
                Assert.Equal(played, g.Locked(s => g.A.Save));
            }
        }

        // The proof: an answer left from an earlier game is not taken for the new challenge, and
        // of the files the server asks for after the answer only Lua mods are sent.
        [Fact]
        public void Proof_LeftoverAnswerIgnoredOnlyLuaModsSent()
        {
            using (var g = new Game())
            {
                g.Install();
                var lua = "Propnight/Binaries/Win64/Mods/Revival/Scripts/main.lua";
                g.Locked(s => { s.ProofWant.AddRange(new[] { lua, "Propnight/Binaries/Win64/revival.dll" }); return 0; });
                // A stale answer is already in place when Play starts, and the launcher has to
                // remove it before the real answer is written.
                File.WriteAllText(g.File64("revival-proof-answer.json"), "{\"answer\":\"from the last game\"}");
                g.Play();
                var ticket = g.Locked(s => s.Proofs.Values.Single());
                Until(() => !File.Exists(g.File64("revival-proof-answer.json")), "the answer file was left");
                File.WriteAllText(g.File64("revival-proof-answer.json"), Json.Write(new Dictionary<string, object> { ["answer"] = Sha(ticket.Challenge + ticket.Build) }));
                Until(() => g.Locked(s => ticket.Files) != null, "the files asked were not sent");
                // The server asked for both the Lua script and revival.dll, yet only the script
                // was sent.
                Assert.Equal(new[] { lua }, g.Locked(s => ticket.Files.Keys.ToList()));
                Assert.True(g.Locked(s => ticket.Passed));
            }
        }

        // The update timer (10 minutes) comes due as the launcher's clock is put 11 minutes
        // ahead, and again at 22.
        [Fact]
        public void UpdateWhilePlaying_TellsTheGameOncePerBuild()
        {
            using (var g = new Game(clock: true))
            {
                g.Install();
                g.Play();
                g.Locked(s => { s.Public.Publish("1.4.3", "12346"); return 0; });
                // Counts manifest fetches, and each run of the update timer adds to the count.
                Func<int> fetched = () => g.Locked(s => s.Requests.Count(r => r.Path.EndsWith("manifest.json")));
                // 660 seconds is 11 minutes, one minute past the 10-minute timer.
                g.Skew(660);
                Until(() => g.Read("revival-update.txt") == "current=1.4.2\nnew=1.4.3\n", "the game was not told of the update");
                Assert.Equal("outdated update", g.Read("revival-map-command.txt"));
                Assert.Equal("Game update available", g.L.Toast().Str("title"));
                // Deleting the notice lets the check below see whether it is written again.
                File.Delete(g.File64("revival-update.txt"));
                var before = fetched();
                // At 22 minutes the timer runs again, which the fetch count shows, but since the
                // published build is unchanged no second notice may appear within two seconds.
                g.Skew(1320);
                Until(() => fetched() > before, "the update timer did not come again");
                Assert.False(SpinWait.SpinUntil(() => File.Exists(g.File64("revival-update.txt")), 2000));
            }
        }

        [Fact]
        public void HostLeft_ResultAndWarningWrittenAfterTheMatch()
        {
            using (var g = new Game())
            {
                g.Install();
                g.Play();
                // The game reports that alice is hosting and in a match, and the launcher is
                // expected to turn that into a hosted session on the server.
                File.WriteAllText(g.File64("revival-presence.txt"), "role=host\nmatch=1\n");
                Until(() => g.Locked(s => s.Sessions.Any(x => x.Host == g.A)), "no game was hosted");
                g.Locked(s => s.Sessions.Single().Phase = "match");
                g.Server.State.SetHostLeft("alice");
                // Going back to the menu ends the match, and only then are the warning and result
                // files written.
                File.WriteAllText(g.File64("revival-presence.txt"), "role=menu\n");
                Until(() => g.Read("revival-hostwarning.txt") == "count=1\nmap=BigFarm\nothers=0\nuntil=\n", "no warning for the game");
                Until(() => g.Read("revival-hostleft.txt")?.StartsWith("kind=hostleft\nmmr=12\ncoins=40\nwin=1\nmap=BigFarm\n") == true, "no result for the game");
                // Both server fields are cleared once the launcher has passed them on to the game.
                Until(() => g.Locked(s => g.A.HostLeftResult == null && g.A.HostWarning == null), "the server was not told");
            }
        }

        // Each answer in the command file is a line of its own, the join check's too.
        [Fact]
        public void GameActions_AreAnsweredInTheCommandFileOrAtTheServer()
        {
            using (var g = new Game())
            {
                var bob = g.Server.State.CreateAccount("bob");
                g.Server.State.MakeFriends("alice", "bob");
                g.Locked(s => s.RedeemCodes["12345"] = new RedeemCode { Coins = 300 });
                g.Locked(s => s.RefusedPorts.Add(7800));
                // Five actions, each handled a different way. The joincheck on refused port 7800
                // and the redeem write answer lines. The redeem code has its dash dropped to match
                // "12345". "left network" is recorded as a leave, "qpjoin q1" as a quick-play
                // choice, and "invite bob" as a squad invite.
                File.WriteAllText(g.File64("revival-social-actions.txt"), "joincheck 7800\nredeem 123-45\nleft network\nqpjoin q1\ninvite bob\n");
                // The invite comes from the last line, so once it exists the file has been read
                // through and deleted.
                Until(() => g.Locked(s => bob.SquadInvites.Any(i => i.From == g.A)), "the squad word was not sent");
                Assert.False(File.Exists(g.File64("revival-social-actions.txt")));
                Assert.Equal(new[] { "joinrefused 7800 The host does not take new players.", "redeemok 300 - 300 coins" },
                    g.Read("revival-map-command.txt").Split('\n').Where(l => l.Length > 0));
                Assert.Equal(800, g.Locked(s => g.A.Coins));
                Assert.Equal("network client", g.Locked(s => g.A.Leaves.Single().Str("reason") + " " + g.A.Leaves.Single().Str("role")));
                Assert.Equal("q1 join", g.Locked(s => s.QuickPlayChoices.Single().Str("offer") + " " + s.QuickPlayChoices.Single().Str("choice")));
            }
        }

        [Fact]
        public void LobbyAvatars_RingsFlagsAndSquadsForTheGame()
        {
            using (var g = new Game())
            {
                var bob = g.Server.State.CreateAccount("bob");
                g.Locked(s => { bob.Flag = "fr"; s.Squads.Add(new Squad { Id = "q1", Leader = g.A, Members = { g.A, bob } }); return 0; });
                // The requested names are matched without regard to case or the trailing "!", and
                // "nobody" has no account.
                File.WriteAllText(g.File64("revival-avatars-request.txt"), "Alice\nbob!\nnobody\n");
                Until(() => g.Read("revival-avatars.txt") != null, "no avatars index");
                var lines = g.Read("revival-avatars.txt").Split('\n').Select(l => l.Split('\t')).ToList();
                // The index has one line per requested name, then a "*" line for the squad and a
                // "!" line for flags. The final empty entry comes from the trailing newline.
                Assert.Equal(new[] { "alice", "bob", "nobody", "*", "!", "" }, lines.Select(l => l[0]));
                Assert.Equal(new[] { "1", "0" }, lines[0].Skip(2));
                // An unknown name gets "-" for its image and zeros in the remaining fields.
                Assert.Equal(new[] { "nobody", "-", "0", "0" }, lines[2]);
                Assert.Equal(new[] { "*", "alice", "bob" }, lines[3]);
                Assert.Equal(new[] { "!", "bob", "fr" }, lines[4]);
                var dir = g.File64("revival-avatars");
                // The ring image is named by the line's second field plus "_0.png". It is 96
                // pixels wide, with a transparent corner and an opaque centre.
                using (var ring = new System.Drawing.Bitmap(Path.Combine(dir, lines[0][1] + "_0.png")))
                {
                    Assert.Equal(96, ring.Width);
                    Assert.Equal(0, ring.GetPixel(0, 0).A);
                    Assert.Equal(255, ring.GetPixel(48, 48).A);
                }
                Assert.True(File.Exists(Path.Combine(dir, "flag_fr.png")));
                File.WriteAllText(g.File64("revival-avatars-request.txt"), "bob\n");
                // A new request rewrites the index as a whole, leaving only bob's line and the
                // flag line.
                Until(() => g.Read("revival-avatars.txt") == string.Join("\t", lines[1]) + "\n!\tbob\tfr\n", "the index was not replaced");
            }
        }

        [Fact]
        public void GameRecords_AreSentAndTheirFilesDeleted()
        {
            using (var g = new Game())
            {
                // No Install or Play here: the records are taken while the launcher is simply
                // running.
                File.WriteAllText(g.File64("revival-reports.jsonl"), "{\"reported\":\"bob\",\"reason\":\"cheating\"}\n");
                File.WriteAllText(g.File64("revival-matches.jsonl"), "{\"map\":\"BigFarm\",\"mmrBefore\":10,\"mmrAfter\":22}\n");
                Until(() => !File.Exists(g.File64("revival-reports.jsonl")) && !File.Exists(g.File64("revival-matches.jsonl")), "the records were not taken");
                Assert.Equal("bob", g.Locked(s => s.GameReports.Single().Str("reported")));
                // The match is recorded on the server under alice, the account the launcher signed
                // in.
                Assert.Equal("alice BigFarm", g.Locked(s => s.Matches.Single().Str("by") + " " + s.Matches.Single().Str("map")));
            }
        }

        // Through Reports.Flush: a failed post keeps its record, a 400 drops it, lines the game
        // appended while the records were being sent stay, and a file the game holds after the
        // posts is waited for, not left with the posted records in it.
        [Fact]
        public async System.Threading.Tasks.Task Reports_FlushKeepsFailuresDropsRefusalsKeepsNewLines()
        {
            var server = Shared.Server;
            var root = Launcher.NewHome();
            var file = Path.Combine(Directory.CreateDirectory(Launcher.Win64(root)).FullName, "revival-reports.jsonl");
            var name = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
            server.State.CreateAccount(name);
            // With an expired token every post fails, so the first flush reports 0 and leaves both
            // lines in the file.
            var api = new Api { Token = "expired" };
            var reports = Reports.PlayerReports(api, root);
            string[] first = { "{\"reported\":\"bob\"}", "{\"reason\":\"no one named\"}" }, later = { "{\"reported\":\"carol\"}" };
            File.WriteAllLines(file, first);
            Assert.Equal(0, await reports.Flush());
            Assert.Equal(first, File.ReadAllLines(file));
            api.Token = server.State.TokenFor(name);
            System.Threading.Tasks.Task<int> flush;
            // The game holds the file when the answers come back: the flush waits for it.
            FileStream held;
            // The flush is started, the new line is appended and the exclusive FileShare.None
            // handle is opened all while Sync is held, so the file is already held when the server
            // handles the posts.
            lock (server.State.Sync)
            {
                flush = reports.Flush();
                File.AppendAllLines(file, later);
                held = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            Thread.Sleep(1000);
            held.Dispose();
            // One record posted: bob's report. The one with no name is refused and dropped, so
            // only the line appended during the flush is left.
            Assert.Equal(1, await flush);
            Assert.Equal(later, File.ReadAllLines(file));
            lock (server.State.Sync) Assert.Equal(new[] { "bob" }, server.State.GameReports.Where(r => r.Str("by") == name).Select(r => r.Str("reported")).ToArray());
            Directory.Delete(root, true);
        }

        [Fact]
        public void ProfileSync_ServerCopyFirstChangesUploadedRefusalsPutBack()
        {
            using (var g = new Game())
            {
                g.Install();
                g.Locked(s => g.A.Save = Encoding.UTF8.GetBytes("server copy"));
                g.Play();
                Assert.Equal("server copy", File.ReadAllText(g.Save));
                File.WriteAllText(g.Save, "won a match");
                // The upload waits for two quiet seconds, so nothing may reach the server within
                // the first second.
                Assert.False(SpinWait.SpinUntil(() => g.Locked(s => g.A.SavesAt.Count) > 0, 1000), "uploaded before two quiet seconds");
                Until(() => g.Locked(s => Encoding.UTF8.GetString(g.A.Save)) == "won a match", "the change was not uploaded");
                g.Locked(s => s.RefuseProfileSaves = true);
                File.WriteAllText(g.Save, "a million coins");
                // When the server refuses a save, the launcher rewrites the local file with the
                // last accepted content.
                Until(() => Text(g.Save) == "won a match", "the refused change was not put back");
                // The refusal is also told to the game in the command file.
                Until(() => g.Read("revival-map-command.txt")?.Contains("profile 500 1 ") == true, "the game was not told of the refusal");
            }
        }

        [Fact]
        public void WatchAndMods_UploadedOnChangeNewModsReportedOnce()
        {
            using (var g = new Game())
            {
                g.Install();
                g.Play();
                File.WriteAllText(g.File64("revival-watch.txt"), "fps=60");
                Until(() => g.Locked(s => g.A.Watch) == "fps=60", "the watch was not sent");
                File.WriteAllText(g.File64("revival-watch.txt"), "fps=30");
                Until(() => g.Locked(s => g.A.Watch) == "fps=30", "the changed watch was not sent");
                Directory.CreateDirectory(Path.Combine(g.Win64, "Mods", "Speed"));
                // Each new folder under Mods is reported once, as its own report.
                Until(() => g.Locked(s => g.A.Tools.Count) == 1, "the mod was not reported");
                Directory.CreateDirectory(Path.Combine(g.Win64, "Mods", "Fly"));
                Until(() => g.Locked(s => g.A.Tools.Count) == 2, "the second mod was not reported");
                // The tools of both reports come first, in the order the folders were made,
                // followed by the second report's stage.
                Assert.Equal(new[] { "Lua mod Speed", "Lua mod Fly", "game" },
                    g.Locked(s => g.A.Tools.SelectMany(t => t.Strs("tools")).Concat(new[] { g.A.Tools[1].Str("stage") }).ToList()));
            }
        }

        [Fact]
        public void Warnings_ShownWhenPlayEndsConfirmedThenPlayResumes()
        {
            using (var g = new Game())
            {
                g.Install();
                g.Play();
                var w1 = g.Server.State.AddWarning("alice", "You left a match you hosted.");
                var w2 = g.Server.State.AddWarning("alice", "You left another.");
                g.L.Next(m => m.Obj("friends")?.Obj("warnings")?.Long("count") == 2);
                // Removing the arguments file makes it possible to tell whether the game is
                // started again.
                File.Delete(g.File64("stand-in-args.txt"));
                g.Quit();
                // After the game quits, the first warning is shown.
                Assert.Equal(w1.Id, g.L.Next(m => m.Str("type") == "warning").Obj("warning").Long("id"));
                g.L.Post("play");
                g.L.Post(new Dictionary<string, object> { ["cmd"] = "warnSeen", ["id"] = w1.Id });
                // Pressing play while warnings are unseen brings up the next warning instead of
                // starting the game.
                Assert.Equal(w2.Id, g.L.Next(m => m.Str("type") == "warning").Obj("warning").Long("id"));
                Assert.Null(g.Read("stand-in-args.txt"));
                g.L.Post(new Dictionary<string, object> { ["cmd"] = "warnSeen", ["id"] = w2.Id });
                // Only after both warnings are marked seen does play go on to RUNNING.
                g.L.Next(m => Label(m) == "RUNNING", 60000);
                Assert.True(g.Locked(s => w1.Seen && w2.Seen));
            }
        }
    }
}
