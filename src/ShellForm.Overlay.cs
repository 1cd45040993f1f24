/*
 * Handles the launcher's clips, reports, friend actions and in-game overlay. Video clips are
 * picked for bug, message, cheat and report forms, then held in the bugClips and msgClips lists or
 * the reportClip and cheatClip fields, and their names & sizes go to the page through State. Clips
 * are uploaded to the tickets the server returns, and a bug report's zipped logs are unpacked into
 * readable tails. Friend & squad actions end in a friends refresh. The overlay's web view gets one
 * dictionary built from lastFriendsView, the mod's state file and the match log in the game
 * folder, and its commands mostly end with overlay.Push(true).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvreBex
{
    internal partial class ShellForm : Form
    {
        // The one picker of a clip: a cheat report's, a report's, or the clips of a bug report or a message; its name & its size go to the page
        private void PickClip(string kind)
        {
            // Bug reports and messages keep a list of clips; any other kind has a null bag and
            // takes the single-clip path below.
            List<string> bag = kind == "bug" ? bugClips : kind == "msg" ? msgClips : null;
            // Only the list kinds are capped here; a single-clip kind just replaces its field.
            if (bag != null && bag.Count >= 3) { Toast("warn", "3 clips at most", "Remove one to add another.", 5200); return; }
            // Multi-select is offered only when there is a list to fill.
            var dlg = new OpenFileDialog
            {
                Title = bag != null ? "Choose video clips (8 MB each at most)" : "Choose a video clip (8 MB at most)",
                Filter = "Videos|*.mp4;*.mov;*.webm;*.mkv;*.avi|All files|*.*",
                Multiselect = bag != null,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
            };
            // The dialog is disposed once the choice has been read.
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (bag != null)
                {
                    // Too big ones are left out — before the empty slots are filled, so they never eat them
                    var big = dlg.FileNames.Where(f => new FileInfo(f).Length > MaxClip).ToList();
                    // Files already in the list are dropped, so picking the same clip twice does
                    // not add it twice.
                    var small = dlg.FileNames.Except(big).Where(f => !bag.Contains(f)).ToList();
                    // Only the free slots are filled: with one clip held and four small ones
                    // picked, two are taken and the other two are dropped.
                    var left = small.Take(3 - bag.Count).ToList();
                    bag.AddRange(left);
                    // When some clips are too large, only that toast shows, even if the slot cap
                    // also cut some off.
                    if (big.Count > 0) Toast("warn", big.Count == 1 ? "Clip too large" : "Clips too large", string.Join(", ", big.Select(Path.GetFileName)) +
                        ": 8 MB at most. Cut it to the moment that shows the " + (kind == "bug" ? "problem" : "cheat") + ", or lower its quality.", 9000);
                    else if (left.Count < small.Count) Toast("warn", "3 clips at most", "Only the first ones were added.", 5200);
                    // The whole list is resent, with the type "bugClips" or "msgClips", so the
                    // page redraws it from scratch.
                    SendClips(bag, kind + "Clips");
                    return;
                }
                // Single-clip path: a report's or a cheat report's one clip.
                long size = new FileInfo(dlg.FileName).Length;
                if (size > MaxClip)
                {
                    // Bytes are turned into MB by dividing by 1048576, so a 9,961,472-byte file
                    // shows as "9.5 MB".
                    Toast("warn", "Clip too large", string.Format("It is {0:0.0} MB: 8 MB at most. Cut it to the moment that shows the {1}, or lower its quality.", size / 1048576.0, kind == "bug" ? "problem" : "cheat"), 9000);
                    return;
                }
                // Any kind other than "report" lands in cheatClip.
                if (kind == "report") reportClip = dlg.FileName; else cheatClip = dlg.FileName;
                // The page gets "reportClip" or "cheatClip" with the file's name and its size in
                // bytes.
                State(new Dictionary<string, object> { { "type", kind + "Clip" }, { "name", Path.GetFileName(dlg.FileName) }, { "size", size } });
            }
        }

        /// <summary>
        /// A clip whose file has gone from disk is still listed, with size 0.
        /// </summary>
        private void SendClips(List<string> list, string type)
        {
            State(new Dictionary<string, object> { { "type", type }, { "clips",
                list.Select(f => (object)new Dictionary<string, object> { { "name", Path.GetFileName(f) }, { "size", File.Exists(f) ? new FileInfo(f).Length : 0 } }).ToList() } });
        }

        /// <summary>
        /// With an index "i" in range, only that clip is removed (i = 1 of three removes the
        /// second); an out-of-range index changes nothing, and a missing or null "i" clears the
        /// list.
        /// </summary>
        private void RemoveClip(List<string> list, Dictionary<string, object> m, string type)
        {
            object o;
            if (m.TryGetValue("i", out o) && o != null) { int i = Convert.ToInt32(o, CultureInfo.InvariantCulture); if (i >= 0 && i < list.Count) list.RemoveAt(i); }
            else list.Clear();
            SendClips(list, type);
        }

        // Every clip the server took a ticket for is sent to that ticket's address
        private async Task<int> UploadClips(List<string> clips, Dictionary<string, object> sent, string what, string sentText)
        {
            // Tickets are paired with clips by position: tickets[i] receives clips[i].
            List<string> tickets = Json.Strs(sent, "tickets").ToList();
            int ok = 0; string error = null;
            for (int i = 0; i < clips.Count; i++)
            {
                try
                {
                    // A clip with no ticket of its own is failed here, so it is logged and counted
                    // like any other failed upload.
                    if (i >= tickets.Count) throw new ApiException(503, "the server did not take it");
                    await api.UploadClip(tickets[i], clips[i], "/revival/report-clip");
                    ok++;
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("{0}: clip {1} failed: {2}", what, i + 1, ex.Message));
                    // Only the last failure's message is kept; a later failure that is not an
                    // ApiException resets it to null, and the toast then falls back to the general
                    // advice.
                    error = ex is ApiException ? ex.Message : null;
                }
            }
            // The tally is logged only when there were clips at all.
            if (clips.Count > 0) Log.Write(string.Format("{0}: {1}/{2} clip(s) sent", what, ok, clips.Count));
            // Any shortfall is toasted: with 1 of 3 sent, the text reads sentText + ", but only 1
            // of its 3 clips".
            if (ok < clips.Count)
                Toast("warn", ok == 0 && clips.Count == 1 ? "Clip not sent" : "Clips not all sent",
                    sentText + ", but " + (ok == 0 ? (clips.Count == 1 ? "not its clip" : "not its clips") : string.Format("only {0} of its {1} clips", ok, clips.Count)) +
                    (error != null ? " (" + error + ")." : ". Try a smaller clip, or send it to the support team on Discord."), 10000);
            // Returns how many clips were sent, from 0 to clips.Count.
            return ok;
        }

        // A player report: cheating & glitching need a clip, which goes to the ticket the server gives for it
        private async Task<bool> SendCheat(string reported, string text, List<string> images, string matchRef = null, string reason = "cheating")
        {
            // The page is always told the outcome; "ok" stays false unless every step below
            // succeeds.
            var done = new Dictionary<string, object> { { "type", "cheatSent" }, { "ok", false } };
            try
            {
                // A clip whose file has vanished is treated as no clip.
                string clip = cheatClip != null && File.Exists(cheatClip) ? cheatClip : null;
                // Only cheating and glitching require a clip. The failure is an ApiException so
                // its text reaches the toast, through Capital, as "Add a clip that shows it."
                if (clip == null && (reason == "cheating" || reason == "glitching")) throw new ApiException(400, "add a clip that shows it");
                // With no clip, the size sent with the report is 0.
                long size = clip != null ? new FileInfo(clip).Length : 0L;
                if (size > MaxClip) throw new ApiException(413, "the clip is over 8 MB");
                var posted = await api.PostCheatReport((reported ?? "").Trim(), (text ?? "").Trim(), size, images, matchRef, reason);
                // With a clip, the id shown is the one UploadClip returns for the report's ticket;
                // without one, it is the report's own "id".
                string id = clip != null ? await api.UploadClip(Json.Str(posted, "ticket"), clip, "/revival/cheat-report/clip") : Json.Str(posted, "id");
                done["ok"] = true; done["id"] = id; done["clip"] = clip != null;
                // The clip is forgotten only after a successful send, so a failed one stays picked
                // for another try.
                cheatClip = null;
                Log.Write("player report " + id + " sent (" + reason + (clip != null ? string.Format(", {0} B clip", size) : "") + ")");
            }
            catch (ApiException ex) { Toast("bad", "Report not sent", Capital(ex.Message) + ".", 9000); }
            catch (Exception ex)
            {
                Log.Write("cheat report failed: " + ex.Message);
                Toast("bad", "Report not sent", "The server could not be reached. Try again later.", 8000);
            }
            State(done);
            // The reports list is reloaded only after a successful send.
            if (Json.Bool(done, "ok")) await LoadReports(false);
            return Json.Bool(done, "ok");
        }

        // A bug report's logs, unpacked for viewing
        private async Task ViewLogs(long id, long eventId)
        {
            // The id and event go back with the files, so the page can tell which logs these are.
            var view = new Dictionary<string, object> { { "type", "logsView" }, { "id", id }, { "event", eventId } };
            try
            {
                // A missing "zip" becomes an empty string; an empty or bad payload fails in the
                // catch and shows the error text.
                string b64 = Json.Str(await api.BugLogs(id, eventId), "zip") ?? "";
                var files = new List<object>();
                using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(b64)), ZipArchiveMode.Read))
                    foreach (var e in zip.Entries)
                    {
                        // Only files are listed; folder entries have no content of their own.
                        if (e.FullName.EndsWith("/")) continue;   // a folder's own entry
                        string text = null;
                        string ext = Path.GetExtension(e.Name).ToLowerInvariant();
                        // Dump files and entries of 64 MB or more (64 << 20 = 67,108,864 bytes)
                        // are listed with no text.
                        if (ext != ".dmp" && e.Length < 64L << 20)
                        {
                            using (var s = e.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); byte[] bytes = m.ToArray();
                                // The end of a log, as text — unless it holds NULs
                                int from = Math.Max(0, bytes.Length - 300 * 1024);
                                // Only the first 4096 bytes of that tail are searched for a NUL,
                                // and Math.Min keeps the count inside a shorter tail; a NUL found
                                // there leaves text null, marking the file as binary.
                                if (Array.IndexOf(bytes, (byte)0, from, Math.Min(4096, bytes.Length - from)) < 0)
                                    text = (from > 0 ? "… (the start is cut: the last 300 KB)\n" : "") + Encoding.UTF8.GetString(bytes, from, bytes.Length - from); }
                        }
                        // FullName keeps the folder path, so files of the same name in different
                        // folders stay apart.
                        files.Add(new Dictionary<string, object> { { "name", e.FullName }, { "size", e.Length }, { "text", text } });
                    }
                view["files"] = files;
            }
            catch (Exception ex) { Log.Write(string.Format("bug report {0}: logs view failed: {1}", id, ex.Message)); view["error"] = ex is ApiException ? Capital(ex.Message) + "." : "The logs could not be read."; }
            // The view is sent on success and on failure alike; on failure it carries "error"
            // instead of "files".
            State(view);
        }

        /// <summary>
        /// Null or empty strings are returned unchanged; "the clip is over 8 MB" becomes "The clip
        /// is over 8 MB".
        /// </summary>
        private static string Capital(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>
        /// Request, copyCode and declineAll run first; then "squad…" actions are handed on; then
        /// accept, decline, remove and invite go to the friend API. Every path ends in a friends
        /// refresh, except copyCode, a blank request code and a dropped action.
        /// </summary>
        private async Task FriendAction(string action, string username, string code = null)
        {
            try
            {
                if (action == "request")
                {
                    // A blank code returns before the refresh below.
                    if (string.IsNullOrWhiteSpace(code)) return;
                    var r = await api.FriendRequest(code.Trim());
                    // A "friends" status means the request made the friendship at once, so the
                    // title says so.
                    Toast("good", Json.Str(r, "status") == "friends" ? "You are now friends" : "Friend request sent", Json.Str(r, "username") ?? "");
                }
                else if (action == "copyCode")
                {
                    string own = Json.Str(await api.Friends(), "code");
                    if (string.IsNullOrEmpty(own)) return;
                    Clipboard.SetText(own);
                    Toast("good", "Friend code copied", "Paste it to a friend: it is not shown on screen.");
                    return;   // no refresh needed: the code is not in the lists
                }
                else if (action == "declineAll")
                {
                    await api.FriendsPost("decline-all");
                    Toast("good", "Requests declined", "Every pending friend request was declined.");
                }
            }
            catch (ApiException ex) { Toast("bad", "Friends", ex.Message); }
            // The refresh runs even when the request failed, so the lists match the server.
            if (action == "request" || action == "declineAll") { await RefreshFriends(); return; }
            // The rest of the name, lower-cased, is the squad action: "squadKick" becomes "kick".
            if (action != null && action.StartsWith("squad")) { await SquadAction(action.Substring("squad".Length).ToLowerInvariant(), username); return; }
            // Any other action, or a blank username, is dropped without a call or a refresh.
            if (!new[] { "accept", "decline", "remove", "invite" }.Contains(action) || string.IsNullOrWhiteSpace(username)) return;
            try
            {
                await api.Friend(action, username.Trim());
                if (action == "accept") Toast("good", "You are now friends", username);
                else if (action == "invite") Toast("good", "Invite sent", username + " can join your game from the launcher.");
            }
            catch (ApiException ex) { Toast("bad", action == "invite" ? "Could not invite" : "Friends", ex.Message); }
            // The lists are refreshed after success and failure alike.
            await RefreshFriends();
        }

        private static bool IsIPv4(string s)
        {
            return s != null && Regex.IsMatch(s, @"^\d{1,3}(\.\d{1,3}){3}$");
        }

        // Joining his game, from the overlay: his address, as the friend row gave it
        private async Task JoinFriendByName(string name)
        {
            // Names are compared after Clean and without regard to case.
            var fr = overlayFriends.FirstOrDefault(x => string.Equals(Clean(Json.Str(x, "username")), Clean(name), StringComparison.OrdinalIgnoreCase));
            var session = fr == null ? null : Json.Obj(fr, "session");
            // No session means they are not in a game; a session that is not joinable means it is
            // full or in a match.
            if (session == null || !Json.Bool(session, "joinable")) { Toast("warn", "Can't join " + Clean(name),
                session == null ? "They are not in a game." : "Their game is full or in a match.", 5200); return; }
            // The port is kept so that OverlayJoining can tell when the player's own session has
            // reached it.
            overlayJoinPort = (int)Json.Long(session, "port");
            Log.Write("overlay: joining " + Clean(name));
            await JoinFriend((int)Json.Long(session, "port"), Clean(name), Json.Bool(session, "dlc"), MapName(Json.Str(session, "map")), Json.Str(session, "host"));
        }

        // The folder the overlay talks through: the game's own, else — the game not found yet — the launcher's data folder
        private string OverlayWin64()
        {
            // Both the overlay's command file and its state file are looked for in this folder.
            return GameInstall.IsGameRoot(settings.GameRoot) ? GameInstall.Win64(settings.GameRoot) : Config.DataDir;
        }

        // Whether a match is on, as the game's presence says
        private bool GameInMatch()
        {
            if (!GameInstall.IsGameRoot(settings.GameRoot)) return false;
            string match;
            // Only a presence value of exactly "1" counts as a match.
            return GameInstall.Presence(settings.GameRoot).TryGetValue("match", out match) && match == "1";
        }

        // While the overlay is up over a running game, invites go to it instead of the game's
        // command file.
        private bool OverlayTakesInvites() { return overlay != null && overlay.GameStart != null && GameInstall.IsRunning(); }

        // Friends who came online since the last view are told of in the overlay; the first view
        // only records who is online.
        private HashSet<string> overlayOnline;
        /// <summary>
        /// The set is replaced on every view, even with notices off, so turning them on later does
        /// not announce everyone already online.
        /// </summary>
        private void OverlayFriendsSeen(Dictionary<string, object> view)
        {
            // A friend with no status counts as offline.
            var online = new HashSet<string>(Json.Objs(view, "friends")
                .Where(f => (Json.Str(f, "status") ?? "offline") != "offline").Select(f => Clean(Json.Str(f, "username"))));
            var before = overlayOnline;
            overlayOnline = online;
            // The first view, with no earlier set, only records who is online.
            if (before == null || !settings.OverlayNotifyOnline || !OverlayTakesInvites()) return;
            // Only names new since the last view are announced: from {a} to {a, b}, only b is told
            // of. A friend who goes offline and comes back is announced again.
            foreach (var name in online.Except(before)) overlay.Notify(name, "is online", null, false, 5, null, null);
        }

        // The overlay page's commands.
        private async Task OverlayCommand(Dictionary<string, object> m)
        {
            // Every failure is logged and swallowed, so a page command never throws.
            try
            {
                // The key is only used by joinInvite.
                var key = Json.Str(m, "key") ?? "";
                switch (Json.Str(m, "cmd"))
                {
                    // "ready" does nothing itself; the Push below sends the first state.
                    case "ready":
                        break;
                    case "join":
                        await JoinFriendByName(Json.Str(m, "name"));
                        break;
                    case "invite":
                        var name = Clean(Json.Str(m, "name"));
                        // The time is kept so OverlayState lists the name under "invited" for
                        // three seconds.
                        overlayInvited[name] = DateTime.UtcNow;
                        await FriendAction("invite", name);
                        break;
                    case "squad":
                        await SquadAction(Json.Str(m, "action"), Json.Str(m, "name"));
                        break;
                    case "joinInvite":
                        // An unknown key joins nothing, but the state is still pushed.
                        if (!overlayInvites.TryGetValue(key, out var invite)) break;
                        // The invite is removed before joining, so a second click does not join
                        // twice.
                        overlayInvites.Remove(key);
                        await JoinFriend((int)Json.Long(invite, "port"), Json.Str(invite, "from"), Json.Bool(invite, "dlc"),
                            Json.Str(invite, "map"), Json.Str(invite, "host"));
                        break;
                    case "laterInvite":
                    case "later":
                        // The invite stays in the overlay's list for its ten minutes.
                        break;
                    case "setting":
                        // Only letters and digits are kept, so the line written to the command
                        // file stays one word: "fov-x" becomes "fovx".
                        var setting = new string((Json.Str(m, "key") ?? "").Where(char.IsLetterOrDigit).ToArray());
                        // The value must parse as an invariant-culture number, or the command is
                        // ignored.
                        if (setting.Length == 0 || !double.TryParse(Json.Str(m, "value"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) break;
                        // The value and its time are recorded so that OverlayState shows it for
                        // four seconds over the game's older value.
                        overlaySet[setting] = new KeyValuePair<object, DateTime>(value, DateTime.UtcNow);
                        // The command file gets one line, such as "setting fov 90".
                        File.WriteAllText(Path.Combine(OverlayWin64(), "revival-map-command.txt"),
                            "setting " + setting + " " + value.ToString(CultureInfo.InvariantCulture));
                        break;
                    case "prefs":
                        settings.OverlayNotifyOnline = Json.Bool(m, "notifyOnline");
                        settings.OverlayNotifyInvites = Json.Bool(m, "notifyInvites");
                        settings.OverlayTimer = Json.Bool(m, "timer");
                        settings.OverlayRight = Json.Bool(m, "right");
                        settings.OverlayFps = Json.Bool(m, "fps");
                        // The preferences are saved at once.
                        settings.Save();
                        break;
                    case "open":
                        overlay?.Open();
                        // Open and close return without a Push.
                        return;
                    case "close":
                        overlay?.Close(false);
                        return;
                }
                // Every other command, including an unknown one, ends in a Push.
                overlay?.Push(true);
            }
            catch (Exception e) { Log.Write("overlay: " + e); }
        }

        // The friend the overlay is joining, until he is joined or a minute has passed: his name, so the button says so
        private string OverlayJoining()
        {
            // The name is cleared after 60 seconds, when the player's own session is on the port
            // being joined, or when the friend reports sameGame. The check runs while OverlayState
            // is built, so the button resets on its own.
            if (overlayJoinName == null) return null;
            var youRow = lastFriendsView == null ? null : Json.Obj(lastFriendsView, "you");
            var youSession = youRow == null ? null : Json.Obj(youRow, "session");
            var he = lastFriendsView == null ? null : Json.Objs(lastFriendsView, "friends").FirstOrDefault(
                x => string.Equals(Clean(Json.Str(x, "username")), overlayJoinName, StringComparison.OrdinalIgnoreCase));
            // Started at second 0, the name is still returned at second 59 and cleared by second
            // 61 at the latest.
            if (DateTime.UtcNow - overlayJoinAt > TimeSpan.FromSeconds(60) ||
                (overlayJoinPort != 0 && youSession != null && Json.Long(youSession, "port") == overlayJoinPort)
                || (he != null && Json.Bool(he, "sameGame"))) overlayJoinName = null;
            return overlayJoinName;
        }

        // What the overlay's web view reads: the friend list (and the session each friend has), the game's role & map & K/D/A and the present's avatar URLs
        private Dictionary<string, object> OverlayState()
        {
            // With no friends view yet, the lists below are empty.
            var v = lastFriendsView;
            var squad = v == null ? null : Json.Obj(v, "squad");
            var you = v == null ? null : Json.Obj(v, "you");
            var friends = new List<object>();
            foreach (var f in ((v == null ? null : Json.Objs(v, "friends")) ?? Enumerable.Empty<Dictionary<string, object>>()))
            {
                // A friend with no status is shown as offline.
                var row = new Dictionary<string, object> { { "name", Json.Str(f, "username") }, { "status", Json.Str(f, "status") ?? "offline" }, { "sameGame", Json.Bool(f, "sameGame") } };
                var s = Json.Obj(f, "session");
                // A session without "players" shows 0.
                if (s != null) row["session"] = new Dictionary<string, object> { { "map", MapName(Json.Str(s, "map")) }, { "players", s.ContainsKey("players") ? Json.Long(s, "players") : 0L }, { "joinable", Json.Bool(s, "joinable") }, { "phase", Json.Str(s, "phase") } };
                friends.Add(row);
            }
            // The avatars: the known ones, then the friends', then the player's own
            var avatars = lobbyAvatars.KnownUrls();
            foreach (var f in ((v == null ? null : Json.Objs(v, "friends")) ?? Enumerable.Empty<Dictionary<string, object>>()))
                if (Json.Str(f, "username") != null && Json.Str(f, "avatar") != null) avatars[Json.Str(f, "username").ToLowerInvariant()] = Json.Str(f, "avatar");
            // The squad's own name for the player wins over the saved username.
            string youName = (squad != null ? Json.Str(squad, "you") : null) ?? settings.Username;
            if (youName != null && you != null && Json.Str(you, "avatar") != null) avatars[youName.ToLowerInvariant()] = Json.Str(you, "avatar");
            
            // The overlay must exist here, since its GameStart is read directly.
            var start = overlay.GameStart;
            // Only https avatar URLs are passed on, game invites stay listed for ten minutes, and
            // invited names stay for three seconds. The session start is sent in milliseconds
            // since 1970 UTC.
            var st = new Dictionary<string, object> { { "you", youName }, { "friends", friends }, { "avatars", avatars.Where(kv => kv.Value.StartsWith("https://", StringComparison.Ordinal)).ToDictionary(kv => kv.Key, kv => (object)kv.Value) },
                { "squad", ((squad == null ? null : Json.Objs(squad, "members")) ?? Enumerable.Empty<Dictionary<string, object>>()).Select(m => (object)new Dictionary<string, object> { { "name", Json.Str(m, "username") }, { "leader", Json.Bool(m, "leader") }, { "online", Json.Bool(m, "online") } }).ToList() },
                { "squadInvites", ((squad == null ? null : Json.Objs(squad, "invites")) ?? Enumerable.Empty<Dictionary<string, object>>()).Select(i => Clean(Json.Str(i, "from"))).Distinct().Cast<object>().ToList() },
                { "gameInvites", overlayInvites.Where(kv => DateTime.UtcNow - (DateTime)kv.Value["at"] < TimeSpan.FromMinutes(10)).Select(kv => (object)new Dictionary<string, object> { { "key", kv.Key }, { "from", kv.Value["from"] }, { "map", kv.Value["map"] }, { "players", kv.Value["players"] } }).ToList() },
                { "invited", overlayInvited.Where(kv => DateTime.UtcNow - kv.Value < TimeSpan.FromSeconds(3)).Select(kv => (object)kv.Key).ToList() }, { "joining", OverlayJoining() }, { "youHosting", you != null && Json.Bool(you, "hosting") }, { "youPhase", you != null && Json.Obj(you, "session") != null ? (Json.Str(Json.Obj(you, "session"), "phase") ?? "lobby") : null },
                { "sessionStart", start.HasValue ? (long)(start.Value - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds : (object)null },
                { "session", OverlaySession(start) },
                { "prefs", new Dictionary<string, object> { { "notifyOnline", settings.OverlayNotifyOnline }, { "notifyInvites", settings.OverlayNotifyInvites }, { "timer", settings.OverlayTimer }, { "right", settings.OverlayRight } } },
                { "fps", settings.OverlayFps }, { "theme", settings.Theme ?? "red" }, { "report", overlayReport } };
            
            // The game's live state, as the mod writes it while the game runs
            Dictionary<string, object> game = null;
            // The mod's state file is read only while the game runs; any failure to read or parse
            // it leaves game null.
            try { string p = Path.Combine(OverlayWin64(), "revival-overlay-state.json"); if (GameInstall.IsRunning() && File.Exists(p)) game = Json.Parse(File.ReadAllText(p)); }
            catch { }
            
            if (game != null)
            {
                // Without "map", the map comes from "world" with "_Main" removed, before MapName.
                game["map"] = MapName(Json.Str(game, "map") ?? (Json.Str(game, "world") ?? "").Replace("_Main", ""));
                // Any world whose name holds "MainMenu" is shown as the menu, with no map.
                if ((Json.Str(game, "world") ?? "").IndexOf("MainMenu", StringComparison.OrdinalIgnoreCase) >= 0) { game["role"] = "menu"; game["map"] = ""; }
                st["game"] = game;
                // The game's settings, with the ones the overlay's own sliders set in the last seconds read as they were set
                var gameSettings = Json.Obj(game, "settings");
                // "settings" and "hasSettings" are set only when the game reports settings.
                if (gameSettings != null) { foreach (var keep in overlaySet.Where(kv => DateTime.UtcNow - kv.Value.Value < TimeSpan.FromSeconds(4)).ToList()) gameSettings[keep.Key] = keep.Value.Key; st["settings"] = gameSettings; st["hasSettings"] = true; }
            }
            
            // Server notes are used when there are any; otherwise the updater manifest's notes, or
            // none.
            var list = (serverNotes != null && serverNotes.Count > 0) ? serverNotes : updater?.Manifest == null ? null : Json.Objs(updater.Manifest, "notes").ToList();
            var note = list?.FirstOrDefault();
            if (note != null)
            {
                var date = Json.Str(note, "date");
                // A date that does not parse is shown as given.
                if (DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) date = parsed.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
                // A note without a title shows its version.
                st["note"] = new Dictionary<string, object> { { "title", Json.Str(note, "title") ?? Json.Str(note, "version") }, { "date", date } };
            }
            
            return st;
        }

        // The session's ranked matches, wins & MMR change, from the game's match log: counted since the game started
        private Dictionary<string, object> OverlaySession(DateTime? start)
        {
            // Zeros are returned when the game has no start time or no game folder is known.
            var o = new Dictionary<string, object> { { "matches", 0 }, { "won", 0 }, { "mmr", 0 } };
            if (!start.HasValue || !GameInstall.IsGameRoot(settings.GameRoot)) return o;
            string path = Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-matches.jsonl");
            // Every line of the log is parsed into overlaySeenMatches; bad lines and lines of two
            // characters or fewer are skipped, and IO errors leave the earlier matches as they
            // were.
            try { if (File.Exists(path)) foreach (string line in File.ReadLines(path))
                if (line.Length > 2) { try { OverlayMatchSeen(Json.Parse(line)); } catch { } } } catch (IOException) { }
            long from = (long)(start.Value - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - 5;   // never a match of the game's previous start
            int n = 0, won = 0; long mmr = 0;
            // This takes the same lock as OverlayMatchSeen.
            lock (overlaySeenMatches) foreach (var m in overlaySeenMatches.Values)
            {
                // Only ranked matches with a start time count.
                if (!m.ContainsKey("startedAt") || Json.Long(m, "startedAt") < from || !Json.Bool(m, "ranked")) continue;
                n++; if (Json.Bool(m, "won")) won++;
                object before, after;
                // MMR adds after minus before, only when both are present: 1500 to 1520, then 1520
                // to 1510, gives +10.
                if (m.TryGetValue("mmrBefore", out before) && before != null && m.TryGetValue("mmrAfter", out after) && after != null)
                    mmr += Convert.ToInt64(after) - Convert.ToInt64(before);
            }
            o["matches"] = n; o["won"] = won; o["mmr"] = mmr;
            return o;
        }
        private void OverlayMatchSeen(Dictionary<string, object> m)
        {
            if (m == null || !m.ContainsKey("startedAt")) return;
            // Keyed by start time and map, so reading the log again replaces a match rather than
            // adding it twice.
            lock (overlaySeenMatches) overlaySeenMatches[Json.Str(m, "startedAt") + "|" + Json.Str(m, "map")] = m;
        }
    }
}
