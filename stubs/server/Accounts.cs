// Part of the stand-in for the revival API: accounts (register, login, logout, me and the
// account settings), Discord sign-in and account link, status and patch notes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvreBex.StandIn
{
    public partial class Server
    {
        private static readonly Regex UsernameRule = new Regex("^[A-Za-z0-9_-]{3,20}$");

        private void Accounts()
        {
            Post("/revival/account/register", Register, true);
            Post("/revival/account/login", Login, true);
            Post("/revival/account/logout", r =>
            {
                State.Tokens.Remove(r.Token);
                return Ok();
            });
            Get("/revival/account/me", r => MeOf(r.Me, true));
            Post("/revival/account/username", SetUsername);
            Post("/revival/account/password", SetPassword);
            Post("/revival/account/email", SetEmail);
            Post("/revival/account/email/confirm", ConfirmEmail);
            Post("/revival/account/forgot", r =>
            {
                // The same answer whether or not the account exists.
                var login = (Json.Str(r.Body, "login") ?? "").Trim();
                State.ForgotRequests.Add(login);
                var a = State.Accounts.FirstOrDefault(x => login.Length > 0 && (string.Equals(x.Username, login, StringComparison.OrdinalIgnoreCase)
                                                                             || string.Equals(x.Email, login, StringComparison.OrdinalIgnoreCase)));
                if (a != null && a.Email != null) State.MailsSent.Add(a.Email + ": reset link for " + a.Username);
                return Ok();
            }, true);
            Post("/revival/account/delete-request", r =>
            {
                var a = r.Me;
                if (a.Deletion == null) { a.Deletion = "pending"; a.DeletionAt = DateTime.UtcNow; }
                return Ok("deletion", DeletionOf(a));
            });
            Post("/revival/account/delete-cancel", r =>
            {
                var a = r.Me;
                if (a.Deletion == null) throw new ApiError(409, "no deletion was asked");
                a.Deletion = null; a.DeletionAt = null;
                return Ok("deletion", null);
            });
            Post("/revival/progress/max", r =>
            {
                var a = r.Me;
                if (a.ProgressMaxedAt != null) throw new ApiError(409, "your progress is already maxed out");
                if (InGame(a)) throw new ApiError(409, "close the game first");
                a.ProgressMaxedAt = DateTime.UtcNow;
                a.Level = 100;
                // The server's copy of the profile is new: the local save must not win over it.
                a.Save = StandInSave(a, "maxed");
                a.SaveFresh = true;
                return Ok("at", Json.Time(a.ProgressMaxedAt));
            });

            Post("/revival/discord/login", r =>
            {
                var s = new DiscordSignIn { Id = "dc" + State.RandomHex(8), Code = State.RandomDigits(3) + "-" + State.RandomDigits(3) };
                State.DiscordSignIns[s.Id] = s;
                return Ok("id", s.Id, "code", s.Code,
                    "url", "https://discord.com/oauth2/authorize?client_id=standin&response_type=code&scope=identify&state=" + s.Id);
            }, true);
            Post("/revival/discord/login/poll", DiscordPoll, true);
            Post("/revival/discord/login/register", DiscordRegister, true);
            Post("/revival/discord/link", r =>
            {
                var a = r.Me;
                // The next me answers as before, the one after it as linked.
                a.LinkPolls = 0;
                return Ok("code", State.RandomDigits(6),
                    "url", "https://discord.com/oauth2/authorize?client_id=standin&response_type=code&scope=identify&state=link-" + a.Id);
            });

            Get("/revival/status", r => Ok(
                "maintenance", State.Maintenance,
                "message", State.Maintenance ? State.MaintenanceMessage : null,
                "online", State.Accounts.Count(Online)), true);
            Get("/revival/patchnotes", r =>
            {
                var lang = r.Q("lang");
                var notes = lang != null && State.PatchNotesByLang.TryGetValue(lang, out var l) ? l : State.PatchNotes;
                return Ok("notes", List(notes ?? new List<Dictionary<string, object>>()), "stamp", State.PatchNotesStamp);
            }, true);
        }

        private Dictionary<string, object> Register(Request r)
        {
            var user = (Json.Str(r.Body, "username") ?? "").Trim();
            var password = Json.Str(r.Body, "password") ?? "";
            if (user.Length == 0 || password.Length == 0) throw new ApiError(400, "enter a username and a password");
            CheckName(user, null);
            if (password.Length < 6) throw new ApiError(400, "the password needs 6 characters or more");
            var a = State.CreateAccount(user, password);
            return SignedIn(a);
        }

        private object Login(Request r)
        {
            var user = (Json.Str(r.Body, "username") ?? "").Trim();
            var password = Json.Str(r.Body, "password") ?? "";
            if (user.Length == 0 || password.Length == 0) throw new ApiError(400, "enter a username and a password");
            var a = State.Accounts.FirstOrDefault(x => string.Equals(x.Username, user, StringComparison.OrdinalIgnoreCase)
                                                    || (x.Email != null && string.Equals(x.Email, user, StringComparison.OrdinalIgnoreCase)));
            if (a == null || a.Password == null || a.Password != password) throw new ApiError(401, "wrong username or password");
            if (a.Banned) return BanReply(a);
            return SignedIn(a);
        }

        // A new token and the account, as login, register and Discord give them.
        private Dictionary<string, object> SignedIn(Account a)
        {
            var token = State.RandomHex(24);
            State.Tokens[token] = a;
            var me = MeOf(a, false);
            var answer = new Dictionary<string, object>(me) { ["ok"] = true, ["status"] = "done", ["token"] = token, ["account"] = me };
            State.Changed();
            return answer;
        }

        private void CheckName(string user, Account self)
        {
            if (!UsernameRule.IsMatch(user)) throw new ApiError(400, "a username has 3 to 20 letters, digits, _ or -");
            var other = State.Find(user);
            if (other != null && other != self) throw new ApiError(409, "this username is taken");
        }

        // What GET /revival/account/me answers: the fields Remember and AccountState read.
        private Dictionary<string, object> MeOf(Account a, bool poll)
        {
            if (poll && a.LinkPolls >= 0 && ++a.LinkPolls >= 2)
            {
                // The link poll after the first: the player accepted in Discord.
                a.LinkPolls = -1;
                foreach (var other in State.Accounts.Where(x => x != a && x.DiscordId == State.DiscordUserId)) { other.DiscordId = null; other.Discord = null; }
                a.DiscordId = State.DiscordUserId;
                a.Discord = State.DiscordUserName;
            }
            return new Dictionary<string, object>
            {
                ["id"] = a.Id,
                ["username"] = a.Username,
                ["steamId"] = a.SteamId,
                ["discord"] = a.Discord,
                ["deletion"] = DeletionOf(a),
                ["relayHost"] = State.RelayHost,
                ["relays"] = new List<object> { new Dictionary<string, object>
                    { ["id"] = "local", ["name"] = "This machine", ["host"] = State.RelayHost, ["agentPort"] = (long)State.RelayPort } },
                ["emailEnabled"] = State.EmailEnabled,
                ["email"] = a.Email,
                ["emailPending"] = a.EmailPending,
                ["hasPassword"] = a.Password != null,
                ["usernameNext"] = a.UsernameNext != null && a.UsernameNext > DateTime.UtcNow ? Json.Time(a.UsernameNext) : null,
                ["progressMaxedAt"] = Json.Time(a.ProgressMaxedAt),
                ["testChannel"] = a.TestChannel,
                ["friendCode"] = a.FriendCode,
                ["coins"] = a.Coins,
                ["level"] = (long)a.Level,
                ["avatar"] = AvatarOf(a),
                ["created"] = Json.Time(a.Created)
            };
        }

        private static Dictionary<string, object> DeletionOf(Account a)
            => a.Deletion == null ? null : new Dictionary<string, object> { ["status"] = a.Deletion, ["at"] = Json.Time(a.DeletionAt) };

        private object SetUsername(Request r)
        {
            var a = r.Me;
            var user = (Json.Str(r.Body, "username") ?? "").Trim();
            if (user.Length == 0) throw new ApiError(400, "enter a username");
            if (string.Equals(user, a.Username, StringComparison.Ordinal)) throw new ApiError(400, "this is already your username");
            CheckName(user, a);
            if (a.UsernameNext != null && a.UsernameNext > DateTime.UtcNow)
                throw new ApiError(429, "you can change your username again on " + a.UsernameNext.Value.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
            a.Username = user;
            a.UsernameNext = State.RenameCooldownDays > 0 ? DateTime.UtcNow.AddDays(State.RenameCooldownDays) : (DateTime?)null;
            State.Changed();
            return Ok("username", a.Username, "usernameNext", Json.Time(a.UsernameNext));
        }

        private object SetPassword(Request r)
        {
            var a = r.Me;
            var current = Json.Str(r.Body, "current") ?? "";
            var password = Json.Str(r.Body, "password") ?? "";
            if (a.Password != null && current != a.Password) throw new ApiError(403, "the current password is wrong");
            if (password.Length < 6) throw new ApiError(400, "the password needs 6 characters or more");
            a.Password = password;
            // The other launchers are signed out; this one keeps its token.
            foreach (var t in State.Tokens.Where(kv => kv.Value == a && kv.Key != r.Token).Select(kv => kv.Key).ToList()) State.Tokens.Remove(t);
            return Ok();
        }

        private object SetEmail(Request r)
        {
            var a = r.Me;
            if (!State.EmailEnabled) throw new ApiError(503, "email is not available now");
            var email = (Json.Str(r.Body, "email") ?? "").Trim();
            if (email.Length == 0)
            {
                a.Email = a.EmailPending = a.EmailCode = null;
                return Ok("pending", null);
            }
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new ApiError(400, "this is not an email address");
            if (State.Accounts.Any(x => x != a && string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(409, "another account uses this email");
            a.EmailPending = email;
            a.EmailCode = State.RandomDigits(6);
            State.MailsSent.Add(email + ": code " + a.EmailCode);
            return Ok("pending", email);
        }

        private object ConfirmEmail(Request r)
        {
            var a = r.Me;
            var code = (Json.Str(r.Body, "code") ?? "").Trim();
            if (a.EmailPending == null) throw new ApiError(409, "no email is waiting for a code");
            if (code != a.EmailCode) throw new ApiError(400, "this code is wrong");
            a.Email = a.EmailPending;
            a.EmailPending = a.EmailCode = null;
            return Ok("email", a.Email);
        }

        private object DiscordPoll(Request r)
        {
            var id = Json.Str(r.Body, "id") ?? "";
            if (!State.DiscordSignIns.TryGetValue(id, out var s)) throw new ApiError(400, "this sign-in expired: start again");
            // The first poll waits; the one after it answers as if the player had accepted.
            if (++s.Polls < 2) return Ok("status", "pending");
            var a = State.Accounts.FirstOrDefault(x => x.DiscordId == State.DiscordUserId);
            if (a == null)
                return Ok("status", "username", "suggestion", Regex.Replace(State.DiscordUserName, "[^A-Za-z0-9_-]", ""), "discord", State.DiscordUserName);
            State.DiscordSignIns.Remove(id);
            if (a.Banned) return BanReply(a);
            return SignedIn(a);
        }

        private object DiscordRegister(Request r)
        {
            var id = Json.Str(r.Body, "id") ?? "";
            if (!State.DiscordSignIns.TryGetValue(id, out var s) || s.Polls < 2) throw new ApiError(400, "this sign-in expired: start again");
            var user = (Json.Str(r.Body, "username") ?? "").Trim();
            if (user.Length == 0) throw new ApiError(400, "enter a username");
            CheckName(user, null);
            if (State.Accounts.Any(x => x.DiscordId == State.DiscordUserId)) throw new ApiError(409, "this Discord account already has an account");
            var a = State.CreateAccount(user, null);
            a.DiscordId = State.DiscordUserId;
            a.Discord = State.DiscordUserName;
            State.DiscordSignIns.Remove(id);
            return SignedIn(a);
        }

        private static List<Dictionary<string, object>> DefaultNotes()
        {
            return new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { ["version"] = "1.4.2", ["title"] = "Stand-in notes 1.4.2", ["date"] = "2025-11-20",
                    ["text"] = "The stand-in's newest notes: fixes to the lobby and the quick play." },
                new Dictionary<string, object> { ["version"] = "1.4.1", ["title"] = "Stand-in notes 1.4.1", ["date"] = "2025-10-02",
                    ["text"] = "Older notes of the stand-in." }
            };
        }
    }
}
