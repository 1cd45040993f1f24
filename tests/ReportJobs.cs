/*
 * Drives the launcher through bug reports, player reports, the community relay and chat signals.
 * Each test starts its own StandIn.Server and a Launcher bound to it, posts page commands, and
 * waits for the launcher's answers with Next. Cmd builds a command from key/value pairs, and Clip
 * writes a file of a given size in the launcher's home. Pick posts a command that opens a file
 * dialog, then answers that dialog through xdotool. Server state is read only under a lock on
 * State.Sync, after the launcher has reported its result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace EvreBex.Tests
{
    // Jobs 47 to 51: bug reports, player reports, community calls and chat signals, driven as the
    // page drives them; the clips are picked in Mono's own file dialog under Xvfb with xdotool.
    public class ReportJobs
    {
        /// <summary>
        /// Builds a command dictionary from "cmd" plus pairs read two at a time from kv, so kv
        /// needs an even length with a string at every even index. A repeated key keeps its last
        /// value. For example, Cmd("bug", "text", "x", "logs", true) gives cmd=bug, text=x,
        /// logs=true.
        /// </summary>
        internal static Dictionary<string, object> Cmd(string cmd, params object[] kv)
        {
            var d = new Dictionary<string, object> { ["cmd"] = cmd };
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Creates (or truncates) dir/name and sets its length, so the clip has exactly size bytes
        /// without any content being written. It returns the full path, which is what gets typed
        /// into the dialog.
        /// </summary>
        internal static string Clip(string dir, string name, int size)
        {
            var path = Path.Combine(dir, name);
            using (var f = File.Create(path)) f.SetLength(size);
            return path;
        }

        // The dialog that the command opens (its title names a "video clip") takes the keys, the
        // full paths are typed into its file name box (quoted when several), then Enter. xdotool's
        // type takes every argument after it as text, so each step is a call of its own.
        internal static void Pick(Launcher l, string cmd, params string[] files)
        {
            // The command is posted first because the dialog it opens is what the search step
            // waits for.
            l.Post(cmd);
            // One path goes unquoted; several are each quoted and joined with spaces, so /h/b.mp4
            // and /h/c.mp4 become "/h/b.mp4" "/h/c.mp4".
            var text = files.Length == 1 ? files[0] : string.Join(" ", files.Select(f => "\"" + f + "\""));
            // Inner quotes are backslash-escaped and the text is wrapped in quotes so it reaches
            // xdotool as one argument. windowfocus %1 focuses the first window the search found,
            // and both --sync flags wait for it to exist and take focus before typing. Each step
            // gets 30 seconds; one that hangs is killed and fails the test with a TimeoutException
            // naming the command.
            foreach (var step in new[] { "search --sync --onlyvisible --name \"video clip\" windowfocus --sync %1", "type --delay 15 \"" + text.Replace("\"", "\\\"") + "\"", "key Return" })
                using (var x = Process.Start(new ProcessStartInfo("xdotool", step) { UseShellExecute = false }))
                    if (!x.WaitForExit(30000)) { x.Kill(); throw new TimeoutException("no file dialog for " + cmd); }
        }

        /// <summary>
        /// Predicate for Next that matches a message by its "type" field.
        /// </summary>
        internal static Func<Dictionary<string, object>, bool> Of(string type) => m => m.Str("type") == type;

        /// <summary>
        /// Waits for the community answer carrying the given rid, so each relay call's reply is
        /// told apart from others of the same type.
        /// </summary>
        private static Dictionary<string, object> Rid(Launcher l, string rid) => l.Next(m => m.Str("type") == "community" && m.Str("rid") == rid);

        /// <summary>
        /// Reads one entry of an in-memory zip as text; it is used on the logs zip stored with a
        /// report. GetEntry gives null for a missing name, so Open then throws and the test fails.
        /// </summary>
        private static string Entry(byte[] zip, string name)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            using (var reader = new StreamReader(archive.GetEntry(name).Open())) return reader.ReadToEnd();
        }

        [Fact]
        public void BugReport_GoesWithLogsAndItsClipUnderItsTicket()
        {
            using (var server = new StandIn.Server(0))
            {
                server.Start();
                using (var l = new Launcher(server))
                {
                    l.Register("alice");
                    Pick(l, "pickBugClip", Clip(l.Home, "freeze.mp4", 3000));
                    l.Next(Of("bugClips"));
                    // (8 << 20) + 1 is 8388609 bytes, one past 8 MiB. The launcher refuses it with
                    // a toast and sends the list again holding only the first clip.
                    Pick(l, "pickBugClip", Clip(l.Home, "whole match.mp4", (8 << 20) + 1));
                    Assert.Equal("Clip too large", l.Toast().Str("title"));
                    Assert.Equal("freeze.mp4", l.Next(Of("bugClips")).Objs("clips").Single().Str("name"));

                    // No clip is named in the command; the picked list goes with the report, which
                    // is why bugSent counts one clip.
                    l.Post(Cmd("bug", "category", "crash", "text", "The game froze", "logs", true, "images", new[] { "https://pictures.example/1.png" }, "ref", "m:abc"));
                    var sent = l.Next(Of("bugSent"));
                    Assert.True(sent.Bool("ok") && sent.Bool("logs"));
                    Assert.Equal(1L, sent.Long("clips"));
                    // The server's state is shared with its request threads, so it is read under
                    // its Sync lock.
                    lock (server.State.Sync)
                    {
                        var bug = server.State.Bugs.Single();
                        Assert.Equal(bug.Id.ToString(), sent.Str("id"));
                        Assert.Equal("m:abc", bug.Ref);
                        Assert.Equal("https://pictures.example/1.png", bug.Images.Single());
                        var clip = server.State.Clips.Single();
                        Assert.Equal(clip.Id, bug.Clips.Single());
                        Assert.Equal(3000, clip.Data.Length);
                        // The logs zip holds launcher.log, which already contains the line written
                        // on registration.
                        Assert.Contains("registered alice", Entry(bug.Logs, "launcher.log"));
                    }
                }
            }
        }

        [Fact]
        public void MyBugReports_NewsMessageWithClipLogsAndNumber()
        {
            using (var server = new StandIn.Server(0))
            {
                server.Start();
                using (var l = new Launcher(server))
                {
                    l.Register("alice");
                    l.Post(Cmd("bug", "category", "other", "text", "The music stops"));
                    var id = l.Next(Of("bugSent")).Str("id");
                    // The list is opened while the report is fresh, so it arrives with no news.
                    l.Post("openBugs");
                    // The list read while open: no news, and the seen mark moves past it.
                    Assert.Equal(id, l.Next(m => m.Str("type") == "bugs" && m.Long("news") == 0).Objs("reports").Single().Str("id"));
                    l.Post("bugsClosed");

                    // The team answers: the friends view's bugs stamp moves and the list reloads.
                    server.State.ReplyToReport(long.Parse(id), "Fixed for the next version", "fixed");
                    // The server answers with status "fixed", and the toast title joins number and
                    // status: id 7 gives "Bug report #7: fixed". Next is given a longer wait of
                    // 40000 here.
                    var news = l.Next(m => m.Str("type") == "toast" && m.Str("title") == "Bug report #" + id + ": fixed", 40000);
                    Assert.Equal("openBugs", news.Obj("button").Str("cmd"));
                    // A 4000-byte clip is picked for the message, and bugMessage with logs true
                    // sends it along with the text.
                    Pick(l, "pickMsgClip", Clip(l.Home, "again.webm", 4000));
                    l.Next(Of("msgClips"));
                    l.Post(Cmd("bugMessage", "id", long.Parse(id), "text", "Still there", "logs", true));
                    Assert.True(l.Next(Of("bugMessageSent")).Bool("ok"));
                    long message;
                    lock (server.State.Sync)
                    {
                        // The new message is the last of the report's messages, and its one clip
                        // must be the 4000-byte file.
                        var m = server.State.Bugs.Single().Messages.Last();
                        Assert.Equal("Still there", m.Text);
                        Assert.Equal(4000, server.State.Clips.Single(c => c.Id == m.Clips.Single()).Data.Length);
                        message = m.Id;
                    }

                    // The message's own logs, taken after the report went.
                    l.Post(Cmd("viewLogs", "id", long.Parse(id), "event", message));
                    var log = l.Next(Of("logsView")).Objs("files").Single(f => f.Str("name") == "launcher.log");
                    // The expected line carries the report number, e.g. "bug report 7 sent".
                    Assert.Contains("bug report " + id + " sent", log.Str("text"));

                    // The clipboard works under Xvfb: xclip reads what the launcher holds.
                    l.Post(Cmd("copyBugNumber", "id", " " + id + " "));
                    Assert.Equal("#" + id + " copied", l.Next(m => m.Str("type") == "toast" && m.Str("title").EndsWith("copied")).Str("title"));
                    var xclip = Process.Start(new ProcessStartInfo("xclip", "-o -selection clipboard") { UseShellExecute = false, RedirectStandardOutput = true });
                    // xclip -o prints the clipboard text, which must equal "#" plus the id
                    // exactly, with no trailing newline.
                    Assert.Equal("#" + id, xclip.StandardOutput.ReadToEnd());
                }
            }
        }

        [Fact]
        public void PlayerReports_CheatingNeedsAClipThenGoesWithItAndTakesMessages()
        {
            using (var server = new StandIn.Server(0))
            {
                server.Start();
                // A second account is created so the report names a player the server knows.
                server.State.CreateAccount("bob", "password1");
                using (var l = new Launcher(server))
                {
                    l.Register("alice");
                    // The same command is sent twice: first with no clip, then again after one is
                    // picked.
                    var report = Cmd("cheat", "reported", "bob", "text", "Flies through walls", "reason", "cheating");
                    l.Post(report);
                    var refused = l.Toast();
                    Assert.Equal("Report not sent", refused.Str("title"));
                    Assert.Equal("Add a clip that shows it.", refused.Str("text"));
                    // The refusal also comes back as a cheatSent with ok false, alongside the
                    // toast.
                    Assert.False(l.Next(Of("cheatSent")).Bool("ok"));

                    Pick(l, "pickClip", Clip(l.Home, "walls.mp4", 5000));
                    // cheatClip reports the picked file's size, 5000 bytes.
                    Assert.Equal(5000L, l.Next(Of("cheatClip")).Long("size"));
                    l.Post(report);
                    var sent = l.Next(Of("cheatSent"));
                    Assert.True(sent.Bool("ok") && sent.Bool("clip"));
                    l.Post(Cmd("cheatMessage", "id", long.Parse(sent.Str("id")), "text", "He did it again"));
                    Assert.True(l.Next(Of("cheatMessageSent")).Bool("ok"));
                    lock (server.State.Sync)
                    {
                        // Exactly one cheat-report request reached the server, so the first
                        // attempt, refused for lacking a clip, was stopped in the launcher.
                        Assert.Single(server.State.Requests, r => r.Path == "/revival/cheat-report");
                        var cheat = server.State.CheatReports.Single();
                        Assert.Equal(cheat.Id.ToString(), sent.Str("id"));
                        // The stored report's one clip is the 5000-byte file.
                        Assert.Equal(5000, server.State.Clips.Single(c => c.Id == cheat.Clips.Single()).Data.Length);
                        Assert.Equal("He did it again", cheat.Messages.Single().Text);
                    }
                }
            }
        }

        [Fact]
        public void Community_RelaysAllowedPathsOnlyAndUploads()
        {
            using (var server = new StandIn.Server(0))
            {
                server.Start();
                server.State.CreateAccount("bob", "password1");
                using (var l = new Launcher(server))
                {
                    l.Register("alice");
                    // The relay forwards an allowed path and returns the server's JSON under
                    // "data".
                    l.Post(Cmd("community", "path", "/revival/social/profile?u=bob", "rid", "p"));
                    var profile = Rid(l, "p");
                    Assert.True(profile.Bool("ok"));
                    Assert.Equal("bob", profile.Obj("data").Obj("profile").Str("username"));

                    // An admin path is refused with "bad request". The later check that no request
                    // path contains "admin" shows it never reached the server.
                    l.Post(Cmd("community", "path", "/revival/admin/users", "rid", "x"));
                    Assert.Equal("bad request", Rid(l, "x").Str("error"));
                    // (5 << 20) + 1 is 5242881 bytes, one past 5 MiB, and it is answered with the
                    // 5 MB error.
                    l.Post(Cmd("communityImage", "data", Convert.ToBase64String(new byte[(5 << 20) + 1]), "mime", "image/png", "rid", "s"));
                    Assert.Equal("the image is over 5 MB", Rid(l, "s").Str("error"));

                    // The avatar goes as base64 with its mime type, and the url in the answer must
                    // match the avatar stored for the account.
                    l.Post(Cmd("profileImage", "kind", "avatar", "mime", "image/png", "rid", "a",
                        "data", "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
                    var avatar = Rid(l, "a");
                    Assert.True(avatar.Bool("ok"));

                    // A POST through the relay files a match report and returns a ticket. The clip
                    // upload then uses that ticket to attach the 6000-byte clip.
                    l.Post(Cmd("community", "path", "/revival/match/report", "post", true, "rid", "r",
                        "body", new Dictionary<string, object> { ["reported"] = "bob", ["reason"] = "cheating" }));
                    var ticket = Rid(l, "r").Obj("data").Str("ticket");
                    Pick(l, "pickReportClip", Clip(l.Home, "match.mov", 6000));
                    l.Next(Of("reportClip"));
                    l.Post(Cmd("reportClipUpload", "ticket", ticket, "rid", "c"));
                    Assert.True(Rid(l, "c").Bool("ok"));
                    lock (server.State.Sync)
                    {
                        Assert.DoesNotContain(server.State.Requests, r => r.Path.Contains("admin") || r.Path.Contains("suggestion"));
                        Assert.Equal(server.State.Find("alice").Avatar, avatar.Obj("data").Str("url"));
                        var clip = server.State.Clips.Single();
                        // The uploaded clip is stored with kind "match", and the match report
                        // holds its id.
                        Assert.Equal("match", clip.Kind);
                        Assert.Equal(clip.Id, server.State.MatchReports.Single().Str("clip"));
                    }
                }
            }
        }

        [Fact]
        public void ChatSignals_HandledAndRecentEmojisKeptAcrossARestart()
        {
            using (var server = new StandIn.Server(0))
            {
                server.Start();
                // One home folder serves both launchers, so settings written by the first are read
                // by the second. It is deleted in finally, even when an assertion fails.
                var home = Launcher.NewHome();
                try
                {
                    using (var l = new Launcher(server, home))
                    {
                        l.Register("alice");
                        l.Post(Cmd("recentEmojis", "list", "😀👍🎉"));
                        l.Post(Cmd("msgSound", "open", "false"));
                        l.Post(Cmd("unreadBadge", "n", "3"));
                        l.Post(Cmd("voteNotifySetting", "on", true));
                        // Waits for whichever comes first, an error toast or the voteNotify
                        // answer, and asserts it is the latter. An error toast from the signals
                        // posted before, arriving first, therefore fails the test instead of being
                        // passed over.
                        Assert.True(l.Next(m => m.Str("title") == "Something went wrong" || m.ContainsKey("voteNotify")).ContainsKey("voteNotify"));
                        Assert.Equal("😀👍🎉", l.Settings().Str("RecentEmojis"));
                        // No "sound: " line is logged after these signals.
                        Assert.DoesNotContain("sound: ", l.Log);
                    }
                    using (var l = new Launcher(server, home))
                    {
                        // ready makes the new launcher send its state, and its recentEmojis
                        // message carries the list saved by the first launcher.
                        l.Post("ready");
                        Assert.Equal("😀👍🎉", l.Next("recentEmojis").Str("recentEmojis"));
                    }
                }
                finally { Directory.Delete(home, true); }
            }
        }
    }
}
