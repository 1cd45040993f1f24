// Part of the stand-in for the revival API: everything the stand-in knows, in memory. Tests
// read and set these fields; lock State.Sync around a change of several fields (every request
// is answered under that lock), then call Changed() so that long polls answer at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace EvreBex.StandIn
{
    public class Account
    {
        public string Id;
        public string Username;
        public string Password;                  // null: a Discord-only account
        public DateTime Created = DateTime.UtcNow;
        public string SteamId;                   // 17 digits: ProfileSync names the save by its last six
        public string Email, EmailPending, EmailCode;
        public string DiscordId, Discord;        // the linked Discord account, if any
        public string Deletion;                  // "pending" while a deletion is asked, else null
        public DateTime? DeletionAt;
        public DateTime? ProgressMaxedAt;
        public DateTime? UsernameNext;           // no rename before this
        public DateTime? BanUntil;               // banned while in the future
        public string BanReason;
        public string FriendCode;
        public Dictionary<string, object> TestChannel;   // {channel, code}: me's testChannel, else null
        public string Machine;                   // the last X-Revival-Machine header

        // friends
        public readonly HashSet<Account> Friends = new HashSet<Account>();
        public readonly HashSet<Account> Incoming = new HashSet<Account>();    // who asked this account
        public readonly List<GameInvite> Invites = new List<GameInvite>();     // game invites received
        public readonly List<GameInvite> SquadInvites = new List<GameInvite>();

        // presence: the last body of POST /revival/presence and when it came
        public Dictionary<string, object> Presence;
        public DateTime PresenceAt;
        public string Proof;                     // 32 hex: what SendAddressProof sends to the relay
        public string ProvenAddress;             // where the relay saw that proof from
        public DateTime? ProvenAt;

        // quick play and matches
        public Dictionary<string, object> HostOrder;     // {id, map, role}
        public DateTime HostOrderAt;
        public Dictionary<string, object> QpOffer;       // {id, ping, players, map, session}
        public Dictionary<string, object> ResumeOrder;   // as the launcher reads it; set by tests
        public Dictionary<string, object> HostLeftResult;    // GET hostleft's result until seen
        public Dictionary<string, object> HostWarning;       // GET hostleft/warning's warning until warned
        public int HostLeaves;                   // matches this account left while hosting
        public readonly List<Warning> Warnings = new List<Warning>();

        // the game's reports
        public string Watch;                     // the last revival-watch.txt
        public readonly List<Dictionary<string, object>> Tools = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Tampers = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Leaves = new List<Dictionary<string, object>>();

        // the profile: the server's copy of the save
        public byte[] Save;
        public bool SaveFresh;                   // made by the server (max progress): the local one must not win
        public long Coins = 500;
        public readonly List<DateTime> SavesAt = new List<DateTime>();
        public readonly HashSet<string> Redeemed = new HashSet<string>();

        // community
        public string Avatar, Banner;            // picture URLs, null for the default
        public double BannerX = 0.5, BannerY = 0.5;
        public string Flag;                      // a flag code such as "fr", shown in lobbies
        public int Level = 12;
        public string Rank = "Unranked";
        public string ProfilePresence = "online";    // or "invisible"
        public bool ShowActivity = true, PublicPage = true;
        public string Bio = "";
        public readonly List<Notification> Notifications = new List<Notification>();

        // Discord link: after a link was asked, the first me answers as before, the next as linked
        public int LinkPolls = -1;

        public bool Banned => BanUntil != null && BanUntil.Value > DateTime.UtcNow;
    }

    public class GameInvite
    {
        public Account From;
        public DateTime At = DateTime.UtcNow;
        public Dictionary<string, object> Session;   // the inviter's session when the invite was made
    }

    public class Warning
    {
        public long Id;
        public string Reason = "host left";
        public string Text;
        public DateTime At = DateTime.UtcNow;
        public bool Seen;
    }

    public class Notification
    {
        public long Id;
        public string Kind;
        public string Text;
        public string From;
        public DateTime At = DateTime.UtcNow;
        public bool Read;
    }

    // A hosted game. Made from a host's presence, by a test, or when a host order is followed.
    public class Session
    {
        public string Id;
        public Account Host;
        public string Address = "127.0.0.1";
        public int Port;
        public string Map = "BigFarm";
        public bool Dlc;                          // the map is on a classic pack
        public bool Public;
        public string Phase = "lobby";            // "lobby" or "match"
        public string Build;
        public string Channel = "public";
        public string Relay = "local";
        public bool Resume;
        public bool FromPresence;                 // made by presence: gone when the host stops hosting
        public DateTime Started = DateTime.UtcNow;
        public DateTime? MatchAt;
        public readonly List<Account> Clients = new List<Account>();
        public int Players => 1 + Clients.Count;
        public bool Joinable => Phase == "lobby" && Players < 5;
    }

    public class Squad
    {
        public string Id;
        public Account Leader;
        public readonly List<Account> Members = new List<Account>();   // the leader included
    }

    // The group lobby (community lobby/*): formed, maps picked, voted, started, playing.
    public class Lobby
    {
        public string Id;
        public Account Leader;
        public string Mode = "unranked";
        public string Phase = "open";             // open, vote, starting, playing
        public readonly List<Account> Members = new List<Account>();
        public readonly List<LobbyInvite> Invites = new List<LobbyInvite>();
        public readonly List<string> Picks = new List<string>();
        public readonly Dictionary<Account, string> Votes = new Dictionary<Account, string>();
        public string Map;
        public DateTime? StartedAt;
    }

    public class LobbyInvite
    {
        public Account From, To;
        public DateTime At = DateTime.UtcNow;
    }

    public class Ticket
    {
        public string Id;
        public Account Owner;
        public string Kind;                       // "bug", "cheat", "match"
        public long ReportId;
        public long MessageId;                    // a message's clip, else 0
        public long MaxSize = 8 * 1024 * 1024;
        public bool Used;
    }

    public class Clip
    {
        public string Id;
        public string Ticket;
        public string Kind;
        public long ReportId;
        public string ContentType;
        public byte[] Data;
    }

    public class Message
    {
        public long Id;
        public Account From;
        public string Text = "";
        public DateTime At = DateTime.UtcNow;
        public byte[] Logs;                       // a logs zip sent with this message
        public List<string> Images = new List<string>();
        public List<string> Clips = new List<string>();
        public bool Team;                         // a reply of the team
    }

    public class BugReport
    {
        public long Id;
        public Account Owner;
        public string Category, Description, Version, Ref, Tag;
        public string Status = "open";
        public string Label = "received";
        public byte[] Logs;
        public List<string> Images = new List<string>();
        public List<string> Clips = new List<string>();
        public readonly List<Message> Messages = new List<Message>();
        public DateTime At = DateTime.UtcNow;
        public long Updated;
    }

    public class CheatReport
    {
        public long Id;
        public Account Owner;
        public string Reported, Text, Reason, Version, Ref;
        public long ClipSize;
        public string Status = "open";
        public string Label = "received";
        public List<string> Images = new List<string>();
        public List<string> Clips = new List<string>();
        public readonly List<Message> Messages = new List<Message>();
        public DateTime At = DateTime.UtcNow;
        public long Updated;
    }

    public class RedeemCode
    {
        public long Coins;
        public List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();   // {kind, id, label}
        public int Uses = 1000;                   // how many accounts may still take it
    }

    public class StoredImage
    {
        public string Id;
        public Account Owner;
        public string Mime;
        public byte[] Data;
    }

    public class Suggestion
    {
        public long Id;
        public Account By;
        public string Title = "", Text = "";
        public List<string> Images = new List<string>();
        public DateTime At = DateTime.UtcNow;
        public readonly HashSet<Account> Votes = new HashSet<Account>();
    }

    public class ChatMessage
    {
        public long Id;
        public Account From, To;
        public string Text;
        public DateTime At = DateTime.UtcNow;
        public bool Read;
    }

    public class LfgPost
    {
        public long Id;
        public Account Owner;
        public string Mode = "unranked";
        public bool Killer;
        public int Survivors;
        public string Text = "";
        public bool Open = true;
        public DateTime At = DateTime.UtcNow;
        public readonly List<LfgAsk> Asks = new List<LfgAsk>();
    }

    public class LfgAsk
    {
        public Account From;
        public string Text = "";
        public string Status = "waiting";         // waiting, accepted, declined
        public DateTime At = DateTime.UtcNow;
    }

    public class ProofTicket
    {
        public string Id;
        public Account Owner;
        public string Build;
        public string Challenge;
        public bool Answered, Passed;
        public Dictionary<string, object> Answer;
        public Dictionary<string, object> Files;
    }

    public class DiscordSignIn
    {
        public string Id, Code;
        public int Polls;
        public bool Done;
    }

    public class RequestRecord
    {
        public DateTime At = DateTime.UtcNow;
        public string Method, Path, User, Body;
        public int Status;
    }

    public class State
    {
        // Every request is answered while holding this lock.
        public readonly object Sync = new object();

        public readonly List<Account> Accounts = new List<Account>();
        public readonly Dictionary<string, Account> Tokens = new Dictionary<string, Account>();

        // status
        public bool Maintenance;
        public string MaintenanceMessage = "EvreBex is under maintenance: back soon.";

        // updates
        public Channel Public;
        public readonly Dictionary<string, Channel> Betas = new Dictionary<string, Channel>(StringComparer.OrdinalIgnoreCase);
        public bool OfferLauncherUpdate;
        public string LauncherFile;               // the exe offered as the launcher update
        public string LauncherVersion = "1.0.1";

        // patch notes (GET /revival/patchnotes): newest first; per language when given
        public List<Dictionary<string, object>> PatchNotes = new List<Dictionary<string, object>>();
        public readonly Dictionary<string, List<Dictionary<string, object>>> PatchNotesByLang = new Dictionary<string, List<Dictionary<string, object>>>();
        public long PatchNotesStamp = Json.Stamp(DateTime.UtcNow);

        // accounts
        public bool EmailEnabled = true;
        public int RenameCooldownDays = 30;
        public readonly List<string> ForgotRequests = new List<string>();
        public readonly List<string> MailsSent = new List<string>();      // "to: text"

        // Discord: the Discord account that "accepts" a sign-in or a link
        public string DiscordUserId = "100000000000000001";
        public string DiscordUserName = "standin_discord";
        public readonly Dictionary<string, DiscordSignIn> DiscordSignIns = new Dictionary<string, DiscordSignIn>();
        // the pipe stand-in: the last activity (null when cleared), its handshake and its count
        public Dictionary<string, object> DiscordActivity;
        public bool DiscordActivitySet;
        public int DiscordActivityCount;
        public long DiscordActivityPid;
        public int DiscordConnections;            // launchers connected to the pipe now
        public Dictionary<string, object> DiscordHandshake;

        // social
        public readonly List<Session> Sessions = new List<Session>();
        public readonly List<Squad> Squads = new List<Squad>();
        public readonly List<Lobby> Lobbies = new List<Lobby>();
        public int WarningsMax = 3;
        public int LongPollSeconds = 25;
        public int PresenceTimeoutSeconds = 90;
        public int FarPingMs = 150;               // a public game over this is offered, not joined
        public string DefaultHostMap = "BigFarm";
        public readonly List<string> QuickPlayMaps = new List<string> { "BigFarm", "BigAbbey", "BigCircus", "SnowMain", "BigEgypt", "Kitchen", "GoldenMine" };
        public readonly List<Dictionary<string, object>> QuickPlayChoices = new List<Dictionary<string, object>>();
        public readonly HashSet<int> RefusedPorts = new HashSet<int>();   // join check says no
        public long BugsStamp = Json.Stamp(DateTime.UtcNow);

        // relays: the UDP echo's address, as me lists it
        public string RelayHost = "127.0.0.1";
        public int RelayPort;
        public int RelayProbes;                   // probes echoed

        // game
        public readonly Dictionary<string, RedeemCode> RedeemCodes = new Dictionary<string, RedeemCode>();
        public bool RefuseProfileSaves;
        public string RefuseAlert = "coins changed outside a match";
        public readonly Dictionary<string, ProofTicket> Proofs = new Dictionary<string, ProofTicket>();
        public readonly List<string> ProofWant = new List<string>();   // files asked after an answer
        public readonly Dictionary<string, string> ChannelTokens = new Dictionary<string, string>();
        public readonly List<Dictionary<string, object>> GameReports = new List<Dictionary<string, object>>();  // POST /revival/report
        public readonly List<Dictionary<string, object>> Matches = new List<Dictionary<string, object>>();      // POST /revival/match

        // reports and community
        public readonly List<BugReport> Bugs = new List<BugReport>();
        public readonly List<CheatReport> CheatReports = new List<CheatReport>();
        public readonly List<Dictionary<string, object>> MatchReports = new List<Dictionary<string, object>>();
        public readonly Dictionary<string, Ticket> Tickets = new Dictionary<string, Ticket>();
        public readonly List<Clip> Clips = new List<Clip>();
        public readonly Dictionary<string, StoredImage> Images = new Dictionary<string, StoredImage>();
        public readonly List<Suggestion> Suggestions = new List<Suggestion>();
        public readonly List<ChatMessage> Chat = new List<ChatMessage>();
        public readonly List<LfgPost> Lfg = new List<LfgPost>();

        // every request answered, oldest first (at most 5000)
        public readonly List<RequestRecord> Requests = new List<RequestRecord>();

        private long next = 1000;
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        public long NextId() { return Interlocked.Increment(ref next); }

        public static string RandomHex(int bytes)
        {
            var b = new byte[bytes];
            lock (Rng) Rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        public static string RandomDigits(int count)
        {
            var b = new byte[count];
            lock (Rng) Rng.GetBytes(b);
            return new string(b.Select(x => (char)('0' + x % 10)).ToArray());
        }

        // Wakes the long polls: call it after changing anything a friends view shows.
        public void Changed()
        {
            lock (Sync) Monitor.PulseAll(Sync);
        }

        public Account Find(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return null;
            lock (Sync) return Accounts.FirstOrDefault(a => string.Equals(a.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public Account CreateAccount(string username, string password = "password1")
        {
            lock (Sync)
            {
                if (Find(username) != null) throw new InvalidOperationException("taken: " + username);
                var a = new Account
                {
                    Id = "u" + NextId(),
                    Username = username,
                    Password = password,
                    SteamId = "7656119" + RandomDigits(10),
                    FriendCode = NewFriendCode(),
                    Proof = RandomHex(16)
                };
                Accounts.Add(a);
                return a;
            }
        }

        private string NewFriendCode()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            while (true)
            {
                var b = new byte[8];
                lock (Rng) Rng.GetBytes(b);
                var code = new string(b.Select(x => letters[x % letters.Length]).ToArray());
                code = code.Substring(0, 4) + "-" + code.Substring(4);
                if (!Accounts.Any(a => a.FriendCode == code)) return code;
            }
        }

        // A new session token for this account, as login gives one.
        public string TokenFor(string username)
        {
            lock (Sync)
            {
                var a = Find(username) ?? throw new KeyNotFoundException(username);
                var token = RandomHex(24);
                Tokens[token] = a;
                return token;
            }
        }

        public void Ban(string username, DateTime until, string reason)
        {
            lock (Sync)
            {
                var a = Find(username) ?? throw new KeyNotFoundException(username);
                a.BanUntil = until.ToUniversalTime();
                a.BanReason = reason ?? "";
            }
        }

        public void Unban(string username)
        {
            lock (Sync) { var a = Find(username); if (a != null) { a.BanUntil = null; a.BanReason = null; } }
        }

        public void MakeFriends(string a, string b)
        {
            lock (Sync)
            {
                var x = Find(a) ?? throw new KeyNotFoundException(a);
                var y = Find(b) ?? throw new KeyNotFoundException(b);
                x.Friends.Add(y); y.Friends.Add(x);
                x.Incoming.Remove(y); y.Incoming.Remove(x);
                Monitor.PulseAll(Sync);
            }
        }

        // The last presence an account sent, or null.
        public Dictionary<string, object> LastPresence(string username)
        {
            lock (Sync) { var a = Find(username); return a == null ? null : a.Presence; }
        }

        public Warning AddWarning(string username, string text, string reason = "host left")
        {
            lock (Sync)
            {
                var a = Find(username) ?? throw new KeyNotFoundException(username);
                var w = new Warning { Id = NextId(), Text = text, Reason = reason };
                a.Warnings.Add(w);
                Monitor.PulseAll(Sync);
                return w;
            }
        }

        // A hosted game, as a test puts one up.
        public Session AddSession(string host, int port, string map = null, bool isPublic = false, string phase = "lobby", string build = null)
        {
            lock (Sync)
            {
                var a = Find(host) ?? throw new KeyNotFoundException(host);
                Sessions.RemoveAll(s => s.Host == a);
                var s = new Session
                {
                    Id = "s" + NextId(), Host = a, Port = port, Map = map ?? DefaultHostMap, Public = isPublic, Phase = phase,
                    Build = build ?? Public?.Build
                };
                s.Dlc = Maps.PackOf(s.Map) != null;
                Sessions.Add(s);
                Monitor.PulseAll(Sync);
                return s;
            }
        }

        // A team reply on a bug report (or a player report when cheat is set).
        public void ReplyToReport(long id, string text, string label = "the team answered", bool cheat = false)
        {
            lock (Sync)
            {
                var msg = new Message { Id = NextId(), Text = text, Team = true };
                if (cheat)
                {
                    var r = CheatReports.FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("report " + id);
                    r.Messages.Add(msg); r.Label = label; r.Updated = BumpBugs();
                }
                else
                {
                    var r = Bugs.FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("report " + id);
                    r.Messages.Add(msg); r.Label = label; r.Updated = BumpBugs();
                }
                Monitor.PulseAll(Sync);
            }
        }

        // The bugs stamp of the friends view moves on: a report changed.
        public long BumpBugs()
        {
            var now = Json.Stamp(DateTime.UtcNow);
            BugsStamp = Math.Max(BugsStamp + 1, now);
            return BugsStamp;
        }

        // me's testChannel: the account gets the test version of that beta code.
        public void EnrollBeta(string username, string code = "standin-beta", string channel = "beta")
        {
            lock (Sync)
            {
                var a = Find(username) ?? throw new KeyNotFoundException(username);
                a.TestChannel = code == null ? null : new Dictionary<string, object> { ["channel"] = channel, ["code"] = code };
            }
        }

        public void SetPatchNotes(List<Dictionary<string, object>> notes)
        {
            lock (Sync)
            {
                PatchNotes = notes;
                PatchNotesStamp = Math.Max(PatchNotesStamp + 1, Json.Stamp(DateTime.UtcNow));
                Monitor.PulseAll(Sync);
            }
        }

        // What the host-left check answers next to this account.
        public void SetHostLeft(string username, string kind = "hostleft", long mmr = 12, long coins = 40, bool win = true,
                                string map = "BigFarm", long secs = 300, string host = "somebody")
        {
            lock (Sync)
            {
                var a = Find(username) ?? throw new KeyNotFoundException(username);
                a.HostLeftResult = new Dictionary<string, object>
                {
                    ["game"] = "g" + NextId(), ["kind"] = kind, ["mmr"] = mmr, ["coins"] = coins, ["win"] = win, ["map"] = map,
                    ["secs"] = secs, ["host"] = host, ["hostLeaves"] = 1L, ["rpNow"] = null,
                    ["players"] = new List<object> { new Dictionary<string, object> { ["name"] = a.Username, ["role"] = "survivor" } }
                };
            }
        }
    }
}
