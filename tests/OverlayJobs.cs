/*
 * Drives the launcher's in-game overlay end to end against a StandIn.Server and the Propnight.exe
 * that Launcher places in a Steam library. Accounts, friendships and a hosted session are seeded
 * in server state, the game is started, and the test then talks to the overlay page through the
 * Launcher that OverlayOf returns, posting commands and waiting on its messages with Next. It
 * checks four things: the game's match log is uploaded and removed, join, setting and invite
 * actions reach the game through revival-map-command.txt, and a friend coming online is announced
 * a single time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EvreBex.Tests
{
    // Job 45: the overlay over the running game, through its own page.
    public class OverlayJobs
    {
        /// <summary>
        /// Puts an account into an online presence that is outside a game, stamped with the current
        /// UTC time.
        /// </summary>
        private static void Online(StandIn.Server server, string name)
        {
            // Both presence fields are set and Changed is called while Sync is held, so nothing
            // else working on the state under Sync sees one field without the other.
            lock (server.State.Sync)
            {
                var a = server.State.Find(name);
                a.Presence = new Dictionary<string, object> { ["game"] = false };
                a.PresenceAt = DateTime.UtcNow;
                server.State.Changed();
            }
        }

        /// <summary>
        /// Whole Unix seconds, truncated by the cast; for example, a time 90.7 seconds past
        /// 1970-01-01 UTC gives 90. The startedAt values in the match log are written in this unit.
        /// </summary>
        private static long Seconds(DateTime t) => (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        [Fact]
        public void Overlay_ShowsFriendsAndSessionAndActsForThePlayer()
        {
            using (var server = new StandIn.Server(0))
            {
                server.Start();
                var home = Launcher.NewHome();
                var root = Launcher.SteamGame(home);
                var win64 = Launcher.Win64(root);
                // bob and carol exist only in server state, while alice is signed up through the
                // launcher by Register below.
                foreach (var name in new[] { "bob", "carol" }) server.State.CreateAccount(name);
                using (var l = new Launcher(server, home))
                {
                    l.Register("alice");
                    server.State.MakeFriends("alice", "bob");
                    server.State.MakeFriends("alice", "carol");
                    Online(server, "bob");
                    // bob hosts on port 7801, so each join the overlay asks for later must reach
                    // the game as a line starting "join 7801 ".
                    var session = server.State.AddSession("bob", 7801, "BigFarm", true);
                    // Taken just before the game starts, so the log below can put one match an
                    // hour before it and one 30 seconds after it.
                    var started = DateTime.UtcNow;
                    using (var game = Process.Start(Path.Combine(root, "Propnight.exe")))
                    {
                        // The game's match log: one match from before this game started, one after.
                        File.WriteAllLines(Path.Combine(win64, "revival-matches.jsonl"), new[]
                        {
                            "{\"map\":\"Farm\",\"startedAt\":" + Seconds(started.AddHours(-1)) + ",\"ranked\":true,\"won\":true,\"mmrBefore\":900,\"mmrAfter\":920}",
                            "{\"map\":\"Castle\",\"startedAt\":" + Seconds(started.AddSeconds(30)) + ",\"ranked\":true,\"won\":true,\"mmrBefore\":920,\"mmrAfter\":945}"
                        });
                        var o = OverlayOf(l);
                        // Without the hotkey (no user32 here) the page opens the panel.
                        o.Post("open");
                        o.Next(m => m.Bool("open"));
                        o.Post(new Dictionary<string, object> { ["cmd"] = "prefs", ["notifyOnline"] = true, ["notifyInvites"] = true });
                        // The matches go to the server and leave the file; the one of this game still counts.
                        Assert.True(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(win64, "revival-matches.jsonl")), 30000));
                        // Waits for the state that counts exactly one match, the Castle one, and
                        // that shows bob's hosted session on his friend entry.
                        var state = o.Next(m => m.Obj("state")?.Obj("session")?.Long("matches") == 1
                                                && m.Obj("state").Objs("friends").Any(f => f.Str("name") == "bob" && f.Obj("session") != null)).Obj("state");
                        // 25 is 945 minus 920 from the Castle line alone, so the Farm match's 900
                        // to 920 gain is not added in.
                        Assert.Equal(25L, state.Obj("session").Long("mmr"));

                        o.Post(new Dictionary<string, object> { ["cmd"] = "join", ["name"] = "bob" });
                        var command = Path.Combine(win64, "revival-map-command.txt");
                        // The launcher writes the join into the game's command file, with bob's
                        // port first.
                        Assert.True(SpinWait.SpinUntil(() => File.Exists(command) && File.ReadAllText(command).StartsWith("join 7801 "), 20000));

                        // A slider's value holds over the game's own for a few seconds.
                        File.WriteAllText(Path.Combine(win64, "revival-overlay-state.json"), "{\"world\":\"BigFarm_Main\",\"settings\":{\"volume\":0.9}}");
                        o.Post(new Dictionary<string, object> { ["cmd"] = "setting", ["key"] = "volume", ["value"] = 0.3 });
                        // The whole command file must equal this text, so the earlier join line
                        // has been replaced rather than kept.
                        Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(command) == "setting volume 0.3", 20000));
                        o.Next(m => m.Obj("state")?.Obj("settings")?.Str("volume") == "0.3");

                        // A game invite is a notification whose Join joins.
                        lock (server.State.Sync)
                        {
                            // The invite carries the server's view of bob's session, which is why
                            // its Join button leads to port 7801 as well.
                            server.State.Find("alice").Invites.Add(new StandIn.GameInvite { From = server.State.Find("bob"), Session = server.SessionView(session) });
                            server.State.Changed();
                        }
                        var invite = o.Next(m => m.Str("type") == "notify" && m.Str("text") == "invites you");
                        // The notification's buttons arrive as an object array of dictionaries,
                        // and the joinInvite one is posted back as it came.
                        var join = ((object[])invite["buttons"]).Cast<Dictionary<string, object>>().First(b => b.Str("cmd") == "joinInvite");
                        // Deleting the command file keeps the wait below from passing on the join
                        // line left by the first join.
                        File.Delete(command);
                        o.Post(join);
                        Assert.True(SpinWait.SpinUntil(() => File.Exists(command) && File.ReadAllText(command).StartsWith("join 7801 "), 20000));

                        // A friend coming online is told of once.
                        Online(server, "carol");
                        o.Next(m => m.Str("type") == "notify" && m.Str("title") == "carol");
                        // Waiting six seconds and then one more leaves time for a repeated notice
                        // about carol, and none may come.
                        Thread.Sleep(6000);
                        Assert.Throws<TimeoutException>(() => o.Next(m => m.Str("type") == "notify" && m.Str("title") == "carol", 1000));
                        // Creating this file tells the running game to quit, so it exits before
                        // the home folder is deleted.
                        File.WriteAllText(Path.Combine(win64, "stand-in-quit"), "");
                        game.WaitForExit(10000);
                    }
                }
                Directory.Delete(home, true);
            }
        }

        // The overlay comes up on the friends timer once the game runs; its page is asked for the state.
        private static Launcher OverlayOf(Launcher l)
        {
            Launcher o = null;
            // Overlay throws until the overlay exists, so it is retried for up to 30 seconds and
            // every exception is treated as not ready yet.
            Assert.True(SpinWait.SpinUntil(() => { try { o = l.Overlay(); return true; } catch (Exception) { return false; } }, 30000));
            o.Post("ready");
            return o;
        }
    }
}
