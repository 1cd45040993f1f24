// Part of the stand-in for the revival API: bug reports (with their messages and logs zips,
// kept and served back by bug/logs), player reports with their messages, and the clip
// tickets and clip uploads of both and of the match report.
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvreBex.StandIn
{
    public partial class Server
    {
        private const long MaxClip = 8 * 1024 * 1024;

        private void Reports()
        {
            Post("/revival/bug", PostBug);
            Get("/revival/bugs", r =>
            {
                var a = r.Me;
                var mine = State.Bugs.Where(b => b.Owner == a).OrderByDescending(b => b.Id).ToList();
                return Ok("reports", mine.Select(b => (object)BugView(b)).ToList(), "stamp", BugsStampOf(a));
            });
            Get("/revival/bug/logs", r =>
            {
                var a = r.Me;
                long.TryParse(r.Q("id"), out var id);
                long.TryParse(r.Q("event"), out var ev);
                var b = State.Bugs.FirstOrDefault(x => x.Id == id && x.Owner == a) ?? throw new ApiError(404, "no such report");
                var logs = ev > 0 ? b.Messages.FirstOrDefault(m => m.Id == ev)?.Logs : b.Logs;
                if (logs == null) throw new ApiError(404, "no logs were sent with this");
                return Ok("zip", Convert.ToBase64String(logs), "size", (long)logs.Length);
            });
            Post("/revival/bug/message", r =>
            {
                var a = r.Me;
                var id = Json.Long(r.Body, "id", -1);
                var b = State.Bugs.FirstOrDefault(x => x.Id == id && x.Owner == a) ?? throw new ApiError(404, "no such report");
                var m = NewMessage(r, a);
                b.Messages.Add(m);
                b.Updated = State.BumpBugs();
                var tickets = Tickets(a, "bug", b.Id, Json.Longs(r.Body, "clipSizes"), m.Id);
                State.Changed();
                return Ok("id", m.Id, "tickets", tickets);
            });

            Post("/revival/cheat-report", PostCheat);
            Get("/revival/cheat-reports", r =>
            {
                var a = r.Me;
                var mine = State.CheatReports.Where(c => c.Owner == a).OrderByDescending(c => c.Id).ToList();
                return Ok("reports", mine.Select(c => (object)CheatView(c)).ToList(), "stamp", BugsStampOf(a),
                    "players", List(mine.Select(c => c.Reported).Distinct(StringComparer.OrdinalIgnoreCase)));
            });
            Post("/revival/cheat-report/message", r =>
            {
                var a = r.Me;
                var id = Json.Long(r.Body, "id", -1);
                var c = State.CheatReports.FirstOrDefault(x => x.Id == id && x.Owner == a) ?? throw new ApiError(404, "no such report");
                var m = NewMessage(r, a);
                c.Messages.Add(m);
                c.Updated = State.BumpBugs();
                var tickets = Tickets(a, "cheat", c.Id, Json.Longs(r.Body, "clipSizes"), m.Id);
                State.Changed();
                return Ok("id", m.Id, "tickets", tickets);
            });

            Post("/revival/cheat-report/clip", r => Upload(r, "cheat"));
            Post("/revival/report-clip", r => Upload(r, null));
            Post("/revival/match/report/clip", r => Upload(r, "match"));
        }

        private Message NewMessage(Request r, Account a)
        {
            var m = new Message { Id = State.NextId(), From = a, Text = (Json.Str(r.Body, "text") ?? "").Trim(), Images = Images(r.Body) };
            var logs = Json.Str(r.Body, "logs");
            if (logs != null)
            {
                try { m.Logs = Convert.FromBase64String(logs); }
                catch (FormatException) { throw new ApiError(400, "the logs are not base64"); }
            }
            if (m.Text.Length == 0 && m.Logs == null && m.Images.Count == 0 && !Json.Longs(r.Body, "clipSizes").Any())
                throw new ApiError(400, "the message is empty");
            if (m.Text.Length > 4000) throw new ApiError(400, "the message is over 4000 characters");
            return m;
        }

        private static List<string> Images(Dictionary<string, object> body)
        {
            var images = Json.Strs(body, "images").ToList();
            if (images.Count > 5) throw new ApiError(400, "5 images at most");
            return images;
        }

        // One upload ticket per announced clip, in order; a message's clips are listed on it.
        private List<object> Tickets(Account a, string kind, long reportId, IEnumerable<long> sizes, long messageId = 0)
        {
            var list = new List<object>();
            var all = sizes.ToList();
            if (all.Count > 3) throw new ApiError(400, "3 clips at most");
            foreach (var size in all)
            {
                if (size > MaxClip) throw new ApiError(413, "a clip is over 8 MB");
                var t = new Ticket { Id = "ct" + State.RandomHex(12), Owner = a, Kind = kind, ReportId = reportId, MessageId = messageId };
                State.Tickets[t.Id] = t;
                list.Add(t.Id);
            }
            return list;
        }

        private object PostBug(Request r)
        {
            var a = r.Me;
            var text = (Json.Str(r.Body, "description") ?? "").Trim();
            if (text.Length == 0) throw new ApiError(400, "describe the problem");
            var b = new BugReport
            {
                Id = State.NextId(), Owner = a, Category = Json.Str(r.Body, "category") ?? "other", Description = text,
                Version = Json.Str(r.Body, "version"), Ref = Json.Str(r.Body, "ref"), Tag = Json.Str(r.Body, "tag"),
                Images = Images(r.Body)
            };
            var logs = Json.Str(r.Body, "logs");
            if (logs != null)
            {
                try { b.Logs = Convert.FromBase64String(logs); }
                catch (FormatException) { throw new ApiError(400, "the logs are not base64"); }
            }
            var tickets = Tickets(a, "bug", b.Id, Json.Longs(r.Body, "clipSizes"));
            b.Updated = State.BumpBugs();
            State.Bugs.Add(b);
            State.Changed();
            return Ok("id", b.Id, "tickets", tickets);
        }

        private object PostCheat(Request r)
        {
            var a = r.Me;
            var reported = Need(r, "reported", "the player reported");
            if (string.Equals(reported, a.Username, StringComparison.OrdinalIgnoreCase)) throw new ApiError(400, "you cannot report yourself");
            var reason = Json.Str(r.Body, "reason") ?? "cheating";
            var clipSize = Json.Long(r.Body, "clipSize");
            if (clipSize <= 0 && (reason == "cheating" || reason == "glitching")) throw new ApiError(400, "add a clip that shows it");
            if (clipSize > MaxClip) throw new ApiError(413, "the clip is over 8 MB");
            var c = new CheatReport
            {
                Id = State.NextId(), Owner = a, Reported = reported, Text = (Json.Str(r.Body, "message") ?? "").Trim(), Reason = reason,
                ClipSize = clipSize, Version = Json.Str(r.Body, "version"), Ref = Json.Str(r.Body, "ref"), Images = Images(r.Body)
            };
            c.Updated = State.BumpBugs();
            State.CheatReports.Add(c);
            var answer = Ok("id", c.Id);
            if (clipSize > 0) answer["ticket"] = Tickets(a, "cheat", c.Id, new[] { clipSize })[0];
            State.Changed();
            return answer;
        }

        // A clip under its ticket; the answer's id is the report's.
        private object Upload(Request r, string kind)
        {
            var a = r.Me;
            var id = r.Q("ticket") ?? "";
            if (!State.Tickets.TryGetValue(id, out var t) || t.Owner != a || (kind != null && t.Kind != kind) || (kind == null && t.Kind == "match"))
                throw new ApiError(404, "unknown ticket");
            if (t.Used) throw new ApiError(409, "this ticket was used");
            if (r.Raw.Length == 0) throw new ApiError(400, "the clip is empty");
            if (r.Raw.Length > t.MaxSize) throw new ApiError(413, "the clip is over 8 MB");
            if (!(r.ContentType ?? "").StartsWith("video/")) throw new ApiError(415, "a clip is a video");
            t.Used = true;
            var clip = new Clip { Id = "clip" + State.NextId(), Ticket = t.Id, Kind = t.Kind, ReportId = t.ReportId, ContentType = r.ContentType, Data = r.Raw };
            State.Clips.Add(clip);
            if (t.Kind == "bug")
            {
                var b = State.Bugs.FirstOrDefault(x => x.Id == t.ReportId);
                if (b != null) { (b.Messages.FirstOrDefault(m => m.Id == t.MessageId)?.Clips ?? b.Clips).Add(clip.Id); b.Updated = State.BumpBugs(); }
            }
            else if (t.Kind == "cheat")
            {
                var c = State.CheatReports.FirstOrDefault(x => x.Id == t.ReportId);
                if (c != null) { (c.Messages.FirstOrDefault(m => m.Id == t.MessageId)?.Clips ?? c.Clips).Add(clip.Id); c.Updated = State.BumpBugs(); }
            }
            else
            {
                var m = State.MatchReports.FirstOrDefault(x => Json.Long(x, "id") == t.ReportId);
                if (m != null) m["clip"] = clip.Id;
            }
            return Ok("id", t.ReportId.ToString(), "clip", clip.Id, "size", (long)clip.Data.Length);
        }

        private Dictionary<string, object> MessageView(Message m) => new Dictionary<string, object>
        {
            ["id"] = m.Id, ["from"] = m.Team ? "team" : "you", ["text"] = m.Text, ["at"] = Json.Time(m.At),
            ["logs"] = m.Logs != null, ["images"] = List(m.Images), ["clips"] = List(m.Clips)
        };

        private Dictionary<string, object> BugView(BugReport b) => new Dictionary<string, object>
        {
            ["id"] = b.Id, ["label"] = b.Label, ["status"] = b.Status, ["category"] = b.Category, ["description"] = b.Description,
            ["version"] = b.Version, ["ref"] = b.Ref, ["at"] = Json.Time(b.At), ["updated"] = b.Updated, ["logs"] = b.Logs != null,
            ["images"] = List(b.Images), ["clips"] = List(b.Clips),
            ["messages"] = b.Messages.Select(m => (object)MessageView(m)).ToList()
        };

        private Dictionary<string, object> CheatView(CheatReport c) => new Dictionary<string, object>
        {
            ["id"] = c.Id, ["label"] = c.Label, ["status"] = c.Status, ["reported"] = c.Reported, ["reason"] = c.Reason, ["message"] = c.Text,
            ["version"] = c.Version, ["ref"] = c.Ref, ["at"] = Json.Time(c.At), ["updated"] = c.Updated, ["clipSize"] = c.ClipSize,
            ["images"] = List(c.Images), ["clips"] = List(c.Clips),
            ["messages"] = c.Messages.Select(m => (object)MessageView(m)).ToList()
        };
    }
}
