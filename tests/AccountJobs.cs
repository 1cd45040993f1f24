/*
 * Tests that drive a Launcher as its page would, against a StandIn.Server that each test starts
 * for itself. Each test posts commands (Post, built with Cmd) and waits with Next for the message
 * that answers them. It then checks those messages, the launcher's settings and the server's
 * shared State, which it reads under State.Sync. SignIn and Form wrap the common post-and-wait
 * steps, and Game starts a process under the game's file name so that "game running" refusals can
 * be tested. DiscordSignIns taps console output to record the authorize address of each Discord
 * sign-in before the launcher opens it. Settle waits until a fresh home view has finished its
 * account read and update check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EvreBex.Tests
{
    // Jobs 4 and 7 to 18: links, signing in and out, the saved session, Discord, and the Account
    // tab, driven as the page drives them against the server stand-in.
    public class AccountJobs
    {
        /// <summary>
        /// The authorize address the launcher is expected to open, still lacking its state. Discord
        /// sign-ins append the server's sign-in id after "state=", and account links append "link-"
        /// plus the account id.
        /// </summary>
        private const string DiscordAuthorize = "https://discord.com/oauth2/authorize?client_id=standin&response_type=code&scope=identify&state=";
        /// <summary>
        /// The ban end shared by both ban tests. It is UTC so that the parsed "until" value,
        /// adjusted to universal time, compares equal to it.
        /// </summary>
        private static readonly DateTime BanUntil = new DateTime(2030, 1, 2, 3, 4, 0, DateTimeKind.Utc);
        /// <summary>
        /// The exact text the launcher is expected to build from BanUntil and the reason
        /// "cheating": day, short month, year, then a 24-hour UTC time.
        /// </summary>
        private const string BanText = "Your account is banned until 2 Jan 2030, 03:04 UTC.\nReason: cheating";

        /// <summary>
        /// Builds a page command from "cmd" plus alternating key/value arguments. For example,
        /// Cmd("login", "username", "alice") gives {cmd: login, username: alice}. The bound i + 1
        /// &lt; Length drops a trailing key that has no value, and a repeated key keeps its last
        /// value.
        /// </summary>
        private static Dictionary<string, object> Cmd(string cmd, params object[] pairs)
        {
            var d = new Dictionary<string, object> { ["cmd"] = cmd };
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }

        /// <summary>
        /// A new server per test, started before any Launcher is pointed at it.
        /// </summary>
        private static StandIn.Server Server()
        {
            var server = new StandIn.Server(0);
            server.Start();
            return server;
        }

        /// <summary>
        /// The cmd argument picks login or register. The outcome comes back on the next message
        /// that carries "view": "home" on success, or "auth" with authError on refusal.
        /// </summary>
        private static Dictionary<string, object> SignIn(Launcher l, string cmd, string name, string password = "password1")
        {
            l.Post(Cmd(cmd, "username", name, "password", password));
            return l.Next("view");
        }

        /// <summary>
        /// Returns the inner accountForm object (ok, text and fields such as form or pending) of
        /// the next message that has one.
        /// </summary>
        private static Dictionary<string, object> Form(Launcher l) => l.Next("accountForm").Obj("accountForm");

        // The stand-in's Propnight.exe: any native program of that name counts as the game.
        private static Process Game(Launcher l)
        {
            // The file lives in the launcher's home, so only a launcher using that home sees this
            // game.
            var exe = Path.Combine(l.Home, "Propnight.exe");
            // Copies sleep once per home and makes it executable. WaitForExit keeps the start
            // below from running before chmod has finished.
            if (!File.Exists(exe)) { File.Copy("/bin/sleep", exe); Process.Start("chmod", "+x " + exe).WaitForExit(); }
            // The argument makes sleep run for sixty seconds, which outlasts the test's use of it;
            // Quit ends it earlier.
            return Process.Start(exe, "60");
        }

        /// <summary>
        /// WaitForExit makes sure the process is gone before the launcher is next asked whether the
        /// game runs.
        /// </summary>
        private static void Quit(Process game) { game.Kill(); game.WaitForExit(); }

        // A Discord sign-in's address carries the id that the server makes for it. A verbose
        // stand-in prints each request before it writes the answer, so the recording script for
        // each new address is made from that line, before the launcher can open it.
        private sealed class DiscordSignIns : TextWriter
        {
            /// <summary>
            /// Sign-in ids in the order they first appeared; tests index them and count them.
            /// </summary>
            public readonly List<string> Ids = new List<string>();
            /// <summary>
            /// The writer that was the console at construction, put back on Dispose.
            /// </summary>
            private readonly TextWriter console = Console.Out;
            private readonly StandIn.Server server;
            private readonly Launcher l;

            public DiscordSignIns(StandIn.Server server, Launcher l)
            {
                this.server = server;
                this.l = l;
                server.Verbose = true;
                // From here until Dispose, every Console.WriteLine in the process passes through
                // WriteLine below, including the server's verbose request lines.
                Console.SetOut(this);
            }

            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

            public override void WriteLine(string line)
            {
                // Only the Discord login request matters here. Every other line returns without
                // being written anywhere.
                if (!line.Contains(" POST /revival/discord/login")) return;
                // The lock is taken because the server adds sign-ins on its own threads. ToList
                // fixes the set of new keys first, so Ids can grow inside the loop.
                lock (server.State.Sync)
                    foreach (var id in server.State.DiscordSignIns.Keys.Except(Ids).ToList())
                    {
                        Ids.Add(id);
                        // The script is recorded while the server has not yet answered, so it is
                        // in place by the time the launcher opens the address.
                        l.Record(DiscordAuthorize + id);
                    }
            }

            protected override void Dispose(bool disposing)
            {
                // Turns verbose output off and restores the original console writer.
                server.Verbose = false;
                Console.SetOut(console);
            }
        }

        // EnterHome's end: the account read and the update check done. The email prompt, when
        // due, is sent right after, so it comes before the answer to any command posted now.
        private static void Settle(Launcher l)
        {
            // The flags only ever go from false to true across messages.
            bool account = false, checkedUpdates = false, idle = false;
            l.Next(m =>
            {
                account |= m.ContainsKey("account");
                // idle is tested before checkedUpdates is updated, so a "play" counts only if it
                // comes in a later message than the finished update check, not in the same one.
                idle |= checkedUpdates && m.ContainsKey("play");
                // An update message that still says checking does not count as done.
                checkedUpdates |= m.ContainsKey("update") && !m.Obj("update").Bool("checking");
                // Next returns at the first message by which both the account and a "play" after
                // the check have been seen.
                return account && idle;
            });
        }

        [Fact]
        public void Link_FromCommandLineOnceSignedInAndFromThePage()
        {
            // The launcher starts with a profile link on its command line, before anyone has
            // signed in.
            using (var server = Server())
            using (var l = new Launcher(server, null, "evrebex://u/bob"))
            {
                var linkFile = Path.Combine(l.DataDir, "link.txt");
                l.Post("ready");
                l.Next(m => m.Str("view") == "auth");
                // While nobody is signed in, the startup link waits in link.txt in the data
                // directory.
                Assert.Equal("evrebex://u/bob", File.ReadAllText(linkFile).Trim());
                l.Post(Cmd("appLink", "link", "evrebex://lfg/early"));      // not signed in: dropped
                l.Post(Cmd("register", "username", "alice", "password", "password1"));
                // The parked link runs first after registering, as a profile script. The predicate
                // also accepts "link" messages, so a replay of the dropped lfg link would be
                // caught here instead of skipped.
                var first = l.Next(m => m.ContainsKey("script") || m.Str("type") == "link");
                Assert.Equal("openProfile(\"bob\")", first.Str("script"));
                // The parked file is removed once it has been used.
                Assert.False(File.Exists(linkFile));
                l.Post(Cmd("appLink", "link", "evrebex://lfg/7"));
                // Once signed in, an lfg link reaches the page unchanged as a "link" message.
                Assert.Equal("evrebex://lfg/7", l.Next(m => m.Str("type") == "link").Str("link"));
                // A join link to a session the server does not have ends in a toast.
                l.Post(Cmd("appLink", "link", "evrebex://join/s404"));
                Assert.Equal("Game not found", l.Toast().Str("title"));
            }
        }

        [Fact]
        public void SignIn_RegisterKeepsTokenWrongPasswordShowsServerMessage()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                l.Register("alice");
                string token;
                // The server's token for alice, read under the lock. Single fails if registering
                // left no token or more than one.
                lock (server.State.Sync) token = server.State.Tokens.Single(t => t.Value.Username == "alice").Key;
                var saved = File.ReadAllText(Path.Combine(l.DataDir, "settings.json"));
                Assert.NotEmpty(l.Settings().Str("ProtectedToken"));
                // Settings keep a ProtectedToken, but the raw token text never appears in the
                // file.
                Assert.DoesNotContain(token, saved);
                // A wrong password leaves the page on auth and passes the server's message through
                // as it is.
                var view = SignIn(l, "login", "alice", "wrong1");
                Assert.Equal("auth", view.Str("view"));
                Assert.Equal("wrong username or password", view.Str("authError"));
                Assert.Equal("home", SignIn(l, "login", "alice").Str("view"));
            }
        }

        [Fact]
        public void SavedSession_HomeOnNextStartExpiredOrBannedBackToSignIn()
        {
            // One home is shared by three launchers in turn, so each reads the settings the
            // previous one left. The finally block deletes it.
            var home = Launcher.NewHome();
            try
            {
                using (var server = Server())
                {
                    // This launcher only registers, which leaves a saved token for the next start.
                    using (var l = new Launcher(server, home)) l.Register("alice");
                    using (var l = new Launcher(server, home))
                    {
                        l.Post("ready");
                        var view = l.Next("view");
                        Assert.Equal("home", view.Str("view"));
                        Assert.Equal("alice", view.Str("username"));
                    }
                    // Clearing the server's tokens makes the saved one unknown, which the launcher
                    // reports as an expired session.
                    lock (server.State.Sync) server.State.Tokens.Clear();
                    using (var l = new Launcher(server, home))
                    {
                        l.Post("ready");
                        var view = l.Next("view");
                        Assert.Equal("auth", view.Str("view"));
                        Assert.Contains("Your session expired", view.Str("authError"));
                        // The rejected token is also removed from settings.
                        Assert.Null(l.Settings().Str("ProtectedToken"));
                        Assert.Equal("home", SignIn(l, "login", "alice").Str("view"));
                    }
                    // This bans the token saved by the login above. On the next start the ban
                    // arrives as its own message before the auth view that repeats its text.
                    server.State.Ban("alice", BanUntil, "cheating");
                    using (var l = new Launcher(server, home))
                    {
                        l.Post("ready");
                        Assert.Equal(BanText, l.Next("ban").Obj("ban").Str("text"));
                        var view = l.Next("view");
                        Assert.Equal("auth", view.Str("view"));
                        Assert.Equal(BanText, view.Str("authError"));
                        Assert.Null(l.Settings().Str("ProtectedToken"));
                    }
                }
            }
            finally { Directory.Delete(home, true); }
        }

        [Fact]
        public void SignOut_TellsServerDropsTokenShowsSignIn()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                l.Register("alice");
                l.Post("logout");
                var view = l.Next("view");
                Assert.Equal("auth", view.Str("view"));
                // A sign-out the user asked for shows an empty authError, not null.
                Assert.Equal("", view.Str("authError"));
                Assert.Null(l.Settings().Str("ProtectedToken"));
                lock (server.State.Sync)
                {
                    Assert.DoesNotContain(server.State.Tokens.Values, a => a.Username == "alice");
                    // The server logged an answered logout request from alice, so the launcher
                    // told the server and did not only drop the token locally.
                    Assert.Contains(server.State.Requests, r => r.Path == "/revival/account/logout" && r.User == "alice" && r.Status == 200);
                }
            }
        }

        [Fact]
        public void DiscordSignIn_UsernameStepCancelAndDone()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            using (var signIns = new DiscordSignIns(server, l))
            {
                l.Post("ready");
                l.Next(m => m.Str("view") == "auth");
                l.Post("discordSignIn");
                // The code the page shows is the one the server made for the first recorded
                // sign-in.
                var code = l.Next(m => m.Str("dcSignIn") == "waiting").Str("dcCode");
                Assert.Equal(server.State.DiscordSignIns[signIns.Ids[0]].Code, code);
                // This Discord user has no account yet, so the launcher asks for a username and
                // offers the Discord name as a suggestion.
                Assert.Equal("standin_discord", l.Next(m => m.Str("dcSignIn") == "username").Str("dcSuggestion"));
                l.Post(Cmd("discordRegister", "username", "dcplayer"));
                Assert.Equal("dcplayer", l.Next(m => m.Str("view") == "home").Str("username"));
                // Registering ties the new account to the server's Discord user.
                Assert.Equal(server.State.DiscordUserId, server.State.Find("dcplayer").DiscordId);

                l.Post("logout");
                l.Next(m => m.Str("view") == "auth");
                l.Post("discordSignIn");
                l.Next(m => m.Str("dcSignIn") == "waiting");
                l.Post("discordSignInCancel");
                l.Next(m => m.Str("dcSignIn") == "idle");
                // Counts poll requests under the lock, so the count is not read while the server
                // adds to the list.
                int Polls() { lock (server.State.Sync) return server.State.Requests.Count(r => r.Path == "/revival/discord/login/poll"); }
                var polls = Polls();
                // A cancelled sign-in asks no more: its next poll was due within 2 seconds.
                Assert.False(System.Threading.SpinWait.SpinUntil(() => Polls() > polls, 3000));

                l.Post("discordSignIn");
                // This third sign-in's Discord user now owns dcplayer, so it goes straight to
                // home. The 30-second wait covers the polling.
                Assert.Equal("dcplayer", l.Next(m => m.Str("view") == "home", 30000).Str("username"));
                // Three sign-ins made three ids, and the address opened for each carried its own
                // id.
                Assert.Equal(3, signIns.Ids.Count);
                foreach (var id in signIns.Ids) Assert.Contains("state=" + id, l.Opened);
            }
        }

        [Fact]
        public void ForgotPassword_SameAnswerWhetherOrNotTheAccountExists()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                // Only alice exists, and she has an email.
                server.State.CreateAccount("alice").Email = "alice@mail.example";
                l.Post("ready");
                l.Next(m => m.Str("view") == "auth");
                l.Post(Cmd("forgot", "login", "alice"));
                var known = l.Next("forgot").Obj("forgot");
                l.Post(Cmd("forgot", "login", "nobody"));
                var unknown = l.Next("forgot").Obj("forgot");
                Assert.True(known.Bool("ok"));
                // Known and unknown names get the same text, so the answer does not reveal whether
                // a name exists. Both requests still reach the server, and only alice is mailed.
                Assert.Equal(known.Str("text"), unknown.Str("text"));
                Assert.Equal(new[] { "alice", "nobody" }, server.State.ForgotRequests);
                Assert.Equal(new[] { "alice@mail.example: reset link for alice" }, server.State.MailsSent);
            }
        }

        [Fact]
        public void Email_PendingConfirmedRemovedAndPromptOncePerAccount()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                l.Register("alice");
                // A new account without an email gets the prompt once, right after registering.
                Assert.True(l.Next("emailPrompt").Bool("emailPrompt"));
                var alice = server.State.Find("alice");
                l.Post(Cmd("setEmail", "email", "alice@mail.example"));
                var form = Form(l);
                Assert.True(form.Bool("ok"));
                Assert.Equal("alice@mail.example", form.Str("pending"));
                // A wrong code is refused inside the form and changes nothing.
                l.Post(Cmd("confirmEmail", "code", "000000x"));
                Assert.Equal("this code is wrong", Form(l).Str("text"));
                l.Post(Cmd("confirmEmail", "code", alice.EmailCode));
                Assert.Equal("Email confirmed", l.Toast().Str("title"));
                Assert.Equal("alice@mail.example", l.Next("account").Obj("account").Str("email"));
                // An empty email removes the address, both on the server and in the next account
                // message.
                l.Post(Cmd("setEmail", "email", ""));
                Assert.Equal("Email removed", l.Toast().Str("title"));
                Assert.Null(l.Next("account").Obj("account").Str("email"));
                Assert.Null(alice.Email);

                // alice, without an email again, is not asked twice; bob is asked once.
                Assert.Equal("home", SignIn(l, "login", "alice").Str("view"));
                // After Settle, any prompt due for alice has already been sent. voteNotifySetting
                // then gives a known later answer, and whichever of the two keys comes first shows
                // whether a prompt was sent.
                Settle(l);
                l.Post(Cmd("voteNotifySetting", "on", true));
                Assert.False(l.Next(m => m.ContainsKey("emailPrompt") || m.ContainsKey("voteNotify")).ContainsKey("emailPrompt"));
                Assert.Equal("home", SignIn(l, "register", "bob").Str("view"));
                Assert.True(l.Next("emailPrompt").Bool("emailPrompt"));
                // Names already prompted are kept comma-separated, in the order they were asked.
                Assert.Equal("alice,bob", l.Settings().Str("EmailAnnounced"));
            }
        }

        [Fact]
        public void Password_WrongCurrentInFormSavedEndsFreshWindow()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            using (new DiscordSignIns(server, l))
            {
                var alice = server.State.CreateAccount("alice");
                // Links alice to the server's Discord user, under the lock, so the Discord sign-in
                // lands on her account.
                lock (server.State.Sync) { alice.DiscordId = server.State.DiscordUserId; alice.Discord = server.State.DiscordUserName; }
                l.Post("ready");
                l.Next(m => m.Str("view") == "auth");
                l.Post("discordSignIn");
                l.Next(m => m.Str("view") == "home", 30000);
                // A session begun through Discord is marked fresh. Saving a password below clears
                // it.
                Assert.True(l.Next("account").Obj("account").Bool("fresh"));
                l.Post(Cmd("setPassword", "current", "nope", "password", "password2"));
                var form = Form(l);
                // The refusal names the password form and carries the server's text.
                Assert.Equal("password", form.Str("form"));
                Assert.False(form.Bool("ok"));
                Assert.Equal("the current password is wrong", form.Str("text"));
                l.Post(Cmd("setPassword", "current", "password1", "password", "password2"));
                Assert.Equal("Password saved", l.Toast().Str("title"));
                Assert.True(Form(l).Bool("ok"));
                Assert.False(l.Next("account").Obj("account").Bool("fresh"));
                // The server account now holds the new password.
                Assert.Equal("password2", alice.Password);
            }
        }

        [Fact]
        public void Username_RefusedWhileGameRunsThenRenamed()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                l.Register("alice");
                // The game is running on this launcher's home, so account changes that need it
                // closed are refused.
                var game = Game(l);
                try
                {
                    l.Post(Cmd("setUsername", "username", "alice2"));
                    var refused = Form(l);
                    Assert.False(refused.Bool("ok"));
                    // The refusal text starts with "Close the game first", and the server still
                    // has the old name.
                    Assert.StartsWith("Close the game first", refused.Str("text"));
                    Assert.NotNull(server.State.Find("alice"));
                }
                finally { Quit(game); }
                l.Post(Cmd("setUsername", "username", "alice2"));
                // With the game closed the rename goes through. The form message also carries the
                // new username, and settings are updated.
                var renamed = l.Next("accountForm");
                Assert.True(renamed.Obj("accountForm").Bool("ok"));
                Assert.Equal("alice2", renamed.Str("username"));
                Assert.Equal("Username changed", l.Toast().Str("title"));
                Assert.Equal("alice2", l.Settings().Str("Username"));
                Assert.NotNull(server.State.Find("alice2"));
            }
        }

        [Fact]
        public void LinkDiscord_OpensLinkThenShowsName()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                l.Register("alice");
                // The link address uses "link-" plus the account id as its state. It is recorded
                // before the command so the script is ready when the launcher opens it.
                var address = DiscordAuthorize + "link-" + server.State.Find("alice").Id;
                l.Record(address);
                l.Post("discordLink");
                Assert.Equal("Link Discord", l.Toast().Str("title"));
                // Waits up to 30 seconds for a message whose discord field names the linked user.
                Assert.Equal("standin_discord", l.Next(m => m.Str("discord") == "standin_discord", 30000).Str("discord"));
                Assert.Equal("Discord linked", l.Toast().Str("title"));
                Assert.Contains(address, l.Opened);
            }
        }

        [Fact]
        public void AccountDeletion_StatusSentRequestedCancelledAndRefused()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                l.Register("alice");
                var alice = server.State.Find("alice");
                // A request leaves the account pending on the server. Cancelling clears it, and a
                // second cancel is refused with the server's text while the status stays null.
                l.Post("deleteAccount");
                Assert.Equal("Deletion requested", l.Toast().Str("title"));
                Assert.Equal("pending", l.Next(m => m.Str("type") == "deletion").Str("status"));
                Assert.Equal("pending", alice.Deletion);
                l.Post("deleteCancel");
                Assert.Equal("Request cancelled", l.Toast().Str("title"));
                Assert.Null(l.Next(m => m.Str("type") == "deletion").Str("status"));
                Assert.Null(alice.Deletion);
                l.Post("deleteCancel");
                var refused = l.Toast();
                Assert.Equal("Not sent", refused.Str("title"));
                Assert.Equal("no deletion was asked", refused.Str("text"));
                Assert.Null(l.Next(m => m.Str("type") == "deletion").Str("status"));
            }
        }

        [Fact]
        public void MaxProgress_RefusedWhileGameRunsDoneThenServerRefusal()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                l.Register("alice");
                var game = Game(l);
                try
                {
                    l.Post("maxProgress");
                    Assert.Equal("Close the game first", l.Toast().Str("title"));
                    // The refusal comes from the launcher itself, with running set, and no request
                    // reaches the server.
                    var refused = l.Next(m => m.Str("type") == "progressMaxed");
                    Assert.False(refused.Bool("ok"));
                    Assert.True(refused.Bool("running"));
                }
                finally { Quit(game); }
                var alice = server.State.Find("alice");
                lock (server.State.Sync) Assert.DoesNotContain(server.State.Requests, r => r.Path == "/revival/progress/max");
                // The server refuses too until the launcher's presence says the game is over.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => { lock (server.State.Sync) return !server.InGame(alice); }, 20000));
                l.Post("maxProgress");
                Assert.Equal("Progress maxed out", l.Toast().Str("title"));
                var done = l.Next(m => m.Str("type") == "progressMaxed");
                Assert.True(done.Bool("ok"));
                // A success carries the time of the change, which the server also records.
                Assert.NotNull(done.Str("at"));
                Assert.NotNull(alice.ProgressMaxedAt);
                // A third attempt is refused: toast text says already maxed, and running is false
                // since no game runs.
                l.Post("maxProgress");
                Assert.Equal("Your progress is already maxed out.", l.Toast().Str("text"));
                var again = l.Next(m => m.Str("type") == "progressMaxed");
                Assert.False(again.Bool("ok"));
                Assert.False(again.Bool("running"));
            }
        }

        [Fact]
        public void Ban_ShownWithDateAndReasonClearedBySignIn()
        {
            using (var server = Server())
            using (var l = new Launcher(server))
            {
                l.Register("alice");
                // Banned after registering, the next request of any kind, here maxProgress, brings
                // the ban to the page.
                server.State.Ban("alice", BanUntil, "cheating");
                l.Post("maxProgress");
                var ban = l.Next("ban").Obj("ban");
                // "until" is parsed back to UTC and must equal BanUntil.
                Assert.Equal(BanUntil, DateTime.Parse(ban.Str("until"), null, System.Globalization.DateTimeStyles.AdjustToUniversal));
                Assert.Equal("cheating", ban.Str("reason"));
                Assert.Equal(BanText, ban.Str("text"));
                // Signing in while banned ends on auth with the same ban text.
                Assert.Equal(BanText, SignIn(l, "login", "alice").Str("authError"));
                server.State.Unban("alice");
                // The login is posted directly, not through SignIn, so the test can wait for the
                // ban-clearing message before it reads the view.
                l.Post(Cmd("login", "username", "alice", "password", "password1"));
                // Requests answered while banned may still show the ban before this sign-in clears it.
                l.Next(m => m.ContainsKey("ban") && m["ban"] == null);
                Assert.Equal("home", l.Next("view").Str("view"));
            }
        }
    }
}
