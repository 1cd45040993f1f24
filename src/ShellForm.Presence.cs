/*
 * Reports this launcher's presence, relay pings and in-game findings to the server API, keeps
 * friends, squad and server lists current, and trades small text files with the running game in
 * its Win64 folder. PushPresence is the hub: it works out the current state, sends it when it
 * changed or every 30 seconds, then pushes the watch file, scans for Lua mods and checks for a
 * left host match. Timers and busy flags stored on the form throttle each task and stop a second
 * copy from running while the first is still awaiting. Commands the game writes to
 * revival-social-actions.txt are taken in by ModSocialActions, and answers go back through
 * revival-map-command.txt, which join checks, squad invites and version messages overwrite and
 * redeem answers append to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EvreBex
{
    internal partial class ShellForm : Form
    {
        /// <summary>
        /// Returns true only when a warning exists, its file was written and the acknowledgement
        /// call finished; any exception along the way, including one from the file write, is logged
        /// and gives false.
        /// </summary>
        private async Task<bool> CheckHostWarning()
        {
            try
            {
                var warning = Json.Obj(await api.HostWarning(), "warning");
                if (warning == null) return false;
                var until = Json.Str(warning, "restrictedUntil");
                // Writes four key=value lines for the game to read; "others" becomes 0 when the
                // key is missing, and "until" keeps at most its first 10 characters, so a
                // 25-character value is cut to 10 while a 6-character one stays whole.
                File.WriteAllLines(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-hostwarning.txt"),
                    new[]
                    {
                        "count=" + Json.Long(warning, "count"),
                        "map=" + Json.Str(warning, "map"),
                        "others=" + (warning.ContainsKey("others") ? Json.Long(warning, "others") : 0),
                        "until=" + (string.IsNullOrEmpty(until) ? "" : until.Substring(0, Math.Min(10, until.Length)))
                    });
                Log.Write("host warning: left " + Json.Long(warning, "count")
                    + " match(es) in progress, told to the game");
                // The acknowledgement goes out only after the file is written, carrying the
                // warning's "game" value back to the server.
                await api.HostWarned(Json.Str(warning, "game"));
                return true;
            }
            catch (Exception e)
            {
                Log.Write("host warning: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Scans the game folder for Lua mods that are not in the allowed set and reports only
        /// names not reported before.
        /// </summary>
        private async Task CheckTools()
        {
            // Runs at most once every 10 seconds; the timestamp is set before the scan, so a scan
            // that throws also waits the full interval.
            if (DateTime.UtcNow - toolsCheckedAt < TimeSpan.FromSeconds(10)) return;
            toolsCheckedAt = DateTime.UtcNow;
            // The allowed set is read into a local before the background task starts, so the scan
            // uses the value current at this moment.
            var allowed = modsAllowedNow;
            var foreign = await Task.Run(() =>
                GameInstall.ForeignMods(settings.GameRoot, allowed).Select(m => "Lua mod " + m).ToList());
            // HashSet.Add returns true only for a name not yet in toolsReported, so each mod is
            // reported once for as long as that set lives; ToList forces the Add calls to run
            // here.
            var fresh = foreign.Where(t => toolsReported.Add(t)).ToList();
            if (fresh.Count == 0) return;
            Log.Write("Lua mod added during the game: " + string.Join(", ", fresh));
            await ReportTool(fresh, "game");
        }

        /// <summary>
        /// Failures are only logged, so a callers such as CheckTools carry on normally after a
        /// failed report.
        /// </summary>
        private async Task ReportTool(List<string> tools, string stage)
        {
            try { await api.Tool(tools, stage); } catch (Exception e) { Log.Write("tool report: " + e.Message); }
        }

        private async Task ReportTamper(List<string> files, string stage)
        {
            try
            {
                // Removes the Win64 path prefix wherever it appears, so
                // "Propnight/Binaries/Win64/x.dll" is sent as "x.dll" and paths without it go
                // unchanged.
                await api.Tamper(files.Select(f => f.Replace("Propnight/Binaries/Win64/", "")).ToList(), stage);
            }
            catch (Exception e) { Log.Write("tamper report: " + e.Message); }
        }

        /// <summary>
        /// Uploads the game's watch file, but only when its last-write time differs from the one
        /// seen on the previous call.
        /// </summary>
        private async Task PushWatch()
        {
            try
            {
                var path = Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-watch.txt");
                if (!File.Exists(path)) return;
                var modified = File.GetLastWriteTimeUtc(path);
                if (modified == lastWatchWrite) return;
                // The time is stored before reading and uploading, so if either step fails this
                // version of the file is not sent again until the game writes it anew.
                lastWatchWrite = modified;
                var watch = File.ReadAllText(path);
                // Only contents between 1 and 65535 characters are sent; an empty or larger file
                // is skipped without a log, and its timestamp stays recorded.
                if (watch.Length > 0 && watch.Length < 65536) await api.Watch(watch);
            }
            catch (ApiException e) when (e.Status == 401 || e.Status == 403 || e.Status == 404)
            {
            }
            catch (Exception e) { Log.Write("watch: " + e.Message); }
        }

        /// <summary>
        /// Sends presence when anything in it changed, when force is set, or when 30 seconds have
        /// passed since the last successful send.
        /// </summary>
        private async Task PushPresence(bool force = false)
        {
            // A call made while another is still awaiting returns at once and does nothing,
            // including a forced one from MeasurePings; the flag is cleared in finally.
            if (!signedIn || pushingPresence) return;
            pushingPresence = true;
            try
            {
            int running = GameInstall.RunningCount();
            // The player counts as in game when the launcher started a game or any game process is
            // running, and as alone only when it started one and exactly one process runs.
            var inGame = playing || running > 0;
            var alone = playing && running == 1;
            // Without a running game or a valid game root the lookup is skipped, so role falls
            // back to "menu" and server stays null.
            var where = inGame && GameInstall.IsGameRoot(settings.GameRoot)
                ? GameInstall.Presence(settings.GameRoot)
                : new Dictionary<string, string>();
            string role, server;
            where.TryGetValue("role", out role);
            where.TryGetValue("server", out server);
            role = role ?? "menu";
            var build = inGame ? settings.GameBuild : null;
            // A diag code is checked before a beta code; any other code, or none, means the public
            // channel.
            var presenceChannel = Config.IsDiagCode(settings.BetaCode) ? "diag"
                : Config.IsBetaCode(settings.BetaCode) ? "beta" : "public";
            var packs = ClassicPacks();
            var away = uiAway && !inGame;
            // Being in game outranks being away, and away counts only outside the game; the UI is
            // told only when this value changes.
            var own = inGame ? "game" : away ? "away" : "online";
            if (own != lastOwnPresence)
            {
                lastOwnPresence = own;
                State(new Dictionary<string, object> { { "type", "presence" }, { "state", own } });
            }
            // The key joins every sent field except relayPings, so new ping results alone trigger
            // no send and go out with the next forced or 30-second push.
            var presenceKey = inGame + "|" + alone + "|" + role + "|" + server + "|"
                + build + "|" + presenceChannel + "|" + string.Join(",", packs) + "|" + away;
            if (force || presenceKey != lastPresenceKey
                || DateTime.UtcNow - lastPresence > TimeSpan.FromSeconds(30))
            {
                // The server is sent only for the "client" role; a host or the menu sends null.
                await api.Presence(inGame, alone, role,
                    role == "client" ? server : null, build, presenceChannel, packs, relayPings, away);
                // Both markers are updated only after the call succeeds, so a failed send is
                // repeated on the next call.
                lastPresence = DateTime.UtcNow;
                lastPresenceKey = presenceKey;
            }
            // These steps run inside the same guard and try block, so an exception in one skips
            // those after it; the watch push needs the game running, the other two need a game
            // this launcher started.
            if (inGame) await PushWatch();
            if (playing) await CheckTools();
            if (playing) await CheckHostLeft(where);
            }
            catch (ApiException e) when (e.Status == 401 || e.Status == 403)
            {
            }
            catch (Exception e)
            {
                Log.Write("presence: " + e.Message);
            }
            finally { pushingPresence = false; }
        }

        /// <summary>
        /// Subscribes once to address changes; each change clears the two-minute wait and marks the
        /// next measurement as one that forces a presence push.
        /// </summary>
        private void WatchNetwork()
        {
            // Moving to another network or plugging a cable in changes where the relays are,
            // so the next measurement starts fresh.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (s, e) =>
            {
                networkChanged = true;
                relayPingsAt = DateTime.MinValue;
            };
        }

        /// <summary>
        /// Skips when signed out, already measuring, with no relays known, or within two minutes of
        /// the last measurement.
        /// </summary>
        private async Task MeasurePings()
        {
            if (!signedIn || measuringPings || relays.Count == 0
                || DateTime.UtcNow - relayPingsAt < TimeSpan.FromMinutes(2)) return;
            measuringPings = true;
            try
            {
                // The flag is cleared before measuring, so a network change during the measurement
                // marks the following run as first again.
                var first = relayPings == null || networkChanged;
                networkChanged = false;
                relayPings = await RelayPings.Measure(relays);
                // Set only after a successful measurement; the catch below sets it too, so
                // failures also wait two minutes while the previous pings are kept.
                relayPingsAt = DateTime.UtcNow;
                Log.Write("relay pings: " + string.Join(", ",
                    relays.Select(r => r.Id + " " + (relayPings.TryGetValue(r.Id, out var ms) ? ms + " ms" : "no answer"))));
                // The first answer (or a new one after moving network) changes the server list
                // right away, instead of waiting for the next keep-alive.
                if (first) await PushPresence(true);
            }
            catch (Exception e)
            {
                Log.Write("relay pings: " + e.Message);
                relayPingsAt = DateTime.UtcNow;
            }
            finally { measuringPings = false; }
        }

        /// <summary>
        /// Records the build of every listed session by port for VersionBlocked, then hands the
        /// list and stats to the UI; on failure only a log line is written and the UI keeps what it
        /// had.
        /// </summary>
        private async Task RefreshServers()
        {
            if (!signedIn) return;
            try
            {
                var servers = await api.Servers();
                var list = Json.Objs(servers, "servers").ToList();
                foreach (var session in list) RememberBuild(session);
                State(new Dictionary<string, object> { { "servers", list }, { "serverStats", Json.Obj(servers, "stats") } });
            }
            catch (Exception e)
            {
                Log.Write("servers: " + e.Message);
            }
        }

        /// <summary>
        /// Pushes presence first, then applies the friends list; a second call while one is running
        /// returns at once.
        /// </summary>
        private async Task RefreshFriends()
        {
            if (!signedIn || refreshingFriends) return;
            refreshingFriends = true;
            try { await PushPresence(); ApplyFriends(await api.Friends()); }
            catch (ApiException e) when (e.Status == 401 || e.Status == 403)
            {
            }
            catch (Exception e)
            {
                Log.Write("friends: " + e.Message);
            }
            finally { refreshingFriends = false; }
        }

        /// <summary>
        /// Long-polls for friend changes until sign-out or until friendsLoop moves past this loop's
        /// generation, which ends an older loop once a newer one starts.
        /// </summary>
        private async Task FriendsLoop(int generation)
        {
            while (signedIn && generation == friendsLoop)
            {
                try
                {
                    // An empty string stands in for the etag before any friends result has
                    // supplied one.
                    var result = await api.FriendsWait(friendsEtag ?? "");
                    // A result that arrives after the loop was replaced is dropped instead of
                    // applied.
                    if (generation != friendsLoop) break;
                    ApplyFriends(result);
                }
                catch (ApiException e) when (e.Status == 401 || e.Status == 403)
                {
                    // Authorization failures wait 10 seconds before polling again, other errors,
                    // including one thrown by ApplyFriends, wait 3 seconds.
                    await Task.Delay(10000);
                }
                catch (Exception e)
                {
                    Log.Write("friends wait: " + e.Message);
                    await Task.Delay(3000);
                }
            }
        }

        /// <summary>
        /// Tells the running game whether its session is public and on which port; nothing is
        /// written without a session, a running game and a valid game root.
        /// </summary>
        private void WriteGameVisibility(Dictionary<string, object> session)
        {
            if (session == null || !GameInstall.IsRunning() || !GameInstall.IsGameRoot(settings.GameRoot)) return;
            // Seconds since the Unix epoch, written as the file's "at" value.
            var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            try
            {
                // The resume line appears only when the session has that key, as "resume=1" or
                // "resume=0"; a session without it gives the three lines visibility, port and at.
                var resume = session.ContainsKey("resume")
                    ? "resume=" + (Json.Bool(session, "resume") ? 1 : 0) + "\n"
                    : "";
                File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-game.txt"),
                    "visibility=" + (Json.Bool(session, "public") ? "public" : "private")
                    + "\nport=" + Json.Long(session, "port")
                    + "\nat=" + now + "\n" + resume);
            }
            catch (IOException e) { Log.Write("game visibility: " + e.Message); }
        }

        /// <summary>
        /// Sends a proof datagram to each relay so the server can match this machine's public
        /// address, at most once every 20 seconds unless now is true.
        /// </summary>
        private void SendAddressProof(bool now)
        {
            // Needs a proof string, a positive port and either relays or a fallback relay host.
            if (addressProof == null || addressProofPort <= 0
                || (settings.RelayHost == null && relays.Count == 0)) return;
            if (!now && DateTime.UtcNow - addressProofSent < TimeSpan.FromSeconds(20)) return;
            // Stamped before sending, so a failed attempt also waits 20 seconds unless the next
            // call passes now.
            addressProofSent = DateTime.UtcNow;
            try
            {
                // The 17 bytes are the letter P followed by 16 bytes parsed from the proof's first
                // 32 hex characters, two per byte, so "0a" becomes 10; a shorter or non-hex string
                // throws and is logged.
                var payload = new byte[17];
                payload[0] = (byte)'P';
                for (int i = 0; i < 16; i++)
                    payload[i + 1] = Convert.ToByte(addressProof.Substring(i * 2, 2), 16);
                var targets = relays.Select(r => new { r.Host, r.Port }).ToList();
                // Known relays are used with their own ports; only when none are known does the
                // fallback host get the datagram, on addressProofPort.
                if (targets.Count == 0) targets.Add(new { Host = settings.RelayHost, Port = addressProofPort });
                using (var udp = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork))
                {
                    // Two datagrams from the same port: a single lost packet no longer
                    // turns yourself away.
                    foreach (var target in targets)
                        for (int i = 0; i < 2; i++)
                            udp.Send(payload, payload.Length, target.Host, target.Port);
                }
            }
            catch (Exception e) { Log.Write("address proof: " + e.Message); }
        }

        /// <summary>
        /// A null me reuses the stored test channel; a me without the testChannel key leaves
        /// everything as it is.
        /// </summary>
        private async Task ApplyTestChannel(Dictionary<string, object> me, bool recheck)
        {
            if (me != null)
            {
                if (!me.ContainsKey("testChannel")) return;
                testChannel = Json.Obj(me, "testChannel");
            }
            var slug = testChannel != null ? Json.Str(testChannel, "channel") : null;
            var code = slug != null ? Json.Str(testChannel, "code") : null;
            // The code counts as enrolled only when the user switched the test version on and the
            // channel's code is a beta code.
            var enrolled = settings.TestVersion && Config.IsBetaCode(code) ? code.Trim() : null;
            // Both sides are trimmed and null counts as empty, so an unchanged channel only
            // refreshes the UI and never saves settings or rechecks updates.
            if ((enrolled ?? "") == (settings.BetaCode ?? "").Trim())
            {
                SendChannelState();
                return;
            }
            var wasBeta = Config.IsBetaCode(settings.BetaCode);
            settings.BetaCode = enrolled;
            // Leaving a beta code sets LeftBeta and enrolling clears it; dropping a non-beta code
            // such as a diag one leaves it untouched.
            if (enrolled != null) settings.LeftBeta = false;
            else if (wasBeta) settings.LeftBeta = true;
            settings.Save();
            Log.Write("update channel: " + (ChannelName() == "" ? "public" : ChannelName()));
            SendChannelState();
            if (enrolled != null)
                Toast("good", "Test version on", "This PC now gets the test version: press PLAY to update.", 5200);
            else if (wasBeta)
                Toast("good", "Test version off", "Back to the public version: press PLAY to update.", 5200);
            // The updater is cleared; with recheck the update check runs at once, otherwise it is
            // left for a later call.
            updater = null;
            if (recheck) await CheckUpdates(true);
        }

        private void SendChannelState()
        {
            // testAccess carries the channel name only when the stored test channel has a name and
            // a beta code; otherwise it is an empty string.
            State(new Dictionary<string, object>
            {
                { "beta", Config.IsBetaCode(settings.BetaCode) },
                { "channel", ChannelName() },
                { "testAccess", testChannel != null && Json.Str(testChannel, "channel") != null && Config.IsBetaCode(Json.Str(testChannel, "code")) ? Json.Str(testChannel, "channel") : "" },
                { "testOn", settings.TestVersion }
            });
        }

        /// <summary>
        /// Accepts only these five actions, so any other word from the game is dropped silently,
        /// and all but leave need a username.
        /// </summary>
        private async Task SquadAction(string action, string username)
        {
            if (!new[] { "invite", "accept", "decline", "leave", "kick" }.Contains(action)) return;
            if (action != "leave" && string.IsNullOrWhiteSpace(username)) return;
            try
            {
                // Only ApiException is shown as a toast; any other exception leaves this method
                // before the friends refresh.
                await api.Squad(action, username == null ? null : username.Trim());
                // Decline and kick finish without a success toast.
                switch (action)
                {
                    case "invite": Toast("good", "Squad invite sent", username + " can join your squad."); break;
                    case "accept": Toast("good", "Squad joined", "You now follow " + username + " into their games."); break;
                    case "leave": Toast("good", "Squad left", "You play on your own again."); break;
                }
            }
            catch (ApiException e)
            {
                Toast("bad", "Squad", e.Message);
            }
            await RefreshFriends();
        }

        /// <summary>
        /// Takes the game's queued social commands, at most 10 per call, and runs them one after
        /// another in file order.
        /// </summary>
        private async Task ModSocialActions()
        {
            if (!signedIn || !GameInstall.IsGameRoot(settings.GameRoot)) return;
            var path = Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-social-actions.txt");
            if (!File.Exists(path)) return;
            string[] lines;
            try
            {
                var taken = path + ".taken";
                // A leftover taken file is deleted first so the move does not fail on an existing
                // target.
                if (File.Exists(taken)) File.Delete(taken);
                // Once moved, the game can start a fresh file, and lines it writes from then on
                // are read on a later call.
                File.Move(path, taken);
                lines = File.ReadAllLines(taken);
                File.Delete(taken);
            }
            catch (IOException e) { Log.Write("social actions: " + e.Message); return; }
            // Lines after the tenth are lost, since the taken file is deleted after reading.
            foreach (var line in lines.Take(10))
            {
                // Splits at the first space into a command and the rest, so "left 7777 host" gives
                // "left" and "7777 host".
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts.Length == 0 || parts[0].Length == 0) continue;
                Log.Write("game social action: " + parts[0]);
                switch (parts[0])
                {
                    case "joincheck":
                        if (parts.Length > 1 && int.TryParse(parts[1], out var checkPort)) await AnswerJoinCheck(checkPort);
                        break;
                    case "redeem":
                        if (parts.Length > 1) await AnswerRedeem(parts[1].Trim());
                        break;
                    case "profile":
                        if (parts.Length > 1) await ShowProfileFromGame(Clean(parts[1].Trim()));
                        break;
                    case "report":
                        if (parts.Length > 1) await ShowReportFromGame(Clean(parts[1].Trim()));
                        break;
                    case "left":
                        if (parts.Length > 1)
                        {
                            var what = parts[1].Trim().Split(new[] { ' ' });
                            // The second word is the role and defaults to "client", so "left abc"
                            // calls ReportLeave with "abc" and "client".
                            await ReportLeave(what[0], what.Length > 1 ? what[1] : "client");
                        }
                        break;
                    case "qpjoin": case "qphost":
                        // qpjoin sends true and qphost false; an error is only logged so later
                        // lines are still handled.
                        if (parts.Length > 1) try { await api.QuickPlayChoice(parts[1].Trim(), parts[0] == "qpjoin"); } catch (Exception e) { Log.Write("quick play choice: " + e.Message); }
                        break;
                    default:
                        // Anything else is lowercased and handed to SquadAction, which ignores
                        // words outside its list.
                        await SquadAction(parts[0].ToLowerInvariant(), parts.Length > 1 ? parts[1] : null);
                        break;
                }
            }
        }

        /// <summary>
        /// The answer starts as joinok, so a failure other than a ban still lets the game join.
        /// </summary>
        private async Task AnswerJoinCheck(int port)
        {
            var answer = "joinok " + port;
            try
            {
                var check = await api.JoinCheck(port);
                if (!Json.Bool(check, "ok"))
                {
                    var message = Json.Str(check, "message") ?? "This game has already started.";
                    // CR is removed and LF becomes a literal backslash-n to keep the answer on one
                    // line, so "Started\nLater" gives "joinrefused 7777 Started\nLater" with the
                    // two characters.
                    answer = "joinrefused " + port + " " + message.Replace("\r", "").Replace("\n", "\\n");
                    Toast("warn", "Can't join this game", message.Replace("\n", " "), 9000);
                }
            }
            catch (ApiException e) when (e.BannedUntil != null)
            {
                answer = "joinrefused " + port + " " + BanText(e.BannedUntil.Value, e.BanReason).Replace("\n", "\\n");
            }
            catch (Exception e) { Log.Write("join check: " + e.Message); }
            // Only the first word, joinok or joinrefused, is logged.
            Log.Write("join check, port " + port + ": " + answer.Split(' ')[0]);
            // Overwrites the whole file, replacing any answer still in it.
            try { File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"), answer); }
            catch (IOException e) { Log.Write("join check answer: " + e.Message); }
        }

        private async Task AnswerRedeem(string code)
        {
            // Keeps only digits, up to 15 of them, so "AB-12 34" becomes "1234".
            code = new string(code.Where(char.IsDigit).Take(15).ToArray());
            string answer;
            try
            {
                var result = await api.Redeem(code);
                if (Json.Bool(result, "ok"))
                {
                    var items = Json.Objs(result, "items").ToList();
                    // Coins default to 0 when the key is absent.
                    long coinsRedeemed = result.TryGetValue("coins", out var c) ? Convert.ToInt64(c) : 0;
                    var unlocks = items.Select(i => Json.Str(i, "kind") + ":" + Json.Str(i, "id")).ToList();
                    // Semicolons in labels become commas, since the labels are joined with "; "
                    // below.
                    var labels = items.Select(i => (Json.Str(i, "label") ?? "").Replace(";", ",")).ToList();
                    if (coinsRedeemed > 0) labels.Add(coinsRedeemed + " coins");
                    // With 50 coins and one item skin:a labelled Hat, the line reads "redeemok 50
                    // skin:a Hat; 50 coins"; with no items the unlock part is "-".
                    answer = "redeemok " + coinsRedeemed + " " + (unlocks.Count > 0 ? string.Join(",", unlocks) : "-")
                        + " " + string.Join("; ", labels);
                    Toast("good", "Code " + code, "You got " + string.Join(", ", labels) + ".", 9000);
                }
                else
                    answer = "redeemfail " + (Json.Str(result, "message") ?? "This code does not work.");
            }
            catch (ApiException e)
            {
                // A ban gets its own message; every other API error asks the player to retry.
                answer = "redeemfail " + (e.BannedUntil != null ? "Your account is banned." : "The server did not answer: try again in a moment.");
                Log.Write("redeem: " + e.Message);
            }
            catch (Exception e) { answer = "redeemfail The server did not answer: try again in a moment."; Log.Write("redeem: " + e.Message); }
            Log.Write("redeem " + code + ": " + answer.Split(' ')[0]);
            // This answer is appended as one line with line breaks flattened, so text already in
            // the file stays; a newline before it ends a command written without one (the join
            // check's). The join check above replaces the whole file instead.
            try { File.AppendAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"), "\n" + answer.Replace("\r", "").Replace("\n", " ") + "\n"); }
            catch (IOException e) { Log.Write("redeem answer: " + e.Message); }
        }

        /// <summary>
        /// Opens a player's profile in the launcher over the game; names under 3 or over 20
        /// characters, or a web view not yet ready, are ignored.
        /// </summary>
        private async Task ShowProfileFromGame(string name)
        {
            if (name.Length < 3 || name.Length > 20 || web.CoreWebView2 == null) return;
            Log.Write("profile from the game's TAB");
            if (overlay != null && overlay.IsOpen) overlay.Close(false);
            ShowOverGame();
            // The name is encoded by Json.Write, so it reaches the script as a JSON string.
            await web.CoreWebView2.ExecuteScriptAsync("openProfile(" + Json.Write(name) + ")");
        }

        /// <summary>
        /// Same checks and steps as ShowProfileFromGame, but opens the report form with the ingame
        /// option.
        /// </summary>
        private async Task ShowReportFromGame(string name)
        {
            if (name.Length < 3 || name.Length > 20 || web.CoreWebView2 == null) return;
            Log.Write("report from the game's TAB");
            if (overlay != null && overlay.IsOpen) overlay.Close(false);
            ShowOverGame();
            await web.CoreWebView2.ExecuteScriptAsync("openPlayerReport(" + Json.Write(name) + ", { ingame: true })");
        }

        /// <summary>
        /// Keeps letters, digits, underscores and hyphens, with null as empty, so "a b;c" becomes
        /// "abc"; tabs and newlines are stripped, which keeps the social file's lines intact.
        /// </summary>
        private static string Clean(string s)
        {
            return new string((s ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
        }

        private void PlaySound(string name, bool test = false)
        {
            // The message chime plays at most once every 2 seconds; a test play skips that limit
            // but still restarts the interval.
            if (name == "message" && !test && DateTime.UtcNow - lastChime < TimeSpan.FromSeconds(2)) return;
            if (name == "message") lastChime = DateTime.UtcNow;
            try { Sounds.Play(name, settings.SoundVolume); } catch (Exception e) { Log.Write(name + " sound: " + e.Message); }
        }

        /// <summary>
        /// Plays the message sound when a new squad invite, lobby invite or friend request showed
        /// up since the last call.
        /// </summary>
        private void InviteSound(Dictionary<string, object> f)
        {
            var fresh = freshInvite;
            var lobby = Json.Obj(f, "lobby");
            foreach (var invite in (lobby == null ? null : Json.Objs(lobby, "invites")) ?? Enumerable.Empty<Dictionary<string, object>>())
                fresh |= seenLobbyInvites.Add(Json.Str(invite, "from") + "|" + Json.Str(invite, "at"));
            // Requests no longer pending are forgotten, so a request sent again later counts as
            // new.
            if (f.ContainsKey("incoming")) seenRequests.IntersectWith(Json.Strs(f, "incoming"));
            foreach (var u in Json.Strs(f, "incoming")) fresh |= seenRequests.Add(u);
            var wasPrimed = invitesPrimed;
            invitesPrimed = true;
            // The first call only fills the seen sets, so the requests and invites already pending
            // at sign-in make no sound.
            if (fresh && wasPrimed && settings.MessageSound) PlaySound("message");
        }

        /// <summary>
        /// Delivers new squad invites, follows the squad leader into games and writes the squad and
        /// friends list for the running game.
        /// </summary>
        private void ApplySquad(Dictionary<string, object> f)
        {
            var squad = Json.Obj(f, "squad");
            if (squad == null) return;
            var gameUp = GameInstall.IsRunning() && GameInstall.IsGameRoot(settings.GameRoot);
            var dir = gameUp ? GameInstall.Win64(settings.GameRoot) : null;
            foreach (var invite in Json.Objs(squad, "invites"))
            {
                var key = Json.Str(invite, "from") + "|" + Json.Str(invite, "at");
                // Each invite is handled once, keyed by sender and time.
                if (!seenSquadInvites.Add(key)) continue;
                freshInvite = true;
                // An invite goes to the overlay when the game runs and the overlay accepts
                // invites, to the game's command file when the game runs otherwise, and to a toast
                // when it does not.
                if (gameUp && OverlayTakesInvites())
                {
                    var from = Clean(Json.Str(invite, "from"));
                    if (settings.OverlayNotifyInvites)
                        overlay.Notify(from, "invites you to their squad",
                            null, true, 8, new Dictionary<string, object> { { "cmd", "squad" }, { "action", "accept" }, { "name", from }, { "label", "Accept" } },
                            new Dictionary<string, object> { { "cmd", "later" }, { "label", "Later" } });
                    // The overlay is pushed even when invite notifications are off.
                    overlay.Push(false);
                }
                else if (gameUp)
                {
                    try { File.WriteAllText(Path.Combine(dir, "revival-map-command.txt"), "squadinvite " + Clean(Json.Str(invite, "from"))); }
                    catch (IOException e) { Log.Write("squad invite to game: " + e.Message); }
                }
                else
                {
                    var from = Clean(Json.Str(invite, "from"));
                    Toast("info", from + " invites you to their squad", "You will follow them into their games.",
                        30000, new Dictionary<string, object> { { "label", "Accept" }, { "cmd", "friend" }, { "action", "squadAccept" }, { "username", from } });
                    // A tray balloon is added only when the window is hidden or minimized.
                    if (!Visible || WindowState == FormWindowState.Minimized)
                        tray.ShowBalloonTip(10000, from + " invites you to their squad", "Open the launcher to accept.", ToolTipIcon.Info);
                }
            }
            var follow = Json.Obj(squad, "follow");
            if (follow == null)
            {
                // When the squad stops following, the session just followed is marked as reached
                // and is never joined again by this logic.
                if (followSession != null) reachedSessions.Add(followSession);
                followSession = null;
            }
            else if (gameUp && !reachedSessions.Contains(Json.Str(follow, "id")))
            {
                var id = Json.Str(follow, "id");
                // The same session is retried up to 3 tries in all, at least 45 seconds apart: try
                // 1 at once, try 2 after 45 seconds, try 3 no sooner than 90.
                var retry = id == followSession && followTries < 3
                    && DateTime.UtcNow - followAt > TimeSpan.FromSeconds(45);
                if (id != followSession || retry)
                {
                    followTries = id == followSession ? followTries + 1 : 1;
                    followSession = id;
                    followAt = DateTime.UtcNow;
                    Log.Write("squad: following " + Json.Str(squad, "leader") + " (try " + followTries + ")");
                    JoinFriend((int)Json.Long(follow, "port"), Json.Str(squad, "leader"), Json.Bool(follow, "dlc"), MapName(Json.Str(follow, "map")), Json.Str(follow, "host"));
                }
            }
            // The social file is written only while the game runs from a valid root.
            if (!gameUp) return;
            var sb = new StringBuilder();
            // Tab-separated lines; a friend's second field is 1 for playing, hosting or in_game
            // and 0 for any other status.
            sb.Append("you\t").Append(Clean(Json.Str(squad, "you"))).Append('\n');
            foreach (var fr in Json.Objs(f, "friends"))
                sb.Append("friend\t").Append(Clean(Json.Str(fr, "username"))).Append('\t')
                  .Append(new[] { "playing", "hosting", "in_game" }.Contains(Json.Str(fr, "status")) ? 1 : 0).Append('\t')
                  .Append(Clean(Json.Str(fr, "status"))).Append('\n');
            foreach (var m in Json.Objs(squad, "members"))
                sb.Append("squad\t").Append(Clean(Json.Str(m, "username"))).Append('\t')
                  .Append(Json.Bool(m, "leader") ? 1 : 0).Append('\t')
                  .Append(Json.Bool(m, "online") ? 1 : 0).Append('\n');
            // Which squad members do not own the classic maps.
            foreach (var m in Json.Objs(squad, "members"))
            {
                // A nodlc line is written only when classicMaps is the boolean false; a missing or
                // non-boolean value writes nothing.
                if (m.TryGetValue("classicMaps", out var v) && v is bool have && !have)
                    sb.Append("nodlc\t").Append(Clean(Json.Str(m, "username"))).Append('\n');
                if (m.ContainsKey("classicPacks"))
                    sb.Append("dlc\t").Append(Clean(Json.Str(m, "username"))).Append('\t')
                      .Append(string.Join(",", Json.Strs(m, "classicPacks"))).Append('\n');
            }
            var social = sb.ToString();
            // Unchanged content is not rewritten; lastSocial is updated only after a successful
            // write, so a failed write is tried again next time.
            if (social == lastSocial) return;
            try
            {
                File.WriteAllText(Path.Combine(dir, "revival-social.txt"), social);
                lastSocial = social;
            }
            catch (IOException e) { Log.Write("social file: " + e.Message); }
        }

        private void RememberBuild(Dictionary<string, object> session)
        {
            if (session == null || !session.ContainsKey("port")) return;
            // A later session on the same port replaces the earlier entry, and the build may be
            // null.
            buildsByPort[(int)Json.Long(session, "port")] = Json.Str(session, "build");
        }

        /// <summary>
        /// Returns true and tells the user and the game when a friend's build differs from this
        /// one; an unknown build on either side allows the join.
        /// </summary>
        private bool VersionBlocked(int port, string from)
        {
            buildsByPort.TryGetValue(port, out var theirBuild);
            // Decide by the game on disk: after an update the menu moves on, but the open
            // game reads the data it started from.
            var gameUp = GameInstall.IsRunning();
            var newest = Updater.BuildOf(updater == null ? null : updater.Manifest);
            // While the game runs its installed build counts, otherwise the newest build from the
            // update manifest.
            var mine = gameUp ? settings.GameBuild : newest;
            if (theirBuild == null || mine == null || theirBuild == mine) return false;
            // True only when a running game is older than the newest build and the friend already
            // has that newest build: running B1, newest B2, friend B2 gives "self", friend B0
            // gives "other".
            var theirNew = gameUp && newest != null && mine != newest && theirBuild == newest;
            Log.Write("join refused: " + from + " plays build " + theirBuild + ", this game " + mine + " (newest " + newest + ")");
            if (theirNew)
                Toast("warn", "Your game is out of date", (from ?? "Your friend") + " plays the new version. Close Propnight and press PLAY to update, then join again.", 10000);
            else
                Toast("warn", "Different version", (from ?? "Your friend") + " plays another version of the game. They have to close Propnight and press PLAY in the launcher to update.", 10000);
            // The game is told with "outdated self" or "outdated other" plus the cleaned name,
            // only while it runs from a valid root.
            if (gameUp && GameInstall.IsGameRoot(settings.GameRoot))
                try { File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"), "outdated " + (theirNew ? "self" : "other") + " " + Clean(from)); }
                catch (IOException e) { Log.Write("version message to game: " + e.Message); }
            return true;
        }
    }
}
