// Part of the stand-in for the revival API: the community paths that the page uses, and only
// those: social/profile, suggestions, suggestion, messages (with, send, read), notifications
// (and read), lfg (post, close, ask, answer), the group lobby (lobby/*) and match/report.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvreBex.StandIn
{
    public partial class Server
    {
        private void Community()
        {
            Get("/revival/social/profile", r =>
            {
                var a = r.Me;
                var name = r.Q("u");
                var who = string.IsNullOrEmpty(name) ? a : State.Find(name) ?? throw new ApiError(404, "no player is called " + name);
                return Ok("profile", ProfileView(who, a));
            });

            Get("/revival/suggestions", r =>
            {
                var a = r.Me;
                if (long.TryParse(r.Q("id"), out var id))
                    return Ok("item", SuggestionView(State.Suggestions.FirstOrDefault(s => s.Id == id) ?? throw new ApiError(404, "no such suggestion"), a));
                return Ok("items", State.Suggestions.OrderByDescending(s => s.Id).Select(s => (object)SuggestionView(s, a)).ToList());
            });
            Post("/revival/suggestion", r =>
            {
                var a = r.Me;
                var title = Need(r, "title", "the title");
                var s = new Suggestion { Id = State.NextId(), By = a, Title = title, Text = (Json.Str(r.Body, "text") ?? "").Trim(), Images = Images(r.Body) };
                State.Suggestions.Add(s);
                return Ok("id", s.Id, "item", SuggestionView(s, a));
            });

            Get("/revival/messages", r =>
            {
                var a = r.Me;
                var other = State.Find(r.Q("with")) ?? throw new ApiError(404, "no such player");
                return Ok("with", other.Username, "messages", State.Chat.Where(m => (m.From == a && m.To == other) || (m.From == other && m.To == a))
                    .Select(m => (object)ChatView(m, a)).ToList());
            });
            Post("/revival/messages/send", r =>
            {
                var a = r.Me;
                var name = Json.Str(r.Body, "to") ?? Json.Str(r.Body, "with") ?? Json.Str(r.Body, "username");
                var other = State.Find(name) ?? throw new ApiError(404, "no such player");
                if (!a.Friends.Contains(other)) throw new ApiError(403, "you can only write to your friends");
                var text = (Json.Str(r.Body, "text") ?? "").Trim();
                if (text.Length == 0) throw new ApiError(400, "the message is empty");
                if (text.Length > 1000) throw new ApiError(400, "the message is over 1000 characters");
                var m = new ChatMessage { Id = State.NextId(), From = a, To = other, Text = text };
                State.Chat.Add(m);
                State.Changed();
                return Ok("message", ChatView(m, a));
            });
            Post("/revival/messages/read", r =>
            {
                var a = r.Me;
                var other = State.Find(Json.Str(r.Body, "with") ?? Json.Str(r.Body, "username")) ?? throw new ApiError(404, "no such player");
                int n = 0;
                foreach (var m in State.Chat.Where(m => m.From == other && m.To == a && !m.Read)) { m.Read = true; n++; }
                State.Changed();
                return Ok("read", (long)n);
            });

            Get("/revival/notifications", r =>
            {
                var a = r.Me;
                return Ok("items", a.Notifications.OrderByDescending(n => n.Id).Select(n => (object)new Dictionary<string, object>
                    { ["id"] = n.Id, ["kind"] = n.Kind, ["text"] = n.Text, ["from"] = n.From, ["at"] = Json.Time(n.At), ["read"] = n.Read }).ToList(),
                    "unread", (long)a.Notifications.Count(n => !n.Read));
            });
            Post("/revival/notifications/read", r =>
            {
                var a = r.Me;
                var id = Json.Long(r.Body, "id", -1);
                foreach (var n in a.Notifications.Where(n => id < 0 || n.Id == id)) n.Read = true;
                State.Changed();
                return Ok("unread", (long)a.Notifications.Count(n => !n.Read));
            });

            Get("/revival/lfg", r =>
            {
                var a = r.Me;
                return Ok("posts", State.Lfg.Where(p => p.Open).OrderByDescending(p => p.Id).Select(p => (object)LfgView(p, a)).ToList());
            });
            Post("/revival/lfg/post", r =>
            {
                var a = r.Me;
                foreach (var old in State.Lfg.Where(p => p.Owner == a)) old.Open = false;
                var post = new LfgPost
                {
                    Id = State.NextId(), Owner = a, Mode = Json.Str(r.Body, "mode") == "ranked" ? "ranked" : "unranked",
                    Killer = Json.Bool(r.Body, "killer"), Survivors = (int)Math.Max(0, Math.Min(4, Json.Long(r.Body, "survivors"))),
                    Text = (Json.Str(r.Body, "text") ?? "").Trim()
                };
                if (!post.Killer && post.Survivors == 0) throw new ApiError(400, "look for a killer or for survivors");
                State.Lfg.Add(post);
                return Ok("post", LfgView(post, a));
            });
            Post("/revival/lfg/close", r =>
            {
                var a = r.Me;
                var id = Json.Long(r.Body, "id", -1);
                var posts = State.Lfg.Where(p => p.Owner == a && p.Open && (id < 0 || p.Id == id)).ToList();
                if (posts.Count == 0) throw new ApiError(404, "you have no open post");
                foreach (var p in posts) p.Open = false;
                return Ok();
            });
            Post("/revival/lfg/ask", r =>
            {
                var a = r.Me;
                var post = FindPost(r);
                if (post.Owner == a) throw new ApiError(400, "this is your own post");
                if (post.Asks.Any(x => x.From == a)) throw new ApiError(409, "you asked already");
                post.Asks.Add(new LfgAsk { From = a, Text = (Json.Str(r.Body, "text") ?? "").Trim() });
                Notify(post.Owner, "lfgAsk", a.Username + " wants to join your group", a);
                return Ok("post", LfgView(post, a));
            });
            Post("/revival/lfg/answer", r =>
            {
                var a = r.Me;
                var post = FindPost(r);
                if (post.Owner != a) throw new ApiError(403, "this is not your post");
                var from = State.Find(Json.Str(r.Body, "from") ?? Json.Str(r.Body, "username"));
                var ask = post.Asks.FirstOrDefault(x => x.From == from) ?? throw new ApiError(404, "nobody asked by that name");
                ask.Status = Json.Bool(r.Body, "accept") ? "accepted" : "declined";
                Notify(from, "lfgAnswer", a.Username + (ask.Status == "accepted" ? " took you into their group" : " did not take you this time"), a);
                if (ask.Status == "accepted")
                {
                    // Into the owner's group lobby, made for the occasion when there is none.
                    var lobby = LobbyOf(a) ?? NewLobby(a, post.Mode);
                    if (!lobby.Members.Contains(from) && !lobby.Invites.Any(i => i.To == from))
                        lobby.Invites.Add(new LobbyInvite { From = a, To = from });
                }
                State.Changed();
                return Ok("post", LfgView(post, a));
            });

            foreach (var action in new[] { "create", "invite", "accept", "decline", "pick", "vote", "start", "leave", "kick" })
            {
                var act = action;
                Post("/revival/lobby/" + act, r => LobbyAction(r, act));
            }

            Post("/revival/match/report", r =>
            {
                var a = r.Me;
                var reported = Need(r, "reported", "the player reported");
                var id = State.NextId();
                var rec = Stamped(r.Body);
                rec["id"] = id; rec["by"] = a.Username; rec["reported"] = reported;
                State.MatchReports.Add(rec);
                var ticket = new Ticket { Id = "ct" + State.RandomHex(12), Owner = a, Kind = "match", ReportId = id };
                State.Tickets[ticket.Id] = ticket;
                return Ok("id", id, "ticket", ticket.Id);
            });
        }

        public void Notify(Account to, string kind, string text, Account from = null)
        {
            if (to == null) return;
            to.Notifications.Add(new Notification { Id = State.NextId(), Kind = kind, Text = text, From = from?.Username });
            State.Changed();
        }

        private Dictionary<string, object> ProfileView(Account who, Account viewer)
        {
            var friendStatus = who == viewer ? "you" : viewer.Friends.Contains(who) ? "friends"
                : viewer.Incoming.Contains(who) ? "incoming" : who.Incoming.Contains(viewer) ? "outgoing" : "none";
            return new Dictionary<string, object>
            {
                ["username"] = who.Username, ["name"] = who.Username, ["avatar"] = AvatarOf(who), ["banner"] = who.Banner,
                ["bannerX"] = who.BannerX, ["bannerY"] = who.BannerY, ["level"] = (long)who.Level, ["rank"] = who.Rank,
                ["flag"] = who.Flag, ["bio"] = who.Bio, ["status"] = StatusOf(who), ["presence"] = who.ProfilePresence,
                ["showActivity"] = who.ShowActivity, ["publicPage"] = who.PublicPage, ["joined"] = Json.Time(who.Created),
                ["discord"] = who.Discord, ["friend"] = friendStatus,
                ["stats"] = new Dictionary<string, object>
                {
                    ["matches"] = (long)State.Matches.Count(m => Json.Str(m, "by") == who.Username),
                    ["wins"] = (long)State.Matches.Count(m => Json.Str(m, "by") == who.Username && Json.Bool(m, "won"))
                }
            };
        }

        private Dictionary<string, object> SuggestionView(Suggestion s, Account viewer) => new Dictionary<string, object>
        {
            ["id"] = s.Id, ["title"] = s.Title, ["text"] = s.Text, ["images"] = List(s.Images), ["by"] = s.By.Username,
            ["at"] = Json.Time(s.At), ["votes"] = (long)s.Votes.Count, ["voted"] = s.Votes.Contains(viewer), ["mine"] = s.By == viewer
        };

        private static Dictionary<string, object> ChatView(ChatMessage m, Account viewer) => new Dictionary<string, object>
        {
            ["id"] = m.Id, ["from"] = m.From.Username, ["to"] = m.To.Username, ["text"] = m.Text, ["at"] = Json.Time(m.At),
            ["read"] = m.Read, ["mine"] = m.From == viewer
        };

        private LfgPost FindPost(Request r)
        {
            var id = Json.Long(r.Body, "id", -1);
            return State.Lfg.FirstOrDefault(p => p.Id == id && p.Open) ?? throw new ApiError(404, "this post is closed");
        }

        private Dictionary<string, object> LfgView(LfgPost p, Account viewer)
        {
            var d = new Dictionary<string, object>
            {
                ["id"] = p.Id, ["username"] = p.Owner.Username, ["avatar"] = AvatarOf(p.Owner), ["mode"] = p.Mode, ["killer"] = p.Killer,
                ["survivors"] = (long)p.Survivors, ["text"] = p.Text, ["at"] = Json.Time(p.At), ["open"] = p.Open, ["mine"] = p.Owner == viewer,
                ["asked"] = p.Asks.FirstOrDefault(x => x.From == viewer)?.Status
            };
            if (p.Owner == viewer)
                d["asks"] = p.Asks.Select(x => (object)new Dictionary<string, object>
                    { ["from"] = x.From.Username, ["text"] = x.Text, ["status"] = x.Status, ["at"] = Json.Time(x.At) }).ToList();
            return d;
        }

        // ---------- the group lobby ----------

        private Lobby LobbyOf(Account a) => State.Lobbies.FirstOrDefault(l => l.Members.Contains(a));

        private Lobby NewLobby(Account leader, string mode)
        {
            var l = new Lobby { Id = "l" + State.NextId(), Leader = leader, Mode = mode == "ranked" ? "ranked" : "unranked" };
            l.Members.Add(leader);
            State.Lobbies.Add(l);
            return l;
        }

        private void LeaveLobby(Lobby l, Account a)
        {
            l.Members.Remove(a);
            l.Votes.Remove(a);
            if (l.Members.Count == 0) { State.Lobbies.Remove(l); return; }
            if (l.Leader == a) l.Leader = l.Members[0];
        }

        // The lobby follows its leader's game: once the leader hosts, the others join.
        private void FollowLobby(Account a)
        {
            foreach (var l in State.Lobbies.Where(x => x.Leader == a && x.Phase == "starting"))
                if (SessionOf(a) != null && SessionOf(a).Host == a) l.Phase = "playing";
        }

        private Dictionary<string, object> LobbyView(Account a)
        {
            var invites = State.Lobbies.SelectMany(l => l.Invites.Where(i => i.To == a).Select(i => (object)new Dictionary<string, object>
                { ["id"] = l.Id, ["from"] = i.From.Username, ["at"] = Json.Time(i.At), ["mode"] = l.Mode, ["members"] = (long)l.Members.Count })).ToList();
            var lobby = LobbyOf(a);
            if (lobby == null) return invites.Count == 0 ? null : new Dictionary<string, object> { ["invites"] = invites };
            var leaderSession = lobby.Phase == "playing" ? SessionOf(lobby.Leader) : null;
            var votes = new Dictionary<string, object>();
            foreach (var map in lobby.Picks) votes[map] = (long)lobby.Votes.Values.Count(v => v == map);
            return new Dictionary<string, object>
            {
                ["id"] = lobby.Id, ["leader"] = lobby.Leader.Username, ["you"] = a.Username, ["mode"] = lobby.Mode, ["phase"] = lobby.Phase,
                ["members"] = lobby.Members.Select(m => (object)new Dictionary<string, object>
                {
                    ["username"] = m.Username, ["leader"] = m == lobby.Leader, ["online"] = Online(m), ["status"] = StatusOf(m),
                    ["voted"] = lobby.Votes.ContainsKey(m), ["avatar"] = AvatarOf(m)
                }).ToList(),
                ["picks"] = List(lobby.Picks), ["votes"] = votes, ["myVote"] = lobby.Votes.TryGetValue(a, out var mine) ? mine : null,
                ["map"] = lobby.Map, ["startedAt"] = Json.Time(lobby.StartedAt),
                ["pending"] = List(lobby.Invites.Select(i => i.To.Username)),
                ["invites"] = invites,
                ["follow"] = leaderSession != null && lobby.Leader != a && SessionOf(a) != leaderSession ? Follow(leaderSession) : null
            };
        }

        private object LobbyAction(Request r, string action)
        {
            var a = r.Me;
            var lobby = LobbyOf(a);
            Func<Lobby> mine = () => lobby ?? throw new ApiError(409, "you are not in a group");
            Action leaderOnly = () => { if (mine().Leader != a) throw new ApiError(403, "only the group leader can do this"); };
            switch (action)
            {
                case "create":
                    if (lobby != null) throw new ApiError(409, "you are in a group already");
                    NewLobby(a, Json.Str(r.Body, "mode"));
                    break;
                case "invite":
                {
                    var other = Other(r);
                    var l = mine();
                    if (!a.Friends.Contains(other)) throw new ApiError(403, "you can only invite your friends");
                    if (l.Members.Contains(other)) throw new ApiError(409, other.Username + " is in the group already");
                    if (l.Members.Count >= 5) throw new ApiError(409, "the group is full");
                    l.Invites.RemoveAll(i => i.To == other);
                    l.Invites.Add(new LobbyInvite { From = a, To = other });
                    break;
                }
                case "accept":
                {
                    var invite = FindLobbyInvite(r, a) ?? throw new ApiError(404, "no such invite");
                    var target = State.Lobbies.First(l => l.Invites.Contains(invite));
                    if (target.Members.Count >= 5) throw new ApiError(409, "the group is full");
                    target.Invites.Remove(invite);
                    if (lobby != null && lobby != target) LeaveLobby(lobby, a);
                    if (!target.Members.Contains(a)) target.Members.Add(a);
                    break;
                }
                case "decline":
                {
                    var invite = FindLobbyInvite(r, a) ?? throw new ApiError(404, "no such invite");
                    State.Lobbies.First(l => l.Invites.Contains(invite)).Invites.Remove(invite);
                    break;
                }
                case "pick":
                {
                    leaderOnly();
                    var maps = Json.Strs(r.Body, "maps").Where(m => m.Length > 0).Distinct().ToList();
                    if (maps.Count == 0 && Json.Str(r.Body, "map") != null) maps.Add(Json.Str(r.Body, "map"));
                    if (maps.Count == 0 || maps.Count > 3) throw new ApiError(400, "pick 1 to 3 maps");
                    if (lobby.Phase != "open" && lobby.Phase != "vote") throw new ApiError(409, "the group has started");
                    lobby.Picks.Clear(); lobby.Picks.AddRange(maps);
                    lobby.Votes.Clear();
                    lobby.Phase = "vote";
                    break;
                }
                case "vote":
                {
                    var l = mine();
                    var map = Need(r, "map");
                    if (l.Phase != "vote") throw new ApiError(409, "there is no vote now");
                    if (!l.Picks.Contains(map)) throw new ApiError(400, "this map is not in the vote");
                    l.Votes[a] = map;
                    break;
                }
                case "start":
                {
                    leaderOnly();
                    if (lobby.Phase != "open" && lobby.Phase != "vote") throw new ApiError(409, "the group has started");
                    lobby.Map = lobby.Picks.OrderByDescending(m => lobby.Votes.Values.Count(v => v == m)).ThenBy(m => lobby.Picks.IndexOf(m)).FirstOrDefault()
                                ?? State.DefaultHostMap;
                    lobby.Phase = "starting";
                    lobby.StartedAt = DateTime.UtcNow;
                    // The leader's game hosts the chosen map (unless it hosts already); the others
                    // follow once it does.
                    if (SessionOf(a)?.Host != a)
                    {
                        a.HostOrder = new Dictionary<string, object> { ["id"] = "ho-" + State.NextId(), ["map"] = lobby.Map, ["role"] = "any", ["private"] = true, ["lobby"] = lobby.Id };
                        a.HostOrderAt = DateTime.UtcNow;
                    }
                    FollowLobby(a);
                    break;
                }
                case "leave":
                    LeaveLobby(mine(), a);
                    break;
                case "kick":
                {
                    leaderOnly();
                    var other = Other(r);
                    if (!lobby.Members.Contains(other)) throw new ApiError(404, other.Username + " is not in the group");
                    LeaveLobby(lobby, other);
                    break;
                }
            }
            State.Changed();
            return Ok("lobby", LobbyView(a));
        }

        private LobbyInvite FindLobbyInvite(Request r, Account a)
        {
            var id = Json.Str(r.Body, "id");
            var from = Json.Str(r.Body, "from") ?? Json.Str(r.Body, "username");
            return State.Lobbies.SelectMany(l => l.Invites.Where(i => i.To == a && (id == null || l.Id == id)
                                                                  && (from == null || string.Equals(i.From.Username, from, StringComparison.OrdinalIgnoreCase))))
                .FirstOrDefault();
        }
    }
}
