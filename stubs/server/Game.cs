// Part of the stand-in for the revival API: what the game and its start send. Profile saves
// (kept per account, refused while the state says so), the proof ticket with its random
// challenge and checked answer, the channel token, redeem codes, host left and its warning,
// watch, tool, tamper, leave, and the game's reports and matches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvreBex.StandIn
{
    public partial class Server
    {
        private void Game()
        {
            Get("/revival/profile", r =>
            {
                var a = r.Me;
                var answer = ProfileOf(a);
                answer["fresh"] = a.SaveFresh;
                // The final read before the game starts: the server's copy is in place now.
                if (r.Q("final") == "1") a.SaveFresh = false;
                return answer;
            });
            Post("/revival/profile", SaveProfile);

            Post("/revival/proof/ticket", r =>
            {
                var t = new ProofTicket { Id = "pt" + State.RandomHex(12), Owner = r.Me, Build = Json.Str(r.Body, "build") ?? "" };
                State.Proofs[t.Id] = t;
                return Ok("ticket", t.Id);
            });
            Post("/revival/proof/challenge", r =>
            {
                var t = Proof(r);
                t.Challenge = State.RandomHex(16);
                // The mod answers with {"answer": ProofAnswerOf(ticket)}: see README.md.
                return Ok("ticket", t.Id, "challenge", t.Challenge, "build", t.Build);
            });
            Post("/revival/proof/answer", r =>
            {
                var t = Proof(r);
                if (t.Challenge == null) throw new ApiError(409, "no challenge was asked for this ticket");
                t.Answered = true;
                t.Answer = Json.Copy(r.Body);
                t.Passed = Json.Str(r.Body, "answer") == ProofAnswerOf(t);
                if (!t.Passed) throw new ApiError(400, "the answer does not match the challenge");
                return Ok("want", List(State.ProofWant));
            });
            Post("/revival/proof/content", r =>
            {
                var t = Proof(r);
                t.Files = r.Body.Obj("files") ?? new Dictionary<string, object>();
                return Ok("files", (long)t.Files.Count);
            });
            Post("/revival/channel/token", r =>
            {
                var code = (Json.Str(r.Body, "code") ?? "").Trim();
                if (!State.Betas.ContainsKey(code) && !State.Accounts.Any(x => Json.Str(x.TestChannel, "code") == code))
                    throw new ApiError(404, "this code opens no channel");
                var token = "ct" + State.RandomHex(16);
                State.ChannelTokens[token] = code;
                return Ok("token", token, "channel", code);
            });

            Post("/revival/redeem", Redeem);

            Get("/revival/hostleft", r => Ok("result", r.Me.HostLeftResult));
            Post("/revival/hostleft/seen", r =>
            {
                var a = r.Me;
                if (a.HostLeftResult != null && Json.Str(a.HostLeftResult, "game") == Json.Str(r.Body, "game")) a.HostLeftResult = null;
                return Ok();
            });
            Get("/revival/hostleft/warning", r => Ok("warning", r.Me.HostWarning));
            Post("/revival/hostleft/warned", r =>
            {
                var a = r.Me;
                if (a.HostWarning != null && Json.Str(a.HostWarning, "game") == Json.Str(r.Body, "game")) a.HostWarning = null;
                return Ok();
            });

            Post("/revival/watch", r =>
            {
                var watch = Json.Str(r.Body, "watch");
                if (string.IsNullOrEmpty(watch)) throw new ApiError(400, "watch is missing");
                r.Me.Watch = watch;
                return Ok();
            });
            Post("/revival/tool", r => { r.Me.Tools.Add(Stamped(r.Body)); return Ok(); });
            Post("/revival/tamper", r => { r.Me.Tampers.Add(Stamped(r.Body)); return Ok(); });
            Post("/revival/leave", r =>
            {
                var reason = Json.Str(r.Body, "reason");
                if (!new[] { "menu", "network", "closed", "crash" }.Contains(reason)) throw new ApiError(400, "unknown reason");
                r.Me.Leaves.Add(Stamped(r.Body));
                return Ok();
            });

            // The game's records: a record the server cannot read is refused with 400.
            Post("/revival/report", r =>
            {
                if (Json.Str(r.Body, "reported") == null) throw new ApiError(400, "a report names the player reported");
                var rec = Stamped(r.Body); rec["by"] = r.Me.Username;
                State.GameReports.Add(rec);
                return Ok("id", State.NextId());
            });
            Post("/revival/match", r =>
            {
                if (Json.Str(r.Body, "map") == null) throw new ApiError(400, "a match names its map");
                var rec = Stamped(r.Body); rec["by"] = r.Me.Username;
                State.Matches.Add(rec);
                return Ok("id", State.NextId());
            });
        }

        private static Dictionary<string, object> Stamped(Dictionary<string, object> body)
        {
            var d = Json.Copy(body) ?? new Dictionary<string, object>();
            d["receivedAt"] = Json.Time(DateTime.UtcNow);
            return d;
        }

        private ProofTicket Proof(Request r)
        {
            var id = Json.Str(r.Body, "ticket") ?? "";
            if (!State.Proofs.TryGetValue(id, out var t) || t.Owner != r.Me) throw new ApiError(404, "unknown ticket");
            return t;
        }

        // What the mod must answer to a challenge.
        public static string ProofAnswerOf(ProofTicket t) => Sha256(Encoding.UTF8.GetBytes((t.Challenge ?? "") + (t.Build ?? "")));

        private bool RecentGame(Account a)
            => a.Presence != null && Json.Bool(a.Presence, "game") && DateTime.UtcNow - a.PresenceAt < TimeSpan.FromMinutes(10);

        private Dictionary<string, object> ProfileOf(Account a)
            => new Dictionary<string, object>
            {
                ["ok"] = true,
                ["save"] = a.Save == null ? null : Convert.ToBase64String(a.Save),
                ["coins"] = a.Coins,
                ["recentGame"] = RecentGame(a),
                ["level"] = (long)a.Level
            };

        private object SaveProfile(Request r)
        {
            var a = r.Me;
            byte[] save;
            try { save = Convert.FromBase64String(Json.Str(r.Body, "save") ?? ""); }
            catch (FormatException) { throw new ApiError(400, "the save is not base64"); }
            if (save.Length == 0) throw new ApiError(400, "the save is empty");
            var answer = ProfileOf(a);
            if (State.RefuseProfileSaves)
            {
                // Refused: the answer carries the server's copy, which the launcher puts back.
                if (a.Save == null) a.Save = StandInSave(a, "server");
                answer["accepted"] = false;
                answer["alerts"] = new List<object> { State.RefuseAlert };
                answer["save"] = Convert.ToBase64String(a.Save);
                return answer;
            }
            a.Save = save;
            a.SaveFresh = false;
            a.SavesAt.Add(DateTime.UtcNow);
            answer["accepted"] = true;
            answer["alerts"] = new List<object>();
            answer["save"] = Convert.ToBase64String(a.Save);
            return answer;
        }

        // A save the server makes itself (max progress, or a refusal with no copy yet).
        private static byte[] StandInSave(Account a, string kind)
            => Encoding.UTF8.GetBytes("GVAS stand-in save of " + a.Username + " (" + kind + "), level " + a.Level + ", coins " + a.Coins + "\n");

        private object Redeem(Request r)
        {
            var a = r.Me;
            var code = new string((Json.Str(r.Body, "code") ?? "").Where(char.IsDigit).ToArray());
            if (!State.RedeemCodes.TryGetValue(code, out var c) || c.Uses <= 0)
                return new Dictionary<string, object> { ["ok"] = false, ["message"] = "This code does not work." };
            if (!a.Redeemed.Add(code))
                return new Dictionary<string, object> { ["ok"] = false, ["message"] = "You already used this code." };
            c.Uses--;
            a.Coins += c.Coins;
            return Ok("coins", c.Coins, "items", List(c.Items), "balance", a.Coins);
        }
    }
}
