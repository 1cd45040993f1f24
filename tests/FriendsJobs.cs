/*
 * Tests of friends, squads, invites, joins, quick play, server lists, presence, match resume and
 * Discord activity for a launcher signed up as alice. Each test builds a Play, which starts a
 * server, creates bob on it, can start the game first, and then starts a Launcher on a fresh home
 * and registers alice. Tests change bob's side through Srv, which edits State under its lock and
 * calls Changed so long polls wake. They watch the launcher through its page messages (Friends,
 * Title), the files it writes beside the game (Command, revival-social.txt) and the server state
 * (Until). Disposing Play stops the game, launcher and server and deletes the home.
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
    // Jobs 29 to 37 and 46, and job 4's join link: the launcher signed up as alice against the
    // server stand-in, with bob, the other player, driven through the server's state.
    public class FriendsJobs
    {
        private sealed class Play : IDisposable
        {
            /// <summary>
            /// Each Play has its own server and home directory. Root and Win64 are the game
            /// folders, set in the constructor.
            /// </summary>
            public readonly StandIn.Server Server = new StandIn.Server(0);
            public readonly string Home = Launcher.NewHome(), Root, Win64;
            public readonly StandIn.Account Alice, Bob;
            public readonly Launcher L;
            private Process game;

            // build: the game build the settings hold; discord: a pipe of its own under the
            // launcher's TMPDIR, so that no other server stand-in on this machine answers it.
            public Play(bool game = false, string build = null, bool discord = false)
            {
                // Root and Win64 come from Launcher helpers that lay out the game folder under
                // Home.
                Root = Launcher.SteamGame(Home);
                Win64 = Launcher.Win64(Root);
                // With a build given, settings.json is written to the launcher's config folder
                // before the launcher starts, so it reads that build.
                if (build != null)
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Home, ".config", "EvreBex")).FullName, "settings.json"),
                        "{\"GameBuild\":\"" + build + "\"}");
                // The old TMPDIR is kept so it can be restored after the launcher has started.
                var tmp = Environment.GetEnvironmentVariable("TMPDIR");
                if (discord)
                {
                    var ipc = Directory.CreateDirectory(Path.Combine(Home, "ipc")).FullName;
                    // The server listens on a pipe inside the ipc folder, and the launcher,
                    // started with that folder as TMPDIR, looks there.
                    Server.PipeName = Path.Combine(ipc, "CoreFxPipe_discord-ipc-0");
                    Environment.SetEnvironmentVariable("TMPDIR", ipc);
                }
                try
                {
                    Server.Start();
                    Bob = Server.State.CreateAccount("bob");
                    // The game is started before the launcher, so the launcher sees it running
                    // from its first moment.
                    if (game) StartGame();
                    try { L = new Launcher(Server, Home); }
                    finally { Environment.SetEnvironmentVariable("TMPDIR", tmp); }
                    L.Register("alice");
                    Alice = Server.State.Find("alice");
                }
                catch (Exception) { Dispose(); throw; }
            }

            /// <summary>
            /// The game file under Root. Tests may also call this later to start the game mid-test.
            /// </summary>
            public void StartGame() => game = Process.Start(Path.Combine(Root, "Propnight.exe"));

            // A change of the server's state, as bob's requests would make it; long polls wake.
            public void Srv(Action<StandIn.State> change)
            {
                lock (Server.State.Sync) change(Server.State);
                // Changed is called after the lock is released.
                Server.State.Changed();
            }

            /// <summary>
            /// Each check of the condition runs under the state lock; the default wait is 20
            /// seconds.
            /// </summary>
            public bool Until(Func<bool> condition, int ms = 20000)
                => SpinWait.SpinUntil(() => { lock (Server.State.Sync) return condition(); }, ms);

            /// <summary>
            /// The file the launcher writes its commands for the game into.
            /// </summary>
            public string CommandFile => Path.Combine(Win64, "revival-map-command.txt");

            // What the launcher wrote for the game, once it says so.
            public void Command(string expected)
            {
                string text = null;
                // IOException is ignored while the file is missing or being written. Reading
                // repeats until the text matches or 20 seconds pass.
                SpinWait.SpinUntil(() => { try { text = File.ReadAllText(CommandFile); } catch (IOException) { } return text == expected; }, 20000);
                // After a timeout this reports the last text read, or null if the file never
                // appeared.
                Assert.Equal(expected, text);
            }

            /// <summary>
            /// Waits for a message whose friends object satisfies fits, and returns that object.
            /// </summary>
            public Dictionary<string, object> Friends(Func<Dictionary<string, object>, bool> fits)
                => L.Next(m => m.Obj("friends") is Dictionary<string, object> f && fits(f)).Obj("friends");

            /// <summary>
            /// A username or code left out is sent as null.
            /// </summary>
            public void Friend(string action, string username = null, string code = null)
                => L.Post(new Dictionary<string, object> { ["cmd"] = "friend", ["action"] = action, ["username"] = username, ["code"] = code });

            public string Title() => L.Toast().Str("title");

            public void Dispose()
            {
                // Errors while killing are ignored so Dispose still reaches the launcher, the
                // server and the home.
                try { if (game != null && !game.HasExited) game.Kill(); } catch (Exception) { }
                L?.Dispose();
                Server.Dispose();
                try { Directory.Delete(Home, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Arguments after cmd must come as key/value pairs, an even number of them.
        /// </summary>
        private static Dictionary<string, object> Cmd(string cmd, params object[] pairs)
        {
            var m = new Dictionary<string, object> { ["cmd"] = cmd };
            for (int i = 0; i < pairs.Length; i += 2) m[(string)pairs[i]] = pairs[i + 1];
            return m;
        }

        /// <summary>
        /// The command expected when bob's session on port 7777 is joined, with fields separated by
        /// "|".
        /// </summary>
        private const string BobsGame = "join 7777 0 bob|Farm (Night)|127.0.0.1";

        [Fact]
        public void Friends_OnlineFriendReachesPageThroughLongPollAndGame()
        {
            using (var p = new Play(game: true))
            {
                p.Server.State.MakeFriends("alice", "bob");
                // Without any presence, bob first shows as offline.
                p.Friends(f => f.Objs("friends").Any(x => x.Str("status") == "offline"));
                // A presence stamped now, with game false, makes bob online. Srv wakes the
                // launcher's long poll.
                p.Srv(s => { p.Bob.Presence = new Dictionary<string, object> { ["game"] = false }; p.Bob.PresenceAt = DateTime.UtcNow; });
                p.Friends(f => f.Objs("friends").Any(x => x.Str("username") == "bob" && x.Str("status") == "online"));
                var social = Path.Combine(p.Win64, "revival-social.txt");
                // The launcher also writes a tab-separated social file for the game; its first
                // line names the player as "you".
                Assert.True(SpinWait.SpinUntil(() => File.Exists(social) && File.ReadAllText(social).Contains("friend\tbob\t0\tonline\n"), 20000));
                Assert.StartsWith("you\talice\n", File.ReadAllText(social));
            }
        }

        [Fact]
        public void FriendActions_TellTheServerToastAndRefresh()
        {
            using (var p = new Play())
            {
                // Bob's request shows up as incoming for alice.
                p.Srv(s => p.Alice.Incoming.Add(p.Bob));
                p.Friend("accept", "bob");
                Assert.Equal("You are now friends", p.Title());
                p.Friends(f => f.Objs("friends").Any(x => x.Str("username") == "bob"));
                Assert.True(p.Until(() => p.Alice.Friends.Contains(p.Bob)));
                // Inviting needs alice to have a session.
                p.Server.State.AddSession("alice", 7777);
                p.Friend("invite", "bob");
                Assert.Equal("Invite sent", p.Title());
                Assert.True(p.Until(() => p.Bob.Invites.Any(i => i.From == p.Alice)));
                p.Friend("remove", "bob");
                p.Friends(f => !f.Objs("friends").Any());
                Assert.True(p.Until(() => p.Alice.Friends.Count == 0));
                // The code is sent with spaces around it and still reaches bob, as the incoming
                // check below shows.
                p.Friend("request", code: " " + p.Bob.FriendCode + " ");
                var sent = p.L.Toast();
                Assert.Equal("Friend request sent", sent.Str("title"));
                Assert.Equal("bob", sent.Str("text"));
                p.Friends(f => f.Strs("outgoing").Contains("bob"));
                Assert.True(p.Until(() => p.Bob.Incoming.Contains(p.Alice)));
                p.Srv(s => p.Alice.Incoming.Add(p.Bob));
                p.Friends(f => f.Strs("incoming").Contains("bob"));
                p.Friend("declineAll");
                Assert.Equal("Requests declined", p.Title());
                p.Friends(f => !f.Strs("incoming").Any());
                Assert.True(p.Until(() => p.Alice.Incoming.Count == 0));
                p.Friend("copyCode");
                Assert.Equal("Friend code copied", p.Title());
                // Reads the clipboard until it holds alice's friend code.
                Assert.True(SpinWait.SpinUntil(() => ClipboardText() == p.Alice.FriendCode, 20000));
            }
        }

        [Fact]
        public void FriendActions_RefusalsToastTheServersWord()
        {
            using (var p = new Play())
            {
                // A blank code sends no request: only the next one reaches the server, so the
                // count is 1.
                p.Friend("request", code: "  ");
                p.Friend("request", code: "0000-0000");
                var refused = p.L.Toast();
                Assert.Equal("Friends", refused.Str("title"));
                Assert.Equal("no player has this friend code", refused.Str("text"));
                lock (p.Server.State.Sync) Assert.Equal(1, p.Server.State.Requests.Count(r => r.Path == "/revival/friends/request"));
                p.Server.State.MakeFriends("alice", "bob");
                p.Friend("invite", "bob");
                var invite = p.L.Toast();
                Assert.Equal("Could not invite", invite.Str("title"));
                // Without a session the invite is refused, and the server's text is shown.
                Assert.Equal("you are not in a game: start one first", invite.Str("text"));
                p.Friend("squadAccept", "bob");
                var squad = p.L.Toast();
                Assert.Equal("Squad", squad.Str("title"));
                Assert.Equal("bob did not invite you", squad.Str("text"));
            }
        }

        // The X clipboard, read as another program on the same display reads it.
        private static string ClipboardText()
        {
            string text = null;
            // Looks up the Windows Forms Clipboard type by reflection. GetText needs an STA
            // thread, so the read runs on a new STA thread.
            var clipboard = Type.GetType("System.Windows.Forms.Clipboard, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            var reader = new Thread(() => text = (string)clipboard.GetMethod("GetText", Type.EmptyTypes).Invoke(null, null));
            reader.SetApartmentState(ApartmentState.STA);
            reader.Start();
            // Waits at most 20 seconds; text stays null if the read has not finished by then.
            reader.Join(20000);
            return text;
        }

        [Fact]
        public void Squad_InviteAcceptFollowTheLeaderLeave()
        {
            using (var p = new Play(game: true))
            {
                p.Server.State.MakeFriends("alice", "bob");
                p.Friend("squadInvite", "bob");
                Assert.Equal("Squad invite sent", p.Title());
                Assert.True(p.Until(() => p.Bob.SquadInvites.Any(i => i.From == p.Alice)));
                // Bob's squad invite to alice is placed directly in server state.
                p.Srv(s => p.Alice.SquadInvites.Add(new StandIn.GameInvite { From = p.Bob }));
                p.Friend("squadAccept", "bob");
                Assert.Equal("Squad joined", p.Title());
                Assert.True(p.Until(() => p.Server.State.Squads.Any(q => q.Leader == p.Bob && q.Members.Contains(p.Alice))));
                // Once bob, the squad leader, is in a session, the launcher tells the game to join
                // it.
                p.Server.State.AddSession("bob", 7777);
                p.Command(BobsGame);
                p.Friend("squadLeave");
                Assert.Equal("Squad left", p.Title());
                Assert.True(p.Until(() => p.Server.State.Squads.Count == 0));
            }
        }

        [Fact]
        public void InvitesAndJoin_ToastJoinsAndChecksVersionAndPacks()
        {
            // Settings and bob's session share build 11111, so the first join goes through.
            using (var p = new Play(game: true, build: "11111"))
            {
                p.Server.State.MakeFriends("alice", "bob");
                var session = p.Server.State.AddSession("bob", 7777, build: "11111");
                p.Srv(s => p.Alice.Invites.Add(new StandIn.GameInvite { From = p.Bob, Session = p.Server.SessionView(session) }));
                var invite = p.L.Toast();
                Assert.Equal("bob invites you", invite.Str("title"));
                var join = invite.Obj("button");
                Assert.Equal("Join", join.Str("label"));
                // The toast's button is posted back as a command, just as a click would send it.
                p.L.Post(join);
                p.Command(BobsGame);
                // Another build: the running game is told whose game is out of date.
                foreach (var (build, title, command) in new[] { (p.Server.State.Public.Build, "Your game is out of date", "outdated self bob"),
                                                               ("99999", "Different version", "outdated other bob") })
                {
                    p.Srv(s => session.Build = build);
                    p.Friends(f => f.Objs("invites").Any(i => i.Obj("session").Str("build") == build));
                    p.L.Post(join);
                    Assert.Equal(title, p.Title());
                    p.Command(command);
                }
                // A join that needs a pack brings an Install toast for that pack, and the game is
                // again told that bob's game differs.
                p.L.Post(Cmd("join", "port", 7800, "from", "bob", "dlc", true, "map", "Farm (2022)"));
                var install = p.L.Toast().Obj("button");
                Assert.Equal("Install", install.Str("label"));
                Assert.Equal("dlc", install.Str("cmd"));
                Assert.Equal("classic-2022", install.Str("id"));
                Assert.True(install.Bool("on"));
                p.Command("outdated other bob");
            }
        }

        [Fact]
        public void GroupLobby_FollowSessionJoinedOnce()
        {
            using (var p = new Play(game: true))
            {
                p.Server.State.AddSession("bob", 7777);
                // A lobby in play, led by bob, who has a session, with alice as a member.
                var lobby = new StandIn.Lobby { Id = "l1", Leader = p.Bob, Phase = "playing" };
                lobby.Members.Add(p.Bob);
                lobby.Members.Add(p.Alice);
                p.Srv(s => s.Lobbies.Add(lobby));
                p.Command(BobsGame);
                // The command file is removed after the first join, so any second join would
                // create it again.
                File.Delete(p.CommandFile);
                p.Srv(s => lobby.Mode = "ranked");
                p.Friends(f => f.Obj("lobby")?.Str("mode") == "ranked");
                // A change of lobby mode reaches the page, but no second join is written within 2
                // seconds.
                Assert.False(SpinWait.SpinUntil(() => File.Exists(p.CommandFile), 2000));
            }
        }

        [Fact]
        public void QuickPlay_HostOrderOfferChoiceAndNearGame()
        {
            using (var p = new Play(game: true))
            {
                // With no game to join, the launcher orders hosting: the game gets the order's map
                // and role, and the page gets "No game found".
                p.L.Post(Cmd("hostPublic", "role", "killer"));
                Assert.True(p.Until(() => p.Alice.HostOrder != null));
                p.Command("hostpublic " + p.Alice.HostOrder["map"] + " killer");
                Assert.Equal("No game found", p.Title());
                var far = p.Server.State.AddSession("bob", 7777, isPublic: true);
                // The offer's session decides the map name in the game command, not the offer's
                // own map field.
                p.Srv(s => p.Alice.QpOffer = new Dictionary<string, object> { ["id"] = "qp-9", ["ping"] = 180L, ["players"] = 1L, ["map"] = "BigFarm", ["session"] = far.Id });
                p.Command("qpoffer qp-9 180 1 Farm (Night)");
                // The game's answer is written to the actions file, and the launcher passes the
                // choice on to the server.
                File.WriteAllText(Path.Combine(p.Win64, "revival-social-actions.txt"), "qpjoin qp-9\n");
                Assert.True(p.Until(() => p.Server.State.QuickPlayChoices.Any(c => c.Str("offer") == "qp-9" && c.Str("choice") == "join")));
                // A near public game is joined at once.
                File.Delete(p.CommandFile);
                p.L.Post(Cmd("hostPublic", "role", "any"));
                p.Command(BobsGame);
            }
        }

        [Fact]
        public void Servers_ListedWhileTheTabIsOpen()
        {
            using (var p = new Play())
            {
                // Counts server-list requests under the lock.
                Func<long> asked = () => { lock (p.Server.State.Sync) return p.Server.State.Requests.Count(r => r.Path == "/revival/servers"); };
                // Builds a predicate for messages whose server list includes the given port.
                Func<long, Func<Dictionary<string, object>, bool>> lists = port => m => m.Objs("servers").Any(s => s.Long("port") == port);
                p.Server.State.AddSession("bob", 7777, isPublic: true);
                p.L.Post(Cmd("serversTab", "on", true));
                p.L.Next(lists(7777));
                p.Server.State.AddSession("alice", 7778, isPublic: true);
                p.L.Next(lists(7778));
                p.L.Post(Cmd("serversTab", "on", false));
                // The one-second pause lets a request already under way finish before the count is
                // taken; then no new request may come for 12 seconds.
                Thread.Sleep(1000);
                var before = asked();
                Assert.False(SpinWait.SpinUntil(() => asked() > before, 12000));
            }
        }

        [Fact]
        public void Presence_ChangeKeepAliveAwayPingsAndAddressProof()
        {
            using (var p = new Play())
            {
                // Not locked itself; it is only called inside Until, which takes the lock.
                Func<List<StandIn.RequestRecord>> sent = () => p.Server.State.Requests.Where(r => r.Path == "/revival/presence" && r.User == "alice").ToList();
                // The first relay measure against the stand-in's echo is sent at once.
                Assert.True(p.Until(() => p.Alice.Presence?.Obj("pings")?.ContainsKey("local") == true && p.Server.State.RelayProbes > 0));
                // The server also ends up holding a proven address for alice.
                Assert.True(p.Until(() => p.Alice.ProvenAddress != null));
                // Away is for a player out of the game: any Propnight on this machine counts as his.
                var elsewhere = Process.GetProcessesByName("Propnight").Length > 0;
                p.L.Post(Cmd("activity", "away", true));
                // Away only shows when no game is running anywhere on the machine; otherwise the
                // status stays in_game.
                Assert.True(p.Until(() => p.Server.StatusOf(p.Alice) == (elsewhere ? "in_game" : "away")));
                DateTime changed = DateTime.MinValue, kept = DateTime.MinValue;
                // kept is still MinValue, so this returns at once with the time of the latest
                // presence after the away change.
                p.Until(() => (changed = sent().Last().At) != kept);
                // Nothing changes: the next presence is the keep-alive, 30 seconds on.
                Assert.True(p.Until(() => (kept = sent().Last().At) > changed, 45000));
                // The keep-alive is allowed 29 to 40 seconds after the change.
                Assert.InRange((kept - changed).TotalSeconds, 29, 40);
                p.StartGame();
                // Starting the game moves the status to in_game.
                Assert.True(p.Until(() => p.Server.StatusOf(p.Alice) == "in_game"));
            }
        }

        [Fact]
        public void MatchResume_OrdersBecomeGameCommands()
        {
            using (var p = new Play(game: true))
            {
                // Each order replaces alice's ResumeOrder through Srv, so the long poll wakes.
                // Each order has a new id.
                Action<Dictionary<string, object>> order = o => p.Srv(s => p.Alice.ResumeOrder = o);
                order(new Dictionary<string, object> { ["id"] = "r1", ["role"] = "host", ["map"] = "BigFarm", ["visibility"] = "public", ["snap"] = "a=1|b,c" });
                p.Command("resumehost BigFarm public");
                // The snap is written to revival-resume.txt exactly as given.
                Assert.Equal("a=1|b,c", File.ReadAllText(Path.Combine(p.Win64, "revival-resume.txt")));
                order(new Dictionary<string, object> { ["id"] = "r2", ["role"] = "join", ["host"] = "10.0.0.5", ["port"] = 7777L, ["hostName"] = "bob", ["snap"] = "x" });
                p.Command("resumejoin 10.0.0.5 7777 bob");
                order(new Dictionary<string, object> { ["id"] = "r3", ["role"] = "gone", ["names"] = new[] { "bob" } });
                p.Command("resumegone bob");
                order(new Dictionary<string, object> { ["id"] = "r4", ["role"] = "cancel" });
                p.Command("resumecancel");
            }
        }

        [Fact]
        public void DiscordActivity_LauncherGroupGameThenCleared()
        {
            using (var p = new Play(discord: true))
            {
                // Waits until the activity the server last received satisfies fits.
                Func<Func<Dictionary<string, object>, bool>, bool> shows = fits => p.Until(() => p.Server.State.DiscordActivity is Dictionary<string, object> a && fits(a));
                p.L.Post(Cmd("discordCard", "card", new Dictionary<string, object> { ["name"] = "alice", ["level"] = 12 }));
                Assert.True(shows(a => a.Str("details") == "alice · Level 12"));
                // The activity is set from the launcher's own process.
                Assert.Equal(p.L.Process.Id, p.Server.State.DiscordActivityPid);
                p.L.Post(Cmd("discordGroup", "group", new Dictionary<string, object> { ["id"] = "g1", ["killer"] = true, ["survivors"] = 2, ["mode"] = "ranked" }));
                // A group shows its needs in details, and its party id is "group-" plus the group
                // id.
                Assert.True(shows(a => a.Str("details") == "Looking for a killer and 2 survivors" && a.Obj("party").Str("id") == "group-g1"));
                p.StartGame();
                var session = p.Server.State.AddSession("alice", 7777);
                // With the game running and a session, the party id is the session's id and
                // details name the map.
                Assert.True(shows(a => a.Str("details") == "In the lobby · Farm (Night)" && a.Obj("party").Str("id") == session.Id));
                p.L.Post(Cmd("discordActivity", "on", false));
                Assert.True(p.Until(() => p.Server.State.DiscordActivity == null));
                // Turning activity off also saves DiscordPresence as false.
                Assert.False(p.L.Settings().Bool("DiscordPresence"));
            }
        }

        [Fact]
        public void Link_JoinsTheSessionOfAJoinLink()
        {
            using (var p = new Play(game: true))
            {
                var session = p.Server.State.AddSession("bob", 7777);
                // A join link naming an existing session joins bob's game; an unknown id gives a
                // toast instead.
                p.L.Post(Cmd("appLink", "link", "evrebex://join/" + session.Id));
                p.Command(BobsGame);
                p.L.Post(Cmd("appLink", "link", "evrebex://join/s0"));
                Assert.Equal("Game not found", p.Title());
            }
        }
    }
}
