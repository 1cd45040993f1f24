using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EvreBex
{
    // The rest of the launcher's logic: how it signs in, talks to the server and starts Propnight.
    internal partial class ShellForm
    {
        // Sign in or register; the server's answer carries the token and the account, as a
        // Discord sign-in does.
        private async Task SignIn(bool register, string username, string password)
        {
            // ApiException is caught first, so a refusal from the server, including a ban, shows
            // AuthMessage's text, while any other exception is reported as the server being
            // unreachable.
            try
            {
                // Both endpoints answer with the same shape, so everything after this line serves
                // registration and login alike.
                var r = register ? await api.Register(username, password) : await api.Login(username, password);
                var account = Json.Obj(r, "account");
                // The token goes into settings and api in one statement, so the calls that follow
                // are already authenticated; Remember ends with settings.Save, which also writes
                // this token to disk.
                settings.Token = api.Token = Json.Str(r, "token");
                // Remember fills settings.Username, which the log line below then reads.
                Remember(account);
                Log.Write(register ? "registered " + settings.Username : "signed in as " + settings.Username);
                // A sign-in the server accepted means no ban is in force, so any ban shown earlier
                // is removed.
                ClearBan();
                await ApplyTestChannel(account, false);
                await EnterHome();
            }
            catch (ApiException e) { ShowAuth(AuthMessage(e)); }
            catch (Exception e) { ShowAuth("Server unreachable: " + e.Message); }
        }

        /// <summary>
        /// Signing out locally never depends on the server: a failed logout call is only logged and
        /// the steps below still run.
        /// </summary>
        private async Task SignOut()
        {
            // The session ends here whatever the server says.
            try { await api.Logout(); } catch (Exception e) { Log.Write("sign out: " + e.Message); }
            // With the token cleared on disk, the next Startup finds api.Token null and goes
            // straight to the sign-in view.
            settings.Token = null;
            settings.Save();
            api.Token = null;
            signedIn = false;
            // UpdateDiscord reads signedIn, which is already false here.
            UpdateDiscord();      // signed out, no activity
            // EnterHome hands ++friendsLoop to FriendsLoop, so after this increment the number the
            // running loop holds no longer matches the counter.
            friendsLoop++;        // the running friends loop stops at its next turn
            friendsTimer.Stop();
            updateTimer.Stop();
            serversTimer.Stop();
            Log.Write("signed out");
            // An empty string shows the sign-in view without an error line.
            ShowAuth("");
        }

        /// <summary>
        /// Builds the ban text from the day, abbreviated month, year and 24-hour time. The
        /// invariant culture keeps month names and digits the same on every machine. The reason
        /// line is added only when a reason is present.
        /// </summary>
        private static string BanText(DateTime until, string reason)
        {
            return "Your account is banned until " + until.ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                + " UTC." + (string.IsNullOrEmpty(reason) ? "" : "\nReason: " + reason);
        }

        /// <summary>
        /// The ban wording takes priority whenever the error carries a ban end; otherwise the
        /// server's own message is shown.
        /// </summary>
        private static string AuthMessage(ApiException e)
        {
            return e.BannedUntil != null ? BanText(e.BannedUntil.Value, e.BanReason) : e.Message;
        }

        private void ClearBan()
        {
            // Sends a null ban entry, which is how a ban already on screen is cleared.
            State(new Dictionary<string, object> { ["ban"] = null });
        }

        // A link from the command line, kept in LinkFile until the player is signed in.
        private void HandleLink()
        {
            // Before sign-in the file is left in place; EnterHome calls HandleLink again once
            // signedIn is true.
            if (!signedIn || !File.Exists(LinkFile)) return;
            string link;
            // The file is deleted right after it is read, so each link is acted on once. If
            // reading fails, the file stays and the method returns.
            try { link = File.ReadAllText(LinkFile).Trim(); File.Delete(LinkFile); }
            catch (IOException e) { Log.Write("link: " + e.Message); return; }
            // The scheme test ignores case. Any other content is dropped, because the file has
            // already been deleted.
            if (link.StartsWith("evrebex://", StringComparison.OrdinalIgnoreCase)) HandleLinkText(link);
        }

        // evrebex://join/<session id> joins that game, evrebex://u/<name> opens a profile, any
        // other link is the page's.
        private async Task HandleLinkText(string link)
        {
            Log.Write("link: " + link);
            var rest = link.Substring("evrebex://".Length).TrimEnd('/');
            if (rest.StartsWith("join/", StringComparison.OrdinalIgnoreCase))
            {
                // The id is everything after "join/" and is compared exactly, case included, with
                // each session's id.
                var id = rest.Substring("join/".Length);
                Dictionary<string, object> session;
                // The whole session list is fetched and searched here; a failure while fetching
                // ends the join with a toast instead of an exception.
                try { session = Json.Objs(await api.Sessions(), "sessions").FirstOrDefault(x => Json.Str(x, "id") == id); }
                catch (Exception e) { Log.Write("link: " + e.Message); Toast("bad", "Could not join", "The server could not be reached. Try again later."); return; }
                // A null session means the id is not in the list the server returns for this
                // account.
                if (session == null) { Toast("warn", "Game not found", "This game is over, or it is not open to you."); return; }
                RememberBuild(session);
                // The port comes back as a long and is cast to int; JoinFriend then runs its own
                // version, map-pack and folder checks before writing the command.
                await JoinFriend((int)Json.Long(session, "port"), Json.Str(session, "hostName"), Json.Bool(session, "dlc"),
                    MapName(Json.Str(session, "map")), Json.Str(session, "host"));
            }
            else if (rest.StartsWith("u/", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(rest.Substring(2), "^[\\w-]{1,32}$"))
            {
                // The name has already passed the pattern of 1 to 32 word characters or hyphens.
                // Json.Write turns it into a quoted literal for the script call. While the web
                // view's core is still null, the profile is not opened, though the window is still
                // shown.
                ShowFromTray();
                if (web.CoreWebView2 != null) await web.CoreWebView2.ExecuteScriptAsync("openProfile(" + Json.Write(rest.Substring(2)) + ")");
            }
            else State(new Dictionary<string, object> { ["type"] = "link", ["link"] = link });
        }

        // evrebex:// links open this launcher.
        private void RegisterLinkScheme()
        {
            // The scheme is written under HKEY_CURRENT_USER, which needs no administrator rights;
            // any registry error is only logged.
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\evrebex"))
                {
                    // Windows treats a Classes key as a URL scheme when it has a "URL Protocol"
                    // value; the empty value name sets the key's default text.
                    key.SetValue("", "URL:EvreBex");
                    key.SetValue("URL Protocol", "");
                    // Windows replaces %1 with the full link, so the launcher receives it quoted
                    // as its first argument.
                    using (var command = key.CreateSubKey(@"shell\open\command"))
                        command.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
                }
            }
            catch (Exception e) { Log.Write("link scheme: " + e.Message); }
        }

        /// <summary>
        /// Set for the duration of a check so that unforced checks started meanwhile return at
        /// once.
        /// </summary>
        private bool checkingUpdates;

        // What the manifest asks of this install. A forced check runs even while another one is
        // under way, so it sees what just changed on disk.
        private async Task CheckUpdates(bool force)
        {
            // busy blocks even a forced check, so a check cannot run while PLAY is repairing or
            // updating files.
            if (busy || (checkingUpdates && !force)) return;
            checkingUpdates = true;
            // Tells the page a check has started; SendUpdateState with no arguments below clears
            // the flag again.
            SendUpdateState(true);
            try
            {
                // A fresh Updater is used for each check, and its progress callback draws onto the
                // play button.
                var work = new Updater(settings, (text, f) => PlayButton("play", "PLAY", text, f));
                await work.LoadManifest();
                // The shared updater is replaced only after its manifest has loaded, so a failed
                // check keeps the previous updater and its manifest for Play.
                updater = work;
                manifestVersion = Json.Str(work.Manifest, "version");
                launcherUpdate = work.LauncherUpdate();
                // Without a valid game folder the plan is empty; ShowIdleButton then shows the
                // folder prompt before it looks at gamePlan.
                var plan = GameInstall.IsGameRoot(settings.GameRoot) ? await work.Plan(settings.GameRoot) : new List<Dictionary<string, object>>();
                // The game's own exe is patched by PLAY, not downloaded as a game update.
                exePatchPending = plan.Any(IsGameExe);
                // For example, a plan of three files that includes Propnight.exe sets
                // exePatchPending and leaves two files in gamePlan.
                gamePlan = plan.Where(f => !IsGameExe(f)).ToList();
                Log.Write("update check: version " + manifestVersion + ", " + gamePlan.Count + " file(s) to download"
                    + (exePatchPending ? ", exe patch" : "") + (launcherUpdate != null ? ", launcher " + launcherUpdate : ""));
                SendUpdateState();
                SendDlcState();
                await SendNotes();
            }
            catch (Exception e)
            {
                Log.Write("update check failed: " + e.Message);
                // The error flag reaches the page; gamePlan, launcherUpdate and manifestVersion
                // keep whatever the last successful check left.
                SendUpdateState(false, true);
            }
            finally { checkingUpdates = false; }
            // Runs after both success and failure, but not when the guard at the top returned
            // early.
            ShowIdleButton();
        }

        /// <summary>
        /// Matches only the exe at the root of the install, ignoring case; a file with the same
        /// name under a subfolder is a normal game file.
        /// </summary>
        private static bool IsGameExe(Dictionary<string, object> file)
            => string.Equals(Json.Str(file, "path"), "Propnight.exe", StringComparison.OrdinalIgnoreCase);

        private void PickFolder()
        {
            using (var dlg = new FolderBrowserDialog { Description = "Choose the Propnight folder: steamapps\\common\\Propnight" })
            {
                // Cancelling the dialog leaves the settings, reports and update state unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // A folder that fails IsGameRoot is rejected with a longer toast and nothing is
                // saved.
                if (!GameInstall.IsGameRoot(dlg.SelectedPath))
                {
                    Toast("warn", "Not a Propnight folder", dlg.SelectedPath + " has no Propnight.exe. Pick steamapps\\common\\Propnight.", 9000);
                    return;
                }
                settings.GameRoot = dlg.SelectedPath;
                settings.Save();
                Log.Write("game folder: " + settings.GameRoot);
                State(new Dictionary<string, object> { ["gameRoot"] = settings.GameRoot });
            }
            // Reports are restarted because their senders are bound to the game folder, and a
            // forced check then plans against the new folder.
            StartReports();
            CheckUpdates(true);
        }

        // The new launcher replaces this exe, which steps aside as .old and is deleted by the
        // next start.
        private async Task UpdateLauncher()
        {
            // Runs only once at a time, and only after a check has loaded an updater that still
            // reports a launcher update.
            if (updatingLauncher || updater == null || updater.LauncherUpdate() == null) return;
            updatingLauncher = true;
            SendUpdateState();
            var exe = Application.ExecutablePath;
            var old = exe + ".old";
            try
            {
                // The new build is downloaded to a staging path first, so nothing on disk is moved
                // unless the download succeeded.
                var staged = await updater.DownloadLauncher();
                // A leftover .old that is still locked cannot be deleted, so the move falls back
                // to a second name.
                if (File.Exists(old)) try { File.Delete(old); } catch (Exception) { old = exe + ".1.old"; }
                // Windows allows a running exe to be renamed but not overwritten, so renaming
                // frees the original name for the copy.
                File.Move(exe, old);
                File.Copy(staged, exe);
                File.Delete(staged);
                Log.Write("launcher updated to " + launcherUpdate + ": restarting");
                // The new instance gets --after-update and this process's id before this instance
                // closes.
                Process.Start(exe, "--after-update " + Process.GetCurrentProcess().Id);
                // Set before Close so that the form is allowed to close.
                closeConfirmed = true;
                Close();
            }
            catch (Exception e)
            {
                Log.Write("launcher update failed: " + e.Message);
                // Rolls back only when the failure left no exe at the original path, for example
                // when the copy failed after the rename.
                if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe);
                Toast("bad", "Launcher update failed", e.Message, 9000);
                updatingLauncher = false;
                SendUpdateState();
                ShowIdleButton();
            }
        }

        // PLAY: the checks in ShowIdleButton's order, a pending game update on its own, else the
        // files made right, the profile synced, the proof asked for, and the game started and
        // watched until it ends.
        private async Task Play()
        {
            // A second press while PLAY is working or the game is running does nothing.
            if (busy || playing) return;
            if (maintenance != null) { Toast("warn", "Maintenance", maintenance, 8000); return; }
            // Picking a folder ends this press; it starts its own forced check, and PLAY must be
            // pressed again.
            if (!GameInstall.IsGameRoot(settings.GameRoot)) { PickFolder(); return; }
            if (launcherUpdate != null) { await UpdateLauncher(); return; }
            if (GameInstall.IsRunning()) { Toast("warn", "Propnight is already running", "Close it first, then press PLAY."); return; }
            // An unseen warning comes first; WarningSeen presses PLAY again after the last one.
            if (ShowWarning()) { warnResumePlay = true; return; }
            // With no manifest or no plan yet, one forced check is tried before giving up.
            if (updater?.Manifest == null || gamePlan == null) await CheckUpdates(true);
            if (updater?.Manifest == null || gamePlan == null) { Toast("bad", "Can't check the game files", "The update server could not be reached. Try again in a moment."); return; }
            var root = settings.GameRoot;
            var win64 = GameInstall.Win64(root);
            // This Updater reuses the manifest already loaded, so no second download is needed,
            // and it reports progress through ShowUpdating.
            var work = new Updater(settings, ShowUpdating) { Manifest = updater.Manifest };
            // busy is set before the try block, and the finally block always clears it, including
            // on early returns.
            busy = true;
            Process game;
            ProfileSync sync;
            DateTime started;
            try
            {
                // A pending game update is installed on its own and PLAY then stops; since playing
                // is still false, the finally block runs a new check.
                if (gamePlan.Count > 0)
                {
                    await UpdateAndClean(work, gamePlan);
                    gamePlan = new List<Dictionary<string, object>>();
                    Toast("good", "Game updated", "The game starts with PLAY afterwards.");
                    return;
                }
                // Files that were installed and checked before, and differ now, were changed since.
                var known = Json.Objs(work.Manifest, "files").Where(work.Wanted)
                    .Where(f => settings.KnownSha256(Updater.PathOf(root, Json.Str(f, "path")), out _) == Json.Str(f, "sha256")).ToList();
                // The plan is made again against the disk as it is now, so it includes files
                // changed since the last check.
                var plan = await work.Plan(root);
                // A file counts as changed when the manifest hash matches the one settings
                // recorded at install and the file is planned again anyway, meaning the disk copy
                // no longer matches.
                var tampered = plan.Where(known.Contains).Select(f => Json.Str(f, "path")).ToList();
                if (tampered.Count > 0)
                {
                    Log.Write("files changed since install: " + string.Join(", ", tampered));
                    await ReportTamper(tampered, "play");
                }
                // Every planned file is put right, including the game exe left out of gamePlan,
                // which is why exePatchPending is cleared next.
                if (plan.Count > 0) await UpdateAndClean(work, plan);
                exePatchPending = false;
                sync = new ProfileSync(api, settings, ShowSyncing);
                await sync.BeforeLaunch();
                string ticket = null;
                try
                {
                    // A failure at any proof step is only logged: the game still starts, and
                    // without a ticket no answer is waited for.
                    ticket = Json.Str(await api.ProofTicket(settings.GameBuild), "ticket");
                    // An answer left by an earlier game is not this challenge's.
                    File.Delete(Path.Combine(win64, "revival-proof-answer.json"));
                    // The old answer file is deleted first and the new challenge is written to
                    // revival-proof.txt in the Win64 folder.
                    File.WriteAllText(Path.Combine(win64, "revival-proof.txt"), Json.Str(await api.ProofChallenge(ticket), "challenge"));
                }
                catch (Exception e) { Log.Write("proof: " + e.Message); ticket = null; }
                modsAllowedNow = GameInstall.ForeignMods(root, new List<string>());
                started = DateTime.UtcNow;
                // Starts the root exe with -dx11 only when that setting is on, using the install
                // folder as working directory.
                game = Process.Start(new ProcessStartInfo(Path.Combine(root, "Propnight.exe"), settings.DirectX11 ? "-dx11" : "")
                    { WorkingDirectory = root, UseShellExecute = false });
                // Setting playing before the finally block stops the finally block from starting
                // another update check.
                playing = true;
                Log.Write("game started" + (settings.DirectX11 ? " with DirectX 11" : ""));
                sync.StartWatching();
                if (ticket != null) ProofAnswer(ticket, Path.Combine(win64, "revival-proof-answer.json"), game);
            }
            catch (Exception e)
            {
                Log.Write("play failed: " + e);
                Toast("bad", "Can't start the game", e.Message, 9000);
                // Returning from the catch still runs the finally block, which clears busy and
                // runs a forced check because playing stayed false.
                return;
            }
            finally
            {
                busy = false;
                if (!playing) await CheckUpdates(true);
            }
            // From here the button shows RUNNING until the process exits.
            PlayButton("play", "RUNNING", "Propnight is running.", null, false, true);
            if (settings.MinimizeOnPlay) WindowState = FormWindowState.Minimized;
            await PushPresence(true);
            // WaitForExit blocks, so it runs on a pool thread and the window stays responsive
            // while the game runs.
            await Task.Run(() => game.WaitForExit());
            playing = false;
            Log.Write("game ended");
            // A failed profile sync after exit is shown in a long toast and does not stop the
            // cleanup below.
            try { await sync.AfterExit(); }
            catch (Exception e) { Toast("bad", "Your profile", e.Message, 20000); }
            sync.Dispose();
            game.Dispose();
            // A crash on the graphics card is checked first and offers the DirectX 11 switch; any
            // other crash since the start only gets a toast.
            if (GpuCrashSince(started))
                Toast("bad", "The game crashed on the graphics card", "DirectX 12 failed on this card: DirectX 11 often runs where it doesn't.", 20000,
                    new Dictionary<string, object> { ["label"] = "Use DirectX 11", ["cmd"] = "dx11On" });
            else if (CrashSince(started))
                Toast("bad", "The game crashed", "If it happens again, send a bug report with your logs from the Reports tab.", 12000);
            // The final check refreshes the button and the plan for the next PLAY.
            await CheckUpdates(true);
        }

        /// <summary>
        /// The two senders for what the game leaves in its folder, replaced whenever the folder
        /// changes.
        /// </summary>
        private Reports playerReports, matchReports;

        // What the game leaves for the server in its folder is sent from there.
        private void StartReports()
        {
            // Old senders are disposed first, so without a valid folder both stay disposed and
            // nothing is sent.
            playerReports?.Dispose();
            matchReports?.Dispose();
            if (!GameInstall.IsGameRoot(settings.GameRoot)) return;
            playerReports = Reports.PlayerReports(api, settings.GameRoot);
            // Each sender's Sent callback feeds the overlay.
            playerReports.Sent = r => overlayReport = r;
            matchReports = Reports.Matches(api, settings.GameRoot);
            matchReports.Sent = OverlayMatchSeen;
            playerReports.Start();
            matchReports.Start();
        }

        // Into a friend's game: the running game gets a join command; a closed one is started
        // with the command waiting for it.
        private async Task JoinFriend(int port, string from, bool dlc, string map, string host)
        {
            // Stops when VersionBlocked returns true for this port and host.
            if (VersionBlocked(port, from)) return;
            var pack = dlc ? ClassicPackOf(map) : null;
            // Pack "rb" maps to "reborn-beta" and any other pack, say "x", maps to "classic-x"; a
            // game that is not DLC has no pack and skips the check.
            var packId = pack == null ? null : pack == "rb" ? "reborn-beta" : "classic-" + pack;
            if (packId != null && DlcOff(packId))
            {
                Toast("warn", map + " is on a map pack you don't have", "Install it in Maps & DLC, then join again.", 12000,
                    new Dictionary<string, object> { ["label"] = "Install", ["cmd"] = "dlc", ["id"] = packId, ["on"] = true });
                return;
            }
            if (!GameInstall.IsGameRoot(settings.GameRoot)) { PickFolder(); return; }
            overlayJoinName = Clean(from);
            overlayJoinAt = DateTime.UtcNow;
            // Keeps only letters, digits, spaces and parentheses, so "Farm (Night)!" becomes "Farm
            // (Night)" and cannot add separators to the command.
            var where = new string((map ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '(' || c == ')').ToArray());
            // The second field is the pack, "1" for DLC without a known pack, or "0" otherwise.
            // For example, port 7777, no DLC, host name H and map Farm give "join 7777 0 H|Farm";
            // a host that IsIPv4 accepts is appended after another bar.
            var command = string.Format("join {0} {1} {2}|{3}{4}", port, dlc ? pack ?? "1" : "0", Clean(from), where,
                IsIPv4(host) ? "|" + host : "");
            // If the command file cannot be written, the join stops here and the game is not
            // started.
            try { File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"), command); }
            catch (IOException e) { Log.Write("join: " + e.Message); return; }
            Log.Write("joining " + Clean(from) + " on port " + port);
            // A running game picks up the command file itself; otherwise Play starts the game,
            // with the command already waiting.
            if (!GameInstall.IsRunning()) await Play();
        }

        // Quick play: the server joins a game that fits, or orders this game to host one.
        private async Task HostPublic(string role)
        {
            try
            {
                // The packs from ClassicPacks are sent so the server can choose a game that fits
                // them.
                var r = await api.HostPublic(role, ClassicPacks());
                var join = Json.Obj(r, "join");
                if (join == null) return;    // a host order or an offer comes with the friends view
                RememberBuild(join);
                await JoinFriend((int)Json.Long(join, "port"), Json.Str(join, "hostName"), Json.Bool(join, "dlc"),
                    MapName(Json.Str(join, "map")), Json.Str(join, "host"));
            }
            catch (ApiException e) { Toast("bad", "Quick play", Capital(e.Message) + "."); }
        }

        /// <summary>
        /// Id of the last lobby follow acted on, so each follow id is joined only once.
        /// </summary>
        private string lobbyFollowed;

        // The group lobby's game, followed once per session while the game runs.
        private void ApplyLobby(Dictionary<string, object> f)
        {
            var lobby = Json.Obj(f, "lobby");
            var follow = lobby == null ? null : Json.Obj(lobby, "follow");
            // Follows only a new id and only while the game is running; a follow seen while the
            // game is closed is not recorded and is tried again on a later call.
            if (follow == null || Json.Str(follow, "id") == lobbyFollowed || !GameInstall.IsRunning()) return;
            lobbyFollowed = Json.Str(follow, "id");
            Log.Write("group lobby: following " + Json.Str(lobby, "leader"));
            // When the follow has no host name, the lobby leader's name is used.
            JoinFriend((int)Json.Long(follow, "port"), Json.Str(follow, "hostName") ?? Json.Str(lobby, "leader"), Json.Bool(follow, "dlc"),
                MapName(Json.Str(follow, "map")), Json.Str(follow, "host"));
        }

        private async Task RefreshMaintenance()
        {
            try
            {
                var status = await api.Status();
                // Maintenance with no message from the server falls back to a default text;
                // otherwise the message is null.
                string message = Json.Bool(status, "maintenance")
                    ? (Json.Str(status, "message") ?? "EvreBex is under maintenance.")
                    : null;
                // An unchanged state neither logs nor redraws.
                if (message == maintenance) return;
                maintenance = message;
                Log.Write("maintenance: " + (message ?? "off"));
                // Only while idle.
                if (!busy && !playing) ShowIdleButton();
            }
            catch (Exception) { /* maintenance is only a convenience: keep the last known state */ }
        }

        // What the big button says while nothing runs.
        private void ShowIdleButton()
        {
            // While the game runs, Play owns the button.
            if (playing) return;
            if (maintenance != null)
            {
                PlayButton("launcher", "MAINTENANCE", maintenance, null, false, true);
                return;
            }
            if (!GameInstall.IsGameRoot(settings.GameRoot))
            {
                PlayButton("play", "CHOOSE FOLDER", "Propnight was not found. Pick steamapps\\common\\Propnight in Settings.", null, false, false);
                return;
            }
            if (launcherUpdate != null)
            {
                PlayButton("launcher", "Launcher update " + launcherUpdate, "Needed to play. The launcher restarts by itself, then checks the game files.", null, false, false);
                return;
            }
            // A null plan means no check has completed yet, so the button shows a busy "checking"
            // state.
            if (gamePlan == null)
            {
                PlayButton("play", "PLAY", "Checking for updates…", -1, true, true);
                return;
            }
            if (gamePlan.Count > 0)
            {
                // Sizes are summed in bytes and divided by one million: files of 1,500,000 and
                // 2,250,000 bytes give 3.75, shown as "2 files to download (3.8 MB)".
                double megabytes = gamePlan.Sum(f => Json.Long(f, "size")) / 1e6;
                PlayButton("update", "Game update", string.Format("{0} file{1} to download ({2:0.#} MB). The game starts with PLAY afterwards.",
                    gamePlan.Count, gamePlan.Count == 1 ? "" : "s", megabytes), null, false, false);
                return;
            }
            // The exe patch is mentioned only when no game files are waiting, since PLAY applies
            // it along with the other repairs.
            if (exePatchPending)
            {
                PlayButton("play", "PLAY", "A game fix is ready: Propnight.exe is patched when you press PLAY.", null, false, false);
                return;
            }
            PlayButton("play", "PLAY", "Everything is up to date.", null, false, false);
        }

        // The last patch notes from the server, shown before it answers again.
        private static string NotesCachePath { get { return Path.Combine(Config.DataDir, "patchnotes-cache.json"); } }
        /// <summary>
        /// Only used before any notes have been sent, so the cache never replaces notes already on
        /// the page.
        /// </summary>
        private void SendCachedNotes()
        {
            if (notesSent != null) return;
            try
            {
                if (!File.Exists(NotesCachePath)) return;
                var notes = Json.Objs(Json.Parse(File.ReadAllText(NotesCachePath)), "notes").ToList();
                // An empty or missing cache sends nothing.
                if (notes.Count == 0) return;
                State(new Dictionary<string, object> { ["notes"] = new Dictionary<string, object>
                {
                    ["releases"] = notes.Cast<object>().ToList(),
                    ["unseen"] = Json.Str(notes[0], "version") != settings.NotesSeen } });
            }
            catch (Exception e) { Log.Write("patch notes cache: " + e.Message); }
        }

        /// <summary>
        /// The server's notes come first; the manifest's notes are used only when the server has
        /// none.
        /// </summary>
        private async Task SendNotes()
        {
            // Asks the server again after 5 minutes or for another session.
            if (serverNotes == null || DateTime.UtcNow - serverNotesAt > TimeSpan.FromMinutes(5)
                || serverNotesToken != api.Token)
            {
                // Time and token are recorded before the request, so a failed request also waits 5
                // minutes before being tried again.
                serverNotesAt = DateTime.UtcNow;
                serverNotesToken = api.Token;
                try
                {
                    serverNotes = Json.Objs(await api.PatchNotes(UiLanguage()), "notes").ToList();
                    // Only a non-empty answer replaces the cache; a failed write is ignored.
                    if (serverNotes.Count > 0)
                    {
                        try { File.WriteAllText(NotesCachePath,
                                  Json.Write(new Dictionary<string, object> { ["notes"] = serverNotes.Cast<object>().ToList() })); }
                        catch (Exception) { }
                    }
                }
                catch (Exception e) { if (serverNotes == null) Log.Write("patch notes from the server: " + e.Message); }
            }
            // Falls back to the manifest's notes when the server gave none or could not be
            // reached.
            var notes = serverNotes != null && serverNotes.Count > 0
                ? serverNotes
                : (updater == null || updater.Manifest == null ? null : Json.Objs(updater.Manifest, "notes").ToList());
            if (notes == null || notes.Count == 0) return;
            // The serialized list is compared with the last one sent, so identical notes are not
            // sent twice.
            string json = Json.Write(notes);
            if (json == notesSent) return;
            notesSent = json;
            string newest = Json.Str(notes[0], "version");
            State(new Dictionary<string, object> { ["notes"] = new Dictionary<string, object>
            {
                ["releases"] = notes.Cast<object>().ToList(),
                ["unseen"] = newest != settings.NotesSeen } });
            // The newest version is marked seen right after it is sent as unseen, so later sends
            // of the same notes show it as seen.
            if (newest != settings.NotesSeen) { settings.NotesSeen = newest; settings.Save(); }
        }

        // Where the launcher, the game and the update are at.
        private void SendUpdateState(bool checking = false, bool error = false)
        {
            // gameBytes is the total size of gamePlan in bytes, or 0 before the first check.
            State(new Dictionary<string, object> { ["update"] = new Dictionary<string, object>
            {
                ["checking"] = checking, ["error"] = error,
                ["launcher"] = launcherUpdate, ["launcherUpdating"] = updatingLauncher,
                ["version"] = manifestVersion, ["gameBytes"] = gamePlan == null ? 0L : gamePlan.Sum(f => Json.Long(f, "size")) } });
        }

        // Shown before the server answers, from what the launcher can read on this machine.
        // Steam's own library cache: art and the Propnight logo, no network needed.
        private static Dictionary<string, object> LocalArt()
        {
            // Embeds a file as a base64 data URI, so the page can show it without reading the
            // disk.
            string DataUri(string path, string mime)
            {
                return path == null ? null : "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
            }
            var local = new Dictionary<string, object>();
            try
            {
                // A null result, when the value is absent, leaves the dictionary empty.
                string steam = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
                // The registry path may use forward slashes, so they are turned into backslashes
                // before joining.
                string cache = steam == null ? null : Path.Combine(steam.Replace('/', '\\'), "appcache", "librarycache");
                if (cache == null || !Directory.Exists(cache)) return local;
                // Returns the first of the given names that exists in the cache, or null.
                Func<string[], string> first = names =>
                {
                    foreach (string n in names) { string p = Path.Combine(cache, n); if (File.Exists(p)) return p; }
                    return null;
                };
                string art = first(new[] { "library_hero.jpg" });
                string logo = first(new[] { "logo.png" });
                // Each image is added only if found, so the dictionary can hold art, a logo, both,
                // or neither.
                if (art != null) local["art"] = DataUri(art, "image/jpeg");
                if (logo != null) local["logo"] = DataUri(logo, "image/png");
            }
            catch (Exception e) { Log.Write("steam art: " + e.Message); }
            return local;
        }

        private async Task Startup()
        {
            State(new Dictionary<string, object> { ["launcherVersion"] = Config.Version, ["splash"] = "Signing in…",
                ["maximized"] = WindowState == FormWindowState.Maximized });
            // Local art is sent before any network call, so the splash has images at once.
            var artNow = LocalArt();
            if (artNow.Count > 0) State(artNow);
            serverTimer.Start();
            // The status request starts now but is awaited at the end on every path, so it runs
            // alongside the sign-in.
            var server = RefreshMaintenance();   // start the server status early
            if (!GameInstall.IsGameRoot(settings.GameRoot))
            {
                settings.GameRoot = GameInstall.Detect();
                settings.Save();
            }
            api.Token = settings.Token;
            // Without a saved token the sign-in view appears and only the status request is waited
            // for.
            if (api.Token == null) { ShowAuth(""); await server; return; }
            try
            {
                var me = await api.Me();
                Remember(me);
                ClearBan();      // a saved session that still works means the ban is over
                await ApplyTestChannel(me, false);
                await EnterHome();
            }
            catch (ApiException e) when (e.Status == 401 || e.Status == 403)
            {
                // Only 401 and 403 wipe the saved token; any other failure keeps it, so the next
                // start tries the same session again.
                settings.Token = null; settings.Save(); api.Token = null;
                ShowAuth(e.Status == 403 ? AuthMessage(e) : "Your session expired, please sign in again.");
            }
            catch (Exception e) { ShowAuth("Server unreachable: " + e.Message); }
            await server;
        }

        /// <summary>
        /// Copies the server's account into settings and fields; optional parts are read only when
        /// their key is present, so a partial account keeps the earlier values.
        /// </summary>
        private void Remember(Dictionary<string, object> account)
        {
            settings.Username = Json.Str(account, "username");
            settings.SteamId = Json.Str(account, "steamId");
            if (account.ContainsKey("discord")) discordName = Json.Str(account, "discord");
            if (account.ContainsKey("deletion"))
            {
                var deletion = Json.Obj(account, "deletion");
                deletionStatus = deletion == null ? null : Json.Str(deletion, "status");
                SendDeletion();
            }
            string host = Json.Str(account, "relayHost");
            // The relay host is kept only when it has four dot-separated groups of one to three
            // digits; otherwise the previous value stays.
            if (host != null && Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$")) settings.RelayHost = host;
            // Relays missing an id or a host are dropped, and a missing agentPort defaults to
            // 7790.
            if (account.ContainsKey("relays"))      // the zones known when signing in
                relays = Json.Objs(account, "relays")
                    .Where(r => Json.Str(r, "id") != null && Json.Str(r, "host") != null)
                    .Select(r => new RelayPings.Relay { Id = Json.Str(r, "id"), Name = Json.Str(r, "name"),
                        Host = Json.Str(r, "host"), Port = r.ContainsKey("agentPort") ? (int)Json.Long(r, "agentPort") : 7790 })
                    .ToList();
            // One save writes the username, Steam id and relay host, along with any token set just
            // before.
            settings.Save();
        }

        private void ShowAuth(string error)
        {
            // Clearing signedIn makes HandleLink wait until the next EnterHome.
            signedIn = false;
            State(new Dictionary<string, object> { ["view"] = "auth", ["authError"] = error,
                ["username"] = settings.Username ?? "", ["dcSignIn"] = "idle" });
        }

        // Once per account: suggest adding an email, which the account settings tab explains.
        private void AnnounceEmail()
        {
            // Needs the account from RefreshDiscord, no pending launcher update, and a signed-in
            // user.
            var me = lastMe;
            if (me == null || launcherUpdate != null || !signedIn) return;
            string u = (settings.Username ?? "").ToLowerInvariant();
            // EmailPrompted is a comma list of lower-cased usernames; for example "a,b" becomes
            // "a,b,c" when user c is prompted, so each account is asked once on this machine.
            var prompted = (settings.EmailPrompted ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (!Json.Bool(me, "emailEnabled") || Json.Str(me, "email") != null || Json.Str(me, "emailPending") != null
                || u.Length == 0 || prompted.Contains(u)) return;
            settings.EmailPrompted = string.Join(",", prompted.Concat(new[] { u }));
            settings.Save();
            State(new Dictionary<string, object> { ["emailPrompt"] = true });
        }

        // What the account settings tab shows, straight from the server.
        private Dictionary<string, object> AccountState(Dictionary<string, object> me)
        {
            // A missing hasPassword counts as true and a missing emailEnabled as false. fresh
            // holds for 25 minutes after a Discord sign-in and ends when a password is set.
            return new Dictionary<string, object>
            {
                ["email"] = Json.Str(me, "email"), ["emailPending"] = Json.Str(me, "emailPending"),
                ["hasPassword"] = !me.ContainsKey("hasPassword") || Json.Bool(me, "hasPassword"),
                ["emailEnabled"] = me.ContainsKey("emailEnabled") && Json.Bool(me, "emailEnabled"),
                ["fresh"] = DateTime.UtcNow < freshUntil,
                ["usernameNext"] = Json.Str(me, "usernameNext"),
                ["progressMaxedAt"] = Json.Str(me, "progressMaxedAt") };
        }

        private async Task MaxProgress()
        {
            // The result is always sent at the end, with ok false unless the server confirmed it.
            var done = new Dictionary<string, object> { ["type"] = "progressMaxed", ["ok"] = false };
            // Refused while the launcher is playing or any game process is running; the page is
            // told why through the running flag.
            if (playing || GameInstall.IsRunning())
            {
                Toast("warn", "Close the game first", "Propnight is running: close it, then max out your progress.", 8000);
                done["running"] = true;
                State(done);
                return;
            }
            try
            {
                var r = await api.MaxProgress();
                done["ok"] = true;
                done["at"] = Json.Str(r, "at");
                Log.Write("progress maxed out");
                Toast("good", "Progress maxed out", "Press PLAY: your levels and characters are in the game.", 8000);
            }
            catch (ApiException e) { Toast("bad", "Not done", Capital(e.Message) + ".", 8000); }
            catch (Exception e)
            {
                Log.Write("max progress failed: " + e.Message);
                Toast("bad", "Not done", "The server could not be reached. Try again later.", 8000);
            }
            State(done);
        }

        private async Task RefreshAccount()
        {
            // A failure is only logged, so the tab keeps what it showed before.
            try { State(new Dictionary<string, object> { ["account"] = AccountState(await api.Me()) }); }
            catch (Exception e) { Log.Write("account refresh failed: " + e.Message); }
        }

        // Sign in with Discord: open the address the server gives, then ask every 2 seconds
        // until the server says it is done, wants a username or failed.
        private async Task DiscordSignIn()
        {
            int generation = ++dcGeneration;      // a newer attempt (or a Cancel) retires this one
            try
            {
                // The server starts the attempt and returns the browser address, an id for
                // polling, and an optional code to show.
                var start = await api.DiscordLogin();
                string url = Json.Str(start, "url");
                // Anything other than a Discord https address is refused before a browser is
                // opened.
                if (url == null || !url.StartsWith("https://discord.com/")) throw new Exception("unexpected answer from the server");
                dcLoginId = Json.Str(start, "id");
                State(new Dictionary<string, object> { ["dcSignIn"] = "waiting", ["dcCode"] = Json.Str(start, "code") ?? "", ["authError"] = "" });
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                for (int i = 0; i < 300 && generation == dcGeneration; i++)     // about 10 minutes
                {
                    await Task.Delay(2000);
                    // Checked again after each wait, so a Cancel or a newer attempt during the
                    // delay stops this one before it polls.
                    if (generation != dcGeneration) return;
                    var answer = await api.DiscordLoginPoll(dcLoginId);
                    string status = Json.Str(answer, "status");
                    if (status == "done") { await DiscordSignedIn(answer); return; }
                    // The id is kept, so DiscordRegister can finish this attempt with the username
                    // the player chooses.
                    if (status == "username")
                    {
                        State(new Dictionary<string, object> { ["dcSignIn"] = "username",
                            ["dcSuggestion"] = Json.Str(answer, "suggestion") ?? "", ["dcDiscord"] = Json.Str(answer, "discord") ?? "" });
                        return;
                    }
                    if (status == "error")
                    {
                        dcLoginId = null;
                        State(new Dictionary<string, object> { ["dcSignIn"] = "idle", ["authError"] = Json.Str(answer, "message") ?? "Discord sign-in failed." });
                        return;
                    }
                }
                // The timeout message appears only if no newer attempt has taken over.
                if (generation == dcGeneration)
                {
                    dcLoginId = null;
                    State(new Dictionary<string, object> { ["dcSignIn"] = "idle", ["authError"] = "Discord sign-in timed out: try again." });
                }
            }
            catch (Exception e)
            {
                // An attempt that has been replaced fails silently and leaves the newer attempt's
                // state alone.
                if (generation != dcGeneration) return;
                dcLoginId = null;
                Log.Write("discord sign-in: " + e.Message);
                State(new Dictionary<string, object> { ["dcSignIn"] = "idle", ["authError"] = e is ApiException ? e.Message : "Could not reach the server: " + e.Message });
            }
        }

        private async Task DiscordRegister(string username)
        {
            // Without a live attempt id there is nothing to register against.
            if (dcLoginId == null)
            {
                State(new Dictionary<string, object> { ["dcSignIn"] = "idle", ["authError"] = "This sign-in expired: start again." });
                return;
            }
            try
            {
                var me = await api.DiscordLoginRegister(dcLoginId, (username ?? "").Trim());
                await DiscordSignedIn(me);
            }
            catch (ApiException e) when (e.Status == 400 && e.Message.Contains("expired"))
            {
                // An expired attempt clears the id and goes back to idle; any other error only
                // sets dcError and keeps the attempt.
                dcLoginId = null;
                State(new Dictionary<string, object> { ["dcSignIn"] = "idle", ["authError"] = e.Message });
            }
            catch (Exception e) { State(new Dictionary<string, object> { ["dcError"] = e is ApiException ? e.Message : "Could not reach the server: " + e.Message }); }
        }

        private async Task DiscordSignedIn(Dictionary<string, object> r)
        {
            // The attempt is finished, so its id cannot be used again.
            dcLoginId = null;
            settings.Token = api.Token = Json.Str(r, "token");
            Remember(Json.Obj(r, "account"));
            // Opens the 25-minute window that AccountState reports as fresh; SetPassword closes
            // it.
            freshUntil = DateTime.UtcNow.AddMinutes(25);
            State(new Dictionary<string, object> { ["dcSignIn"] = "idle" });
            Toast("good", "Signed in with Discord", "Welcome, " + settings.Username + "!");
            ClearBan();
            await EnterHome();
        }

        /// <summary>
        /// The same success text is shown whatever the login was, so the answer does not reveal
        /// whether an account or an email exists.
        /// </summary>
        private async Task ForgotPassword(string login)
        {
            try { await api.Forgot((login ?? "").Trim()); State(new Dictionary<string, object> { ["forgot"] = new Dictionary<string, object> { ["ok"] = true,
                ["text"] = "If this account has a confirmed email, a link is on its way: check your inbox (and spam). It works for 1 hour." } }); }
            catch (Exception e) { State(new Dictionary<string, object> { ["forgot"] = new Dictionary<string, object> { ["ok"] = false,
                ["text"] = e is ApiException ? e.Message : "Could not reach the server: " + e.Message } }); }
        }

        private async Task SetEmail(string email)
        {
            try
            {
                var r = await api.SetEmail((email ?? "").Trim());
                string pending = Json.Str(r, "pending");
                // A null pending address in the answer is how the server reports that the email
                // was removed.
                if (pending == null)                        // email removed
                {
                    Toast("good", "Email removed", "Your account has no email anymore.");
                    await RefreshAccount();
                    return;
                }
                // A non-null pending address waits for ConfirmEmail with the code the player
                // receives.
                State(new Dictionary<string, object> { ["accountForm"] = new Dictionary<string, object>
                    { ["form"] = "email", ["ok"] = true, ["pending"] = pending } });
            }
            catch (Exception e) { State(new Dictionary<string, object> { ["accountForm"] = new Dictionary<string, object>
                { ["form"] = "email", ["ok"] = false, ["text"] = e is ApiException ? e.Message : "Could not reach the server: " + e.Message } }); }
        }

        private async Task ConfirmEmail(string code)
        {
            try
            {
                var r = await api.ConfirmEmail((code ?? "").Trim());
                Toast("good", "Email confirmed", "If you forget your password, the launcher can send you a link at " + Json.Str(r, "email") + ".", 8000);
                State(new Dictionary<string, object> { ["accountForm"] = new Dictionary<string, object> { ["form"] = "emailCode", ["ok"] = true, ["email"] = Json.Str(r, "email") } });
                await RefreshAccount();
            }
            catch (Exception e) { State(new Dictionary<string, object> { ["accountForm"] = new Dictionary<string, object>
                { ["form"] = "emailCode", ["ok"] = false, ["text"] = e is ApiException ? e.Message : "Could not reach the server: " + e.Message } }); }
        }

        private async Task SetUsername(string username)
        {
            // A running game still has the old name, so the change is refused before the server is
            // asked.
            if (GameInstall.IsRunning()) { AccountFormError("Close the game first: it takes your name when it starts."); return; }
            try
            {
                var r = await api.SetUsername(username);
                // Prefers the name as the server stored it, falling back to what was typed.
                settings.Username = Json.Str(r, "username") ?? username;
                settings.Save();
                State(new Dictionary<string, object> { ["username"] = settings.Username,
                    ["accountForm"] = new Dictionary<string, object> { ["form"] = "username", ["ok"] = true } });
                Toast("good", "Username changed", "You are now " + settings.Username + ". Your friends see it right away.");
                await RefreshAccount();
            }
            catch (Exception e) { AccountFormError(e is ApiException ? e.Message : "Could not reach the server: " + e.Message); }
        }

        private async Task SetPassword(string current, string password)
        {
            try
            {
                await api.SetPassword(current, password);
                // Ends the fresh window that a Discord sign-in opened.
                freshUntil = DateTime.MinValue;
                Toast("good", "Password saved", "Your other launchers were signed out.");
                State(new Dictionary<string, object> { ["accountForm"] = new Dictionary<string, object> { ["form"] = "password", ["ok"] = true } });
                await RefreshAccount();
            }
            catch (Exception e) { State(new Dictionary<string, object> { ["accountForm"] = new Dictionary<string, object>
                { ["form"] = "password", ["ok"] = false, ["text"] = e is ApiException ? e.Message : "Could not reach the server: " + e.Message } }); }
        }

        private string ChannelName()
        {
            // The diag code is checked first, so a code that passes both tests gives "diag".
            if (Config.IsDiagCode(settings.BetaCode)) return "diag";
            if (Config.IsBetaCode(settings.BetaCode)) return "beta";
            return "";
        }

        /// <summary>
        /// Order matters: signedIn is set first so HandleLink below can act; settings and the home
        /// view are sent before the network calls; the awaits come last.
        /// </summary>
        private async Task EnterHome()
        {
            signedIn = true;
            RegisterLinkScheme();      // the launcher is live: register its link scheme
            SendChannelState();
            State(new Dictionary<string, object> { ["beta"] = Config.IsBetaCode(settings.BetaCode), ["channel"] = ChannelName(),
                ["discordActivity"] = settings.DiscordActivity, ["discordShowLevel"] = settings.DiscordShowLevel,
                ["messageSound"] = settings.MessageSound, ["voteSound"] = settings.VoteSound, ["voteNotify"] = settings.VoteNotify, ["soundVolume"] = settings.SoundVolume,
                ["recentEmojis"] = settings.RecentEmojis ?? "", ["theme"] = settings.Theme ?? "red", ["dx11"] = settings.DirectX11, ["minimizeOnPlay"] = settings.MinimizeOnPlay, ["language"] = settings.Language ?? "auto" });
            State(new Dictionary<string, object> { ["view"] = "home", ["username"] = settings.Username, ["steamId"] = settings.SteamId, ["gameRoot"] = settings.GameRoot ?? "", ["discord"] = discordName ?? "" });
            StartReports();
            // Cached notes go out before CheckUpdates, so SendNotes later replaces them only if
            // the server's notes differ.
            SendCachedNotes();      // the saved notes first, before the network answers
            ShowIdleButton();
            updateTimer.Start();
            friendsTimer.Start();
            RefreshFriends();
            // The incremented counter becomes the new loop's number, which is how SignOut later
            // retires it.
            FriendsLoop(++friendsLoop);
            HandleLink();        // a link waiting on the command line takes effect now
            // Started now and awaited after the update check, so both requests run at the same
            // time.
            var discordRefresh = RefreshDiscord();
            await RefreshMaintenance();
            await CheckUpdates(false);
            await discordRefresh;
            // Runs after RefreshDiscord has set lastMe and after the check has settled
            // launcherUpdate.
            AnnounceEmail();
            // A staged launcher update still lying here means the last one could not replace the running file.
            string staged = Path.Combine(Config.DataDir, "EvreBex.new.exe");
            // A staged launcher older than 20 seconds while an update is still reported means the
            // replacement did not take, so the player is warned.
            if (launcherUpdate != null && File.Exists(staged) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(staged)).TotalSeconds > 20)
            {
                Log.Write("update: previous launcher update left " + staged);
                Toast("warn", "The last launcher update could not install",
                    "Windows or your antivirus kept the launcher file locked. Quit the launcher (tray icon > Quit), then download it again from evrebex.example, or move it to another folder (not Program Files).", 20000);
            }
        }

        private async Task RefreshDiscord()
        {
            try
            {
                var me = await api.Me();
                discordName = Json.Str(me, "discord");
                State(new Dictionary<string, object> { ["discord"] = discordName ?? "", ["account"] = AccountState(me) });
                // lastMe is what AnnounceEmail reads.
                lastMe = me;
                await ApplyTestChannel(me, true);
            }
            catch (Exception e) { Log.Write("account refresh failed: " + e.Message); }
        }

        private async Task LinkDiscord()
        {
            // Only one link attempt runs at a time; the finally block clears the flag on every
            // exit.
            if (linkingDiscord) return;
            linkingDiscord = true;
            try
            {
                // The server builds the address itself: the launcher only opens a Discord address.
                var l = await api.DiscordLink();
                string url = Json.Str(l, "url");
                string code = Json.Str(l, "code");
                // Anything other than a Discord https address is refused before a browser is
                // opened.
                if (url == null || !url.StartsWith("https://discord.com/")) throw new Exception("unexpected answer from the server");
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Toast("info", "Link Discord", "Accept in your browser, then come back here." + (string.IsNullOrEmpty(code) ? "" : " If it asks for a code: " + code), 20000);
                // Success means the account's Discord name changed from this value, polled 60
                // times at 5-second intervals; if it never changes, the loop ends without a
                // message.
                string before = discordName;
                for (int i = 0; i < 60; i++)       // about 5 minutes
                {
                    await Task.Delay(5000);
                    string now = Json.Str(await api.Me(), "discord");
                    if (now != null && now != before)
                    {
                        discordName = now;
                        State(new Dictionary<string, object> { ["discord"] = now });
                        Toast("good", "Discord linked", now + " has the Verified role on the EvreBex Discord.", 9000);
                        return;
                    }
                }
            }
            catch (ApiException e) { Toast("bad", "Discord", e.Message, 8000); }
            catch (Exception e) { Log.Write("discord link failed: " + e.Message); Toast("bad", "Discord", "Could not start the link. Try again later.", 8000); }
            finally { linkingDiscord = false; }
        }

        // The safety net for a host who disappears: for a while after a match ends, the launcher
        // asks the server whether the host left, and writes the answer to revival-hostleft.txt for the game.
        private async Task CheckHostLeft(Dictionary<string, string> where)
        {
            // Called repeatedly with the game's state. While match is "1" it only records the
            // match and whether this launcher hosted. The first call after the match opens a
            // 40-second window to ask about a host who left, plus a 30-second warning window for a
            // host.
            string match;
            if (where.TryGetValue("match", out match) && match == "1")
            {
                wasInMatch = true;
                string role;
                wasHost = where.TryGetValue("role", out role) && role == "host";
                return;
            }
            if (wasInMatch)
            {
                wasInMatch = false;
                hostLeftUntil = DateTime.UtcNow.AddSeconds(40);
                if (wasHost) hostWarnUntil = DateTime.UtcNow.AddSeconds(30);
            }
            // Asks about the warning at most once per second, and stops once CheckHostWarning
            // returns true.
            if (DateTime.UtcNow < hostWarnUntil && DateTime.UtcNow - hostWarnAskedAt >= TimeSpan.FromSeconds(1))
            {
                hostWarnAskedAt = DateTime.UtcNow;
                if (await CheckHostWarning()) hostWarnUntil = DateTime.MinValue;   // said once
            }
            // Outside the window, or within 2 seconds of the last request, nothing is asked.
            if (DateTime.UtcNow > hostLeftUntil || DateTime.UtcNow - hostLeftAskedAt < TimeSpan.FromSeconds(2)) return;
            hostLeftAskedAt = DateTime.UtcNow;
            try
            {
                var result = Json.Obj(await api.HostLeft(), "result");
                // A null result means no answer yet; the window stays open and the next call asks
                // again.
                if (result == null) return;
                // The window closes once an answer arrives, so each match's result is written
                // once.
                hostLeftUntil = DateTime.MinValue;
                string players = string.Join(",", Json.Objs(result, "players")
                    .Select(p => Json.Str(p, "name") + ":" + Json.Str(p, "role")).ToArray());
                // One key=value line per field for the game. For example, win becomes "1" or "0",
                // hostleaves is 0 when absent, and rpnow is empty when missing or null.
                string[] answer = new[] {
                    "kind=" + Json.Str(result, "kind"),
                    "mmr=" + Json.Long(result, "mmr"),
                    "coins=" + Json.Long(result, "coins"),
                    "win=" + (Json.Bool(result, "win") ? "1" : "0"),
                    "map=" + Json.Str(result, "map"),
                    "secs=" + Json.Long(result, "secs"),
                    "host=" + Json.Str(result, "host"),
                    "hostleaves=" + (result.ContainsKey("hostLeaves") ? Json.Long(result, "hostLeaves") : 0),
                    "players=" + players,
                    "rpnow=" + (result.ContainsKey("rpNow") && result["rpNow"] != null ? Json.Long(result, "rpNow").ToString() : "") };
                File.WriteAllLines(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-hostleft.txt"), answer);
                Log.Write("host left: " + Json.Str(result, "kind") + " +" + Json.Long(result, "mmr") +
                    " MMR +" + Json.Long(result, "coins") + " coins, told to the game");
                // The server is told the result was delivered only after the file was written; a
                // write failure skips this and is logged.
                await api.HostLeftSeen(Json.Str(result, "game"));
            }
            catch (Exception e) { Log.Write("host left: " + e.Message); }
        }
    }
}
