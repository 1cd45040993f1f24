/*
 * Partial piece of the shell form that handles optional map packs, bug and player reports, and
 * community requests, pushing each result to the page through State and Toast. Pack installs go
 * through QueueDlc: requests are filtered, held in dlcQueue, then downloaded one at a time,
 * sharing the busy flag with the form's other long tasks. Report state is kept per lowercased
 * username through Seen and SetSeen, and stamps from each server check decide whether LoadReports
 * runs. Community, clip and image handlers answer a request id ("rid") with ok plus data or an
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvreBex {
internal partial class ShellForm : Form {
    // The DLC each classic map of this version belongs to; null when it's on no pack.
    private static string ClassicPackOf(string map) {
        // Exact map names are matched first, then bracketed tags in the name; with two tags the
        // first test wins, so "X (2021) (Day)" gives "2021", not "2022".
        if (string.IsNullOrEmpty(map)) return null;
        switch (map) {
            case "Abbey2021": case "House2021": case "Camp2021": return "2021";
            case "Farm": case "Castle": case "School": case "Swamp": case "House":
            case "MansionReborn": case "Village": return "2022";
            case "SchoolMerged": case "RebornNewMansion": return "2023";
            case "CampPreReborn": case "FarmPreReborn":
            case "FarmPreRebornDay": return "rb";
        }
        if (map.Contains("(Reborn Beta")) return "rb";
        if (map.Contains("(2021)")) return "2021";
        if (map.Contains("(Reborn)")) return "2023";
        if (map.Contains("(2022)") || map.Contains("(Day)") || map.Contains("(day)")) return "2022";
        return null;
    }

    /// <summary>
    /// Years come in fixed order and "rb" always last: with classic-2022 and reborn-beta on, the
    /// result is ["2022", "rb"].
    /// </summary>
    private List<string> ClassicPacks() {
        return new[] { "2021", "2022", "2023" }.Where(y => settings.DlcOn("classic-" + y))
            .Concat(settings.DlcOn("reborn-beta") ? new[] { "rb" } : new string[0]).ToList();
    }

    private async Task SetDlc(string id, bool on) {
        // An id absent from the manifest's "dlc" list is ignored, so the title lookup below always
        // finds its entry.
        if (updater?.Manifest == null || !Json.Objs(updater.Manifest, "dlc").Any(p => Json.Str(p, "id") == id)) return;
        if (on) { await QueueDlc(new List<string> { id }); return; }
        // Removing is refused while another task runs or the game is open; SendDlcState puts the
        // page's toggle back to the stored state.
        if (busy || playing || GameInstall.IsRunning()) {
            Toast("warn", "Not now", "Close the game and wait for the current task to finish."); SendDlcState(); return;
        }
        if (!GameInstall.IsGameRoot(settings.GameRoot)) { PickFolder(); SendDlcState(); return; }
        var title = Json.Str(Json.Objs(updater.Manifest, "dlc").First(p => Json.Str(p, "id") == id), "title");
        // The setting is switched off and saved before files are removed, so it stays off even
        // when RemoveDlc throws.
        settings.Dlc[id] = false;
        settings.Save();
        try {
            updater.RemoveDlc(settings.GameRoot, id);
            Toast("good", title + " removed", "You can install them again at any time.");
        } catch (Exception e) { Toast("bad", "Could not remove " + title, e.Message); }
        SendDlcState();
        // The update check runs again after any removal so the install is compared with the new
        // set of packs.
        await CheckUpdates(true);
    }

    // How far along the pack install is, and which packs wait after it.
    private void SendDlcQueue() {
        State(new Dictionary<string, object> { { "dlcQueue", new Dictionary<string, object> { { "current", dlcCurrent }, { "progress", dlcProgress }, { "next", dlcQueue.ToArray() } } } });
    }

    // Installs the given available packs one after another; any asked for while one runs
    // wait in the queue, shown under the bar.
    private async Task QueueDlc(List<string> ids) {
        if (updater?.Manifest == null || ids == null) return;
        var known = Json.Objs(updater.Manifest, "dlc").Select(p => Json.Str(p, "id")).ToList();
        // Drops unknown ids, the pack now downloading, ones already waiting and ones already on,
        // so a double click queues a pack once.
        ids = ids.Where(id => known.Contains(id) && id != dlcCurrent && !dlcQueue.Contains(id) && !settings.DlcOn(id)).ToList();
        // While a download runs, new ids only join the queue; the running loop below picks them
        // up.
        if (dlcCurrent != null) { dlcQueue.AddRange(ids); SendDlcQueue(); return; }
        if (ids.Count == 0) { SendDlcState(); return; }
        if (busy || playing || GameInstall.IsRunning()) {
            Toast("warn", "Not now", "Close the game and wait for the current task to finish."); SendDlcState(); return;
        }
        if (!GameInstall.IsGameRoot(settings.GameRoot)) { PickFolder(); SendDlcState(); return; }
        // From here the loop owns busy, dlcCurrent and dlcQueue until the finally block resets
        // them.
        dlcQueue.AddRange(ids);
        busy = true;
        try {
            while (dlcQueue.Count > 0) {
                var id = dlcQueue[0];
                dlcQueue.RemoveAt(0);
                var title = Json.Str(Json.Objs(updater.Manifest, "dlc").First(p => Json.Str(p, "id") == id), "title");
                dlcCurrent = id;
                // -1 marks progress as not yet known until the updater reports a fraction.
                dlcProgress = -1;
                // The pack is marked on and saved before its download starts.
                settings.Dlc[id] = true;
                settings.Save();
                SendDlcState();
                SendDlcQueue();
                Toast("info", "Downloading " + title, "You can follow the download in the Maps & DLC tab and under the PLAY button.");
                try {
                    // A separate Updater sharing the main manifest reports progress; the page is
                    // sent the queue at most every 400 ms, and BeginInvoke is used when the
                    // callback arrives off the UI thread.
                    var work = new Updater(settings, (text, f) => {
                        PlayButton("update", "DOWNLOADING", text, f, true, true);
                        dlcProgress = f;
                        if ((DateTime.UtcNow - dlcSentAt).TotalMilliseconds >= 400) { dlcSentAt = DateTime.UtcNow; if (InvokeRequired) BeginInvoke((Action)SendDlcQueue); else SendDlcQueue(); }
                    }) { Manifest = updater.Manifest };
                    // Only files whose PacksOf includes this pack are downloaded, not the whole
                    // update plan.
                    var files = (await work.Plan(settings.GameRoot, false)).Where(f => Updater.PacksOf(f).Contains(id)).ToList();
                    await UpdateAndClean(work, files);
                    Toast("good", title + " installed", "They are in the map list of Custom Game.");
                } catch (Exception e) {
                    Log.Write("dlc install failed (" + id + "): " + e.Message);
                    Toast("bad", title + ": download failed", e.Message, 9000);
                    // One failure empties the queue, so packs still waiting are not tried.
                    dlcQueue.Clear();
                }
            }
        } finally {
            // Runs on success or failure, leaving no pack shown as current and the queue empty.
            busy = false; dlcCurrent = null; dlcProgress = -1; dlcQueue.Clear();
            SendDlcQueue(); SendDlcState();
        }
        // With the pack files now on disk, a fresh update check reflects them.
        await CheckUpdates(true);
    }

    // The readable name of a map; maps not in the list lose "_Main" and their underscores.
    private static string MapName(string map) {
        // For a map not in MapNames, "Old_Farm_Main" becomes "Old Farm"; null becomes an empty
        // string.
        string n; return map != null && MapNames.TryGetValue(map, out n) ? n : (map ?? "").Replace("_Main", "").Replace('_', ' ').Trim();
    }

    private async Task SendBug(string category, string text, bool withLogs, List<string> images, string matchRef = null, string tag = null) {
        // The page always gets one "bugSent" reply; ok stays false unless the post succeeds.
        var done = new Dictionary<string, object> { { "type", "bugSent" }, { "ok", false } };
        try {
            // Logs are collected on a worker thread so the form stays responsive; without withLogs
            // none are sent.
            var logs = withLogs ? await Task.Run(() => BugReport.CollectLogs(settings.GameRoot)) : null;
            var clips = bugClips.Where(File.Exists).ToList();
            // Only clip sizes go with the report; the files follow through UploadClips using the
            // reply. Any tag other than "ai" is sent as null.
            var r = await api.PostBug(category, text, logs, clips.Select(c => new FileInfo(c).Length).ToList(), images, matchRef, tag == "ai" ? "ai" : null);
            var id = Json.Str(r, "id");
            Log.Write("bug report " + id + " sent (" + category + (tag == "ai" ? ", ai" : "") + (string.IsNullOrEmpty(matchRef) ? "" : ", match " + matchRef) + ", logs " + (logs != null ? logs.Length + " B" : "none")
                + (clips.Count > 0 ? ", " + clips.Count + " clip(s) to come" : "") + ")");
            done["ok"] = true; done["id"] = id; done["logs"] = logs != null;
            // Pending clips are cleared once the report is accepted, before their upload, so a
            // later report does not reuse them.
            bugClips.Clear();
            done["clips"] = await UploadClips(clips, r, "bug report " + id, "Your report #" + id + " was sent");
            // The toast here fires only when the server returned no id; with an id, the
            // confirmation text is handed to UploadClips.
            if (id == null) Toast("good", "Bug report sent", "Thanks! It reached the team" + (logs != null ? " with your logs." : "."), 7000);
        } catch (ApiException e) { Toast("bad", "Report not sent", e.Message, 8000); }
        catch (Exception e) { Log.Write("bug report failed: " + e.Message); Toast("bad", "Report not sent", "The server could not be reached. Try again later.", 8000); }
        State(done);
        // The report list reloads only when the bug view is open and the send succeeded.
        if (Json.Bool(done, "ok") && bugsOpen) await LoadReports(false);
    }

    // The stamp you last saw, per account: someone logging in on the same PC must not see, or
    // clear, what another account read. 0 for an account not seen yet.
    private long Seen(Dictionary<string, object> store) {
        object v;
        // Keys are the lowercased username, so "Bob" and "bob" share one stamp; with no user
        // logged in the result is 0.
        return settings.Username != null && store.TryGetValue(settings.Username.ToLowerInvariant(), out v) && v != null
            ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0;
    }
    private void SetSeen(Dictionary<string, object> store, long stamp) {
        // The stored stamp only moves forward: an older or equal stamp, or no user, changes
        // nothing and skips the save.
        if (settings.Username == null || Seen(store) >= stamp) return;
        store[settings.Username.ToLowerInvariant()] = stamp;
        settings.Save();
    }

    private static long? StampOf(Dictionary<string, object> d, string key) {
        object v;
        // Null when the dictionary, the key or its value is missing, letting callers tell "no
        // stamp" from 0.
        return d != null && d.TryGetValue(key, out v) && v != null ? (long?)Convert.ToInt64(v, CultureInfo.InvariantCulture) : null;
    }

    // On every server check: a patch-notes change reaches the page, so the tab reads the new entry
    // instead of waiting.
    private void CheckPatchNotes(Dictionary<string, object> f) {
        var stamp = StampOf(f, "patchnotes");
        if (stamp == null || stamp == patchNotesStamp) return;
        // The first stamp seen only sets the baseline; pushing notes happens on later changes.
        bool first = patchNotesStamp == null;
        patchNotesStamp = stamp;
        if (first) return;
        // The server-notes fetch time is set to its minimum before SendNotes runs.
        serverNotesAt = DateTime.MinValue;
        SendNotes();
    }

    // On every server check: a report stamp that is new or not yet seen reloads the reports.
    private void CheckBugs(Dictionary<string, object> f) {
        var stamp = StampOf(f, "bugs");
        // Skips only when the stamp was already fetched and both bug and player views have been
        // seen up to it. Example: bugs seen 100, cheats seen 120, fetched 100, stamp 100 skips;
        // stamp 110 reloads because it passes the lower seen value.
        if (stamp == null || (stamp <= Math.Min(Seen(settings.BugsSeen), Seen(settings.CheatsSeen)) && stamp == bugsFetched)) return;
        bugsFetched = stamp;
        LoadReports(true);
    }

    // Your reports from the server; with notify, a toast tells of those changed since you read them.
    private async Task LoadReports(bool notify) {
        var news = new List<string>();
        // Both requests start before either is awaited, so they run at the same time.
        var bugsTask = api.Bugs();
        var cheatsTask = api.CheatReports();
        news.AddRange(await ShowReports("bugs", bugsTask, settings.BugsSeen, bugsOpen, "Bug report"));
        news.AddRange(await ShowReports("cheats", cheatsTask, settings.CheatsSeen, cheatsOpen, "Player report"));
        if (notify && news.Count > 0) {
            // The toast button opens player reports when the first news line came from them,
            // otherwise bug reports.
            var view = new Dictionary<string, object> { { "label", news.Count == 1 ? "See it" : "See them" }, { "cmd", news[0].StartsWith("Player") ? "openCheats" : "openBugs" } };
            if (news.Count == 1) Toast("good", news[0], "", 12000, view);
            else Toast("good", news.Count + " of your reports have news", "See what the team did with them.", 12000, view);
            Log.Write("reports: " + string.Join(", ", news));
        }
    }

    private async Task<List<string>> ShowReports(string kind, Task<Dictionary<string, object>> fetch, Dictionary<string, object> seenStore, bool open, string title) {
        var news = new List<string>();
        try {
            var d = await fetch;
            long seen = Seen(seenStore);
            var all = Json.Objs(d, "reports").ToList();
            // Fresh means updated after the last seen stamp; a report with no "updated" counts as
            // 0 and is never fresh.
            var fresh = all.Where(r => (StampOf(r, "updated") ?? 0) > seen).ToList();
            object players;
            // The open view gets news 0 since it is being read now; "players" is passed on only
            // when the server sent it.
            State(new Dictionary<string, object> { { "type", kind }, { "reports", all.Cast<object>().ToList() }, { "seen", seen }, { "news", open ? 0 : fresh.Count }, { "players", d.TryGetValue("players", out players) ? players : null } });
            var stamp = StampOf(d, "stamp");
            // An open view, or an empty list, marks everything seen up to the server stamp, else
            // the last fetched bug stamp, else 0; otherwise the fresh reports become news lines.
            if (open || all.Count == 0) SetSeen(seenStore, stamp ?? bugsFetched ?? 0);
            else news.AddRange(fresh.Select(r => title + " #" + Json.Str(r, "id") + ": " + Json.Str(r, "label")));
        } catch (Exception e) {
            Log.Write(kind + ": " + e.Message);
            // Errors reach the page only when that view is open; otherwise they are just logged.
            // Server messages are shown as given, other failures get a fixed text.
            if (open) State(new Dictionary<string, object> { { "type", kind }, { "error", e is ApiException ? e.Message : "The server could not be reached." } });
        }
        return news;
    }

    // Follow-up details on one of your own reports, with the logs if asked for.
    private async Task SendBugMessage(long id, string text, bool withLogs = false, List<string> images = null) {
        try {
            var logs = withLogs ? await Task.Run(() => BugReport.CollectLogs(settings.GameRoot)) : null;
            // A missing log bundle does not stop the message: it goes without logs after this
            // warning.
            if (withLogs && logs == null) Toast("warn", "No logs found", "Your message goes without them: start the game once, then send them again.", 8000);
            var clips = msgClips.Where(File.Exists).ToList();
            var r = await api.BugMessage(id, (text ?? "").Trim(), logs, images, clips.Select(c => new FileInfo(c).Length).ToList());
            // Pending clips are cleared once the message is accepted; their files then upload
            // against the reply.
            msgClips.Clear();
            Log.Write("bug report " + id + ": details sent (logs " + (logs != null ? logs.Length + " B" : "none") + ", " + (images?.Count ?? 0) + " image(s), " + clips.Count + " clip(s))");
            await UploadClips(clips, r, "bug report " + id, "Your message was sent");
            Toast("good", "Sent", "Added to report #" + id + (logs != null ? " with your logs" : "") + ". The team will see it.", 5200);
            State(new Dictionary<string, object> { { "type", "bugMessageSent" }, { "id", id }, { "ok", true } });
            // Reloads both lists without toasts so the new message shows in the thread.
            await LoadReports(false);
        } catch (Exception e) {
            Toast("bad", "Not sent", e is ApiException ? e.Message : "The server could not be reached. Try again later.", 8000);
            State(new Dictionary<string, object> { { "type", "bugMessageSent" }, { "id", id }, { "ok", false } });
        }
    }

    // A follow-up message (with optional screenshots) on one of your own player reports.
    private async Task SendCheatMessage(long id, string text, List<string> images = null) {
        try {
            var clips = msgClips.Where(File.Exists).ToList();
            // Like SendBugMessage but with no log option; clip sizes go first and files follow via
            // UploadClips.
            var r = await api.CheatMessage(id, (text ?? "").Trim(), images, clips.Select(c => new FileInfo(c).Length).ToList());
            msgClips.Clear();
            await UploadClips(clips, r, "cheat report " + id, "Your message was sent");
            Toast("good", "Sent", "Added to player report #" + id + ". The team will see it.", 5200);
            State(new Dictionary<string, object> { { "type", "cheatMessageSent" }, { "id", id }, { "ok", true } });
            // A failure in the reload throws into the catch below, so the page can get a second,
            // failed reply after the ok one.
            await LoadReports(false);
        } catch (Exception e) {
            Toast("bad", "Not sent", e is ApiException ? e.Message : "The server could not be reached. Try again later.", 8000);
            State(new Dictionary<string, object> { { "type", "cheatMessageSent" }, { "id", id }, { "ok", false } });
        }
    }

    private void SetDx11(bool on) {
        // Saved right away and echoed to the page as "dx11" so the toggle shows the stored value.
        settings.DirectX11 = on;
        settings.Save();
        Log.Write("directx 11: " + (on ? "on" : "off"));
        State(new Dictionary<string, object> { { "dx11", on } });
    }

    // Tells the server why you left a match.
    private async Task ReportLeave(string reason, string role) {
        // Any reason outside these four is dropped without a request.
        if (!(new[] { "menu", "network", "closed", "crash" }).Contains(reason)) return;
        try {
            // Every role other than "host" is sent as "client"; a failed report is only logged,
            // never shown.
            await api.ReportLeave(reason, role == "host" ? "host" : "client");
            Log.Write("match left: " + reason + " (" + role + ")");
        } catch (Exception e) { Log.Write("match left report: " + e.Message); }
    }

    // True for any crash folder newer than `since`.
    private static bool CrashSince(DateTime since) {
        try {
            // since is compared with UTC write times, so callers must pass a UTC time; a missing
            // folder or a read error gives false.
            var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Propnight", "Saved", "Crashes"));
            return dir.Exists && dir.GetDirectories().Any(d => d.LastWriteTimeUtc >= since);
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    // True when the newest crash folder since `since` shows a D3D12 device error on the graphics card.
    private static bool GpuCrashSince(DateTime since) {
        try {
            var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Propnight", "Saved", "Crashes"));
            if (!dir.Exists) return false;
            // Only the newest crash folder is read, and only if written at or after since.
            var folder = dir.GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault();
            if (folder == null || folder.LastWriteTimeUtc < since) return false;
            var ctx = Path.Combine(folder.FullName, "CrashContext.runtime-xml");
            if (!File.Exists(ctx)) return false;
            var text = File.ReadAllText(ctx);
            // A device-removed, hung or GPU crash is logged even when the text has no "D3D12", but
            // true is returned only with both.
            bool gpu = text.Contains("DXGI_ERROR_DEVICE_REMOVED") || text.Contains("DXGI_ERROR_DEVICE_HUNG") || text.Contains("GPUCrash");
            if (gpu) Log.Write("game crash on the graphics card (DirectX 12): " + folder.Name);
            return gpu && text.Contains("D3D12");
        } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    private async Task ReportClipUpload(Dictionary<string, object> m) {
        var reply = new Dictionary<string, object> { { "type", "community" }, { "rid", Json.Str(m, "rid") } };
        try {
            // A missing or deleted clip becomes an ApiException so its message reaches the page as
            // given.
            if (reportClip == null || !File.Exists(reportClip)) throw new ApiException(400, "the clip is gone: pick it again");
            await api.UploadClip(Json.Str(m, "ticket"), reportClip, "/revival/match/report/clip");
            // The stored clip is forgotten only after a successful upload, so a failed send can be
            // retried with the same file.
            reportClip = null;
            reply["ok"] = true; reply["data"] = new Dictionary<string, object>();
        } catch (Exception e) {
            reply["ok"] = false;
            reply["error"] = e is ApiException ? e.Message : "The clip could not be sent. Try again later.";
            Log.Write("report clip: " + e.Message);
        }
        State(reply);
    }

    private async Task CommunityCall(Dictionary<string, object> m) {
        var path = Json.Str(m, "path") ?? "";
        bool post = Json.Bool(m, "post");
        var reply = new Dictionary<string, object> { { "type", "community" }, { "rid", Json.Str(m, "rid") } };
        try {
            // Paths not matching CommunityPath never reach the server and come back as "bad
            // request".
            if (!CommunityPath.IsMatch(path)) throw new ApiException(400, "bad request");
            // POST sends the message body, or an empty object when there is none; GET sends no
            // body.
            reply["data"] = await api.Call(post ? HttpMethod.Post : HttpMethod.Get, path, post ? Json.Obj(m, "body") ?? new Dictionary<string, object>() : null);
            reply["ok"] = true;
        } catch (Exception e) {
            reply["ok"] = false;
            reply["error"] = e is ApiException ? e.Message : "The server could not be reached. Try again later.";
            // Server errors are expected answers and are not logged; only connection-type failures
            // are.
            if (!(e is ApiException)) Log.Write("community: " + e.Message);
        }
        State(reply);
    }

    // Uploads your profile picture or banner, 8 MB max.
    private async Task ProfileImage(Dictionary<string, object> m) {
        var reply = new Dictionary<string, object> { { "type", "community" }, { "rid", Json.Str(m, "rid") } };
        try {
            // Any kind other than "banner" uploads as an avatar.
            var kind = Json.Str(m, "kind") == "banner" ? "banner" : "avatar";
            // Missing data decodes as an empty array; bad base64 throws FormatException, reported
            // as an unreadable image.
            var data = Convert.FromBase64String(Json.Str(m, "data") ?? "");
            // 8 << 20 is 8,388,608 bytes; one byte more is refused before any upload.
            if (data.Length > 8 << 20) throw new ApiException(413, "the image is over 8 MB");
            // Fraction reads "x" and "y" from the message and passes them with the image.
            reply["data"] = await api.UploadProfileImage(data, Json.Str(m, "mime"), kind, Fraction("x", m), Fraction("y", m));
            reply["ok"] = true;
        } catch (Exception e) {
            reply["ok"] = false;
            reply["error"] = e is ApiException ? e.Message : e is FormatException ? "this image could not be read" : "The server could not be reached. Try again later.";
        }
        State(reply);
    }

    // Uploads a suggestion picture, 5 MB max.
    private async Task CommunityImage(Dictionary<string, object> m) {
        var reply = new Dictionary<string, object> { { "type", "community" }, { "rid", Json.Str(m, "rid") } };
        try {
            var data = Convert.FromBase64String(Json.Str(m, "data") ?? "");
            // 5 << 20 is 5,242,880 bytes, the limit for suggestion pictures.
            if (data.Length > 5 << 20) throw new ApiException(413, "the image is over 5 MB");
            reply["data"] = await api.UploadSuggestionImage(data, Json.Str(m, "mime"));
            reply["ok"] = true;
        } catch (Exception e) {
            reply["ok"] = false;
            // Same error mapping as ProfileImage: server message, unreadable image, or a fixed
            // connection text.
            reply["error"] = e is ApiException ? e.Message : e is FormatException ? "this image could not be read" : "The server could not be reached. Try again later.";
        }
        State(reply);
    }
}
}
