// Part of the stand-in for the revival API: presence, friends (codes, requests, invites),
// the squad, the friends view with its etag and long poll, servers, sessions, the join check,
// quick play (host orders and offers) and warnings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace EvreBex.StandIn
{
    // The classic pack a map belongs to, as the launcher's ClassicPackOf tells it.
    public static class Maps
    {
        public static string PackOf(string map)
        {
            if (string.IsNullOrEmpty(map)) return null;
            switch (map)
            {
                case "Abbey2021": case "House2021": case "Camp2021": return "2021";
                case "Farm": case "Castle": case "School": case "Swamp": case "House":
                case "MansionReborn": case "Village": return "2022";
                case "SchoolMerged": case "RebornNewMansion": return "2023";
                case "CampPreReborn": case "FarmPreReborn": case "FarmPreRebornDay": return "rb";
            }
            if (map.Contains("(Reborn Beta")) return "rb";
            if (map.Contains("(2021)")) return "2021";
            if (map.Contains("(Reborn)")) return "2023";
            if (map.Contains("(2022)") || map.Contains("(Day)") || map.Contains("(day)")) return "2022";
            return null;
        }

        public static readonly Dictionary<string, string[]> ClassicMaps = new Dictionary<string, string[]>
        {
            ["2021"] = new[] { "Abbey2021", "House2021", "Camp2021" },
            ["2022"] = new[] { "Farm", "Castle", "School", "Swamp", "MansionReborn" },
            ["2023"] = new[] { "SchoolMerged", "RebornNewMansion" },
            ["rb"] = new[] { "CampPreReborn", "FarmPreReborn" }
        };
    }

    public partial class Server
    {
        private static readonly Random Dice = new Random();

        private void Social()
        {
            Post("/revival/presence", Presence);
            Get("/revival/friends", r => View(r.Me));
            Post("/revival/friends/wait", Wait);
            Post("/revival/friends/request", FriendRequest);
            Post("/revival/friends/accept", r =>
            {
                var a = r.Me; var other = Other(r);
                if (!a.Incoming.Contains(other)) throw new ApiError(404, other.Username + " did not ask to be your friend");
                Befriend(a, other);
                Notify(other, "friend", a.Username + " accepted your friend request", a);
                return Ok("status", "friends", "username", other.Username);
            });
            Post("/revival/friends/decline", r =>
            {
                var a = r.Me; var other = Other(r);
                if (!a.Incoming.Remove(other)) throw new ApiError(404, other.Username + " did not ask to be your friend");
                State.Changed();
                return Ok();
            });
            Post("/revival/friends/remove", r =>
            {
                var a = r.Me; var other = Other(r);
                bool was = a.Friends.Remove(other) | other.Friends.Remove(a) | other.Incoming.Remove(a);
                if (!was) throw new ApiError(404, other.Username + " is not your friend");
                a.Invites.RemoveAll(i => i.From == other); other.Invites.RemoveAll(i => i.From == a);
                State.Changed();
                return Ok();
            });
            Post("/revival/friends/decline-all", r =>
            {
                var a = r.Me;
                int n = a.Incoming.Count;
                a.Incoming.Clear();
                State.Changed();
                return Ok("declined", (long)n);
            });
            Post("/revival/friends/invite", r =>
            {
                var a = r.Me; var other = Other(r);
                if (!a.Friends.Contains(other)) throw new ApiError(403, "you can only invite your friends");
                var s = SessionOf(a) ?? throw new ApiError(409, "you are not in a game: start one first");
                other.Invites.RemoveAll(i => i.From == a);
                other.Invites.Add(new GameInvite { From = a, Session = SessionView(s) });
                State.Changed();
                return Ok();
            });
            foreach (var action in new[] { "invite", "accept", "decline", "leave", "kick" })
            {
                var act = action;
                Post("/revival/squad/" + act, r => SquadAction(r, act));
            }
            Get("/revival/servers", Servers);
            Get("/revival/sessions", r =>
            {
                Cleanup();
                return Ok("sessions", State.Sessions.Select(s => (object)SessionView(s)).ToList());
            });
            Post("/revival/join-check", JoinCheck);
            Post("/revival/host/public", HostPublic);
            Post("/revival/quickplay/choice", QuickPlayChoice);
            Post("/revival/warning/seen", r =>
            {
                var id = Json.Long(r.Body, "id", -1);
                var w = r.Me.Warnings.FirstOrDefault(x => x.Id == id) ?? throw new ApiError(404, "no such warning");
                w.Seen = true;
                State.Changed();
                return Ok();
            });
        }

        private Account Other(Request r)
        {
            var name = Need(r, "username", "the username");
            var other = State.Find(name) ?? throw new ApiError(404, "no player is called " + name);
            if (other == r.Me) throw new ApiError(400, "that is you");
            return other;
        }

        private void Befriend(Account a, Account b)
        {
            a.Friends.Add(b); b.Friends.Add(a);
            a.Incoming.Remove(b); b.Incoming.Remove(a);
            State.Changed();
        }

        public bool Online(Account a)
            => a.Presence != null && (DateTime.UtcNow - a.PresenceAt).TotalSeconds < State.PresenceTimeoutSeconds;

        public bool InGame(Account a) => Online(a) && Json.Bool(a.Presence, "game");

        public string StatusOf(Account a)
        {
            if (!Online(a)) return "offline";
            if (Json.Bool(a.Presence, "game"))
            {
                var role = Json.Str(a.Presence, "role");
                return role == "host" ? "hosting" : role == "client" ? "playing" : "in_game";
            }
            return Json.Bool(a.Presence, "away") ? "away" : "online";
        }

        public Session SessionOf(Account a)
            => State.Sessions.FirstOrDefault(s => s.Host == a) ?? State.Sessions.FirstOrDefault(s => s.Clients.Contains(a));

        private Dictionary<string, object> Presence(Request r)
        {
            var a = r.Me;
            var before = StatusOf(a) + "|" + SessionOf(a)?.Id;
            a.Presence = Json.Copy(r.Body);
            a.PresenceAt = DateTime.UtcNow;
            var role = Json.Str(a.Presence, "role") ?? "menu";
            var game = Json.Bool(a.Presence, "game");
            var hosted = State.Sessions.FirstOrDefault(s => s.Host == a);
            if (game && role == "host")
            {
                if (hosted == null)
                {
                    // The game hosts: a host order's map and visibility, else a private game.
                    var order = a.HostOrder;
                    hosted = new Session
                    {
                        Id = "s" + State.NextId(), Host = a, Port = FreeGamePort(), FromPresence = true,
                        Map = Json.Str(order, "map") ?? State.DefaultHostMap, Public = order != null && !Json.Bool(order, "private")
                    };
                    State.Sessions.Add(hosted);
                    a.HostOrder = null;
                }
                hosted.Build = Json.Str(a.Presence, "build") ?? hosted.Build;
                hosted.Channel = Json.Str(a.Presence, "channel") ?? hosted.Channel;
                hosted.Resume = Json.Strs(a.Presence, "features").Contains("resume");
                hosted.Dlc = Maps.PackOf(hosted.Map) != null;
                foreach (var s in State.Sessions) s.Clients.Remove(a);
            }
            else
            {
                if (hosted != null && hosted.FromPresence) EndSession(hosted);
                var server = Json.Str(a.Presence, "server");
                var joined = game && role == "client" ? FindServer(server) : null;
                foreach (var s in State.Sessions) if (s != joined) s.Clients.Remove(a);
                if (joined != null && !joined.Clients.Contains(a) && joined.Host != a) joined.Clients.Add(a);
            }
            FollowLobby(a);
            if (StatusOf(a) + "|" + SessionOf(a)?.Id != before) State.Changed();
            return Ok("status", StatusOf(a), "proof", a.Proof);
        }

        private int FreeGamePort()
        {
            int port = 7777;
            while (State.Sessions.Any(s => s.Port == port)) port++;
            return port;
        }

        // "ip:port", a port, or a session id, as the game's presence names the server it is on.
        private Session FindServer(string server)
        {
            if (string.IsNullOrWhiteSpace(server)) return null;
            server = server.Trim();
            var byId = State.Sessions.FirstOrDefault(s => s.Id == server);
            if (byId != null) return byId;
            var colon = server.LastIndexOf(':');
            var host = colon > 0 ? server.Substring(0, colon) : null;
            if (!int.TryParse(colon >= 0 ? server.Substring(colon + 1) : server, out var port)) return null;
            return State.Sessions.FirstOrDefault(s => s.Port == port && (host == null || host == s.Address || host == "127.0.0.1" || host == "localhost"))
                ?? State.Sessions.FirstOrDefault(s => s.Port == port);
        }

        // A game ends. One that ends in a match leaves its players a host-left result and its
        // host a warning.
        private void EndSession(Session s)
        {
            State.Sessions.Remove(s);
            if (s.Phase != "match") return;
            var game = "g" + State.NextId();
            var secs = (long)(DateTime.UtcNow - (s.MatchAt ?? s.Started)).TotalSeconds;
            var players = new[] { s.Host }.Concat(s.Clients).Select(p => (object)new Dictionary<string, object>
                { ["name"] = p.Username, ["role"] = p == s.Host ? "host" : "survivor" }).ToList();
            s.Host.HostLeaves++;
            foreach (var c in s.Clients)
                c.HostLeftResult = new Dictionary<string, object>
                {
                    ["game"] = game, ["kind"] = "hostleft", ["mmr"] = 10L, ["coins"] = 25L, ["win"] = true, ["map"] = s.Map,
                    ["secs"] = secs, ["host"] = s.Host.Username, ["hostLeaves"] = (long)s.Host.HostLeaves, ["players"] = players, ["rpNow"] = null
                };
            s.Host.HostWarning = new Dictionary<string, object>
            {
                ["game"] = game, ["count"] = (long)s.Host.HostLeaves, ["map"] = s.Map, ["others"] = (long)s.Clients.Count,
                ["restrictedUntil"] = s.Host.HostLeaves >= State.WarningsMax ? Json.Time(DateTime.UtcNow.AddDays(1)) : null
            };
            s.Host.Warnings.Add(new Warning { Id = State.NextId(), Reason = "host left",
                Text = "You left a match you were hosting on " + s.Map + ": the other players were sent back." });
            State.Changed();
        }

        // What time took away: offline hosts' games, old host orders and invites.
        private void Cleanup()
        {
            foreach (var s in State.Sessions.ToList())
            {
                s.Clients.RemoveAll(c => !InGame(c));
                if (s.FromPresence && !InGame(s.Host)) EndSession(s);
            }
            foreach (var a in State.Accounts)
            {
                if (a.HostOrder != null && DateTime.UtcNow - a.HostOrderAt > TimeSpan.FromMinutes(5)) a.HostOrder = null;
                a.Invites.RemoveAll(i => DateTime.UtcNow - i.At > TimeSpan.FromMinutes(10) || SessionOf(i.From) == null);
                a.SquadInvites.RemoveAll(i => DateTime.UtcNow - i.At > TimeSpan.FromMinutes(10));
            }
        }

        public Dictionary<string, object> SessionView(Session s)
        {
            if (s == null) return null;
            var d = new Dictionary<string, object>
            {
                ["id"] = s.Id, ["port"] = (long)s.Port, ["host"] = s.Address, ["map"] = s.Map, ["dlc"] = s.Dlc,
                ["players"] = (long)s.Players, ["joinable"] = s.Joinable, ["phase"] = s.Phase, ["public"] = s.Public,
                ["build"] = s.Build, ["channel"] = s.Channel, ["hostName"] = s.Host.Username, ["username"] = s.Host.Username,
                ["relay"] = s.Relay, ["members"] = List(new[] { s.Host }.Concat(s.Clients).Select(p => p.Username))
            };
            if (s.Resume) d["resume"] = true;
            return d;
        }

        private static Dictionary<string, object> Follow(Session s)
            => s == null ? null : new Dictionary<string, object>
               { ["id"] = s.Id, ["port"] = (long)s.Port, ["host"] = s.Address, ["map"] = s.Map, ["dlc"] = s.Dlc };

        // The friends view: what GET /revival/friends and friends/wait answer.
        public Dictionary<string, object> View(Account a)
        {
            lock (State.Sync)
            {
                Cleanup();
                var mine = SessionOf(a);
                var v = new Dictionary<string, object>
                {
                    ["code"] = a.FriendCode,
                    ["friends"] = a.Friends.OrderBy(f => f.Username, StringComparer.OrdinalIgnoreCase).Select(f =>
                    {
                        var s = Online(f) ? SessionOf(f) : null;
                        return (object)new Dictionary<string, object>
                        {
                            ["username"] = f.Username, ["status"] = StatusOf(f), ["session"] = SessionView(s),
                            ["sameGame"] = s != null && s == mine, ["avatar"] = AvatarOf(f), ["flag"] = f.Flag, ["level"] = (long)f.Level,
                            ["unread"] = (long)State.Chat.Count(m => m.From == f && m.To == a && !m.Read)
                        };
                    }).ToList(),
                    ["incoming"] = List(a.Incoming.Select(x => x.Username).OrderBy(x => x)),
                    ["outgoing"] = List(State.Accounts.Where(x => x.Incoming.Contains(a)).Select(x => x.Username).OrderBy(x => x)),
                    ["invites"] = a.Invites.Select(i => (object)new Dictionary<string, object>
                        { ["from"] = i.From.Username, ["at"] = Json.Time(i.At), ["session"] = SessionView(SessionOf(i.From)) ?? i.Session }).ToList(),
                    ["squad"] = SquadView(a),
                    ["lobby"] = LobbyView(a),
                    ["you"] = new Dictionary<string, object>
                    {
                        ["username"] = a.Username, ["status"] = StatusOf(a), ["session"] = SessionView(mine),
                        ["hosting"] = mine != null && mine.Host == a, ["avatar"] = AvatarOf(a),
                        ["proof"] = a.Proof, ["proofPort"] = State.RelayPort > 0 ? (object)(long)State.RelayPort : null,
                        ["proven"] = a.ProvenAddress != null
                    },
                    ["hostOrder"] = a.HostOrder,
                    ["qpOffer"] = a.QpOffer,
                    ["resumeOrder"] = a.ResumeOrder,
                    ["warnings"] = new Dictionary<string, object>
                    {
                        ["items"] = a.Warnings.Select(w => (object)new Dictionary<string, object>
                            { ["id"] = w.Id, ["reason"] = w.Reason, ["text"] = w.Text, ["at"] = Json.Time(w.At), ["seen"] = w.Seen }).ToList(),
                        ["count"] = (long)a.Warnings.Count, ["max"] = (long)State.WarningsMax
                    },
                    ["bugs"] = BugsStampOf(a),
                    ["patchnotes"] = State.PatchNotesStamp,
                    ["unread"] = (long)a.Notifications.Count(n => !n.Read)
                };
                v["etag"] = Sha256(Encoding.UTF8.GetBytes(Json.Write(v))).Substring(0, 16);
                return v;
            }
        }

        private long BugsStampOf(Account a)
            => State.Bugs.Where(b => b.Owner == a).Select(b => b.Updated)
               .Concat(State.CheatReports.Where(c => c.Owner == a).Select(c => c.Updated)).DefaultIfEmpty(0).Max();

        // The long poll: answers when the view's etag differs from the one given, else after
        // LongPollSeconds with the same view.
        private object Wait(Request r)
        {
            var a = r.Me;
            var etag = Json.Str(r.Body, "etag") ?? "";
            var until = DateTime.UtcNow.AddSeconds(State.LongPollSeconds);
            while (true)
            {
                var v = View(a);
                if (Json.Str(v, "etag") != etag || DateTime.UtcNow >= until || !running) return v;
                Monitor.Wait(State.Sync, 1000);
            }
        }

        private object FriendRequest(Request r)
        {
            var a = r.Me;
            var code = new string(Need(r, "code", "the friend code").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            var other = State.Accounts.FirstOrDefault(x => x.FriendCode.Replace("-", "") == code)
                ?? throw new ApiError(404, "no player has this friend code");
            if (other == a) throw new ApiError(400, "this is your own code");
            if (a.Friends.Contains(other)) throw new ApiError(409, "you are already friends with " + other.Username);
            if (a.Incoming.Contains(other))
            {
                Befriend(a, other);
                Notify(other, "friend", a.Username + " accepted your friend request", a);
                return Ok("status", "friends", "username", other.Username);
            }
            other.Incoming.Add(a);
            Notify(other, "friendRequest", a.Username + " wants to be your friend", a);
            State.Changed();
            return Ok("status", "sent", "username", other.Username);
        }

        private Squad SquadOf(Account a) => State.Squads.FirstOrDefault(s => s.Members.Contains(a));

        private Dictionary<string, object> SquadView(Account a)
        {
            var sq = SquadOf(a);
            var leaderSession = sq != null && sq.Leader != a ? SessionOf(sq.Leader) : null;
            return new Dictionary<string, object>
            {
                ["id"] = sq?.Id,
                ["you"] = a.Username,
                ["leader"] = sq?.Leader.Username,
                ["members"] = sq == null ? new List<object>() : sq.Members.Select(m => (object)new Dictionary<string, object>
                {
                    ["username"] = m.Username, ["leader"] = m == sq.Leader, ["online"] = Online(m), ["status"] = StatusOf(m),
                    ["classicMaps"] = m.Presence != null ? (object)Json.Bool(m.Presence, "classicMaps") : null,
                    ["classicPacks"] = List(m.Presence != null ? Json.Strs(m.Presence, "classicPacks") : Enumerable.Empty<string>())
                }).ToList(),
                ["invites"] = a.SquadInvites.Select(i => (object)new Dictionary<string, object> { ["from"] = i.From.Username, ["at"] = Json.Time(i.At) }).ToList(),
                // the leader's game, while this member is not in it yet
                ["follow"] = leaderSession != null && SessionOf(a) != leaderSession ? Follow(leaderSession) : null
            };
        }

        private object SquadAction(Request r, string action)
        {
            var a = r.Me;
            var sq = SquadOf(a);
            switch (action)
            {
                case "invite":
                {
                    var other = Other(r);
                    if (!a.Friends.Contains(other)) throw new ApiError(403, "you can only invite your friends");
                    if (sq != null && sq.Members.Contains(other)) throw new ApiError(409, other.Username + " is in your squad already");
                    if (sq != null && sq.Members.Count >= 5) throw new ApiError(409, "your squad is full");
                    other.SquadInvites.RemoveAll(i => i.From == a);
                    other.SquadInvites.Add(new GameInvite { From = a });
                    break;
                }
                case "accept":
                {
                    var other = Other(r);
                    var invite = a.SquadInvites.FirstOrDefault(i => i.From == other) ?? throw new ApiError(404, other.Username + " did not invite you");
                    a.SquadInvites.Remove(invite);
                    var target = SquadOf(other);
                    if (target == null)
                    {
                        target = new Squad { Id = "q" + State.NextId(), Leader = other };
                        target.Members.Add(other);
                        State.Squads.Add(target);
                    }
                    if (target.Members.Count >= 5) throw new ApiError(409, "this squad is full");
                    if (sq != null && sq != target) LeaveSquad(sq, a);
                    if (!target.Members.Contains(a)) target.Members.Add(a);
                    break;
                }
                case "decline":
                {
                    var other = Other(r);
                    if (a.SquadInvites.RemoveAll(i => i.From == other) == 0) throw new ApiError(404, other.Username + " did not invite you");
                    break;
                }
                case "leave":
                    if (sq == null) throw new ApiError(409, "you are not in a squad");
                    LeaveSquad(sq, a);
                    break;
                case "kick":
                {
                    var other = Other(r);
                    if (sq == null || sq.Leader != a) throw new ApiError(403, "only the squad leader can kick");
                    if (!sq.Members.Contains(other)) throw new ApiError(404, other.Username + " is not in your squad");
                    LeaveSquad(sq, other);
                    break;
                }
            }
            State.Changed();
            return Ok("squad", SquadView(a));
        }

        private void LeaveSquad(Squad sq, Account a)
        {
            sq.Members.Remove(a);
            if (sq.Members.Count <= 1) { State.Squads.Remove(sq); return; }
            if (sq.Leader == a) sq.Leader = sq.Members[0];
        }

        private object Servers(Request r)
        {
            var a = r.Me;
            Cleanup();
            var pings = a.Presence?.Obj("pings");
            var list = State.Sessions.Where(s => s.Public).Select(s =>
            {
                var d = SessionView(s);
                d["name"] = s.Host.Username + "'s game";
                d["region"] = "This machine";
                d["ping"] = pings != null && pings.ContainsKey(s.Relay) ? (object)Json.Long(pings, s.Relay) : null;
                return (object)d;
            }).ToList();
            return Ok("servers", list, "stats", new Dictionary<string, object>
            {
                ["online"] = (long)State.Accounts.Count(Online),
                ["playing"] = (long)State.Accounts.Count(InGame),
                ["games"] = (long)State.Sessions.Count,
                ["public"] = (long)list.Count
            });
        }

        private object JoinCheck(Request r)
        {
            var a = r.Me;
            var port = (int)Json.Long(r.Body, "port", -1);
            if (port <= 0) throw new ApiError(400, "the port is missing");
            Cleanup();
            var s = State.Sessions.FirstOrDefault(x => x.Port == port);
            string message = null;
            if (State.RefusedPorts.Contains(port)) message = "The host does not take new players.";
            else if (s != null && s.Phase == "match") message = "This game has already started.";
            else if (s != null && s.Players >= 5 && !s.Clients.Contains(a)) message = "This game is full.";
            else if (s != null && s.Build != null && a.Presence != null && Json.Str(a.Presence, "build") != null && Json.Str(a.Presence, "build") != s.Build)
                message = "This game runs another version of the revival.";
            return message == null ? Ok("session", SessionView(s)) : new Dictionary<string, object> { ["ok"] = false, ["message"] = message };
        }

        // Quick play: a near public game is joined, a far one offered; with none, a host order.
        private object HostPublic(Request r)
        {
            var a = r.Me;
            Cleanup();
            var role = Json.Str(r.Body, "role") ?? "any";
            var packs = Json.Bool(r.Body, "classic") ? Json.Strs(r.Body, "classicPacks").ToList() : new List<string>();
            var build = a.Presence != null ? Json.Str(a.Presence, "build") : null;
            var pings = a.Presence?.Obj("pings");
            var game = State.Sessions.Where(s => s.Public && s.Joinable && s.Host != a && !s.Clients.Contains(a)
                                                 && (build == null || s.Build == null || s.Build == build)
                                                 && (Maps.PackOf(s.Map) == null || packs.Contains(Maps.PackOf(s.Map))))
                .OrderByDescending(s => s.Players).FirstOrDefault();
            a.QpOffer = null;
            if (game != null)
            {
                long? ping = pings != null && pings.ContainsKey(game.Relay) ? Json.Long(pings, game.Relay) : (long?)null;
                if (ping == null || ping <= State.FarPingMs) return Ok("join", SessionView(game));
                a.QpOffer = new Dictionary<string, object>
                    { ["id"] = "qp-" + State.NextId(), ["ping"] = ping.Value, ["players"] = (long)game.Players, ["map"] = game.Map, ["session"] = game.Id };
                State.Changed();
                return Ok("offer", a.QpOffer);
            }
            return Ok("hostOrder", Order(a, role, packs));
        }

        private Dictionary<string, object> Order(Account a, string role, List<string> packs)
        {
            var maps = State.QuickPlayMaps.Concat(packs.Where(Maps.ClassicMaps.ContainsKey).SelectMany(p => Maps.ClassicMaps[p])).ToList();
            a.HostOrder = new Dictionary<string, object>
                { ["id"] = "ho-" + State.NextId(), ["map"] = maps[Dice.Next(maps.Count)], ["role"] = string.IsNullOrEmpty(role) ? "any" : role };
            a.HostOrderAt = DateTime.UtcNow;
            State.Changed();
            return a.HostOrder;
        }

        private object QuickPlayChoice(Request r)
        {
            var a = r.Me;
            var offer = Need(r, "offer");
            var choice = Json.Str(r.Body, "choice");
            State.QuickPlayChoices.Add(new Dictionary<string, object> { ["user"] = a.Username, ["offer"] = offer, ["choice"] = choice });
            if (a.QpOffer == null || Json.Str(a.QpOffer, "id") != offer) throw new ApiError(404, "this offer is gone");
            var session = State.Sessions.FirstOrDefault(s => s.Id == Json.Str(a.QpOffer, "session"));
            a.QpOffer = null;
            State.Changed();
            if (choice == "join" && session != null && session.Joinable) return Ok("join", SessionView(session));
            return Ok("hostOrder", Order(a, "any", a.Presence != null ? Json.Strs(a.Presence, "classicPacks").ToList() : new List<string>()));
        }
    }
}
