/*
 * Runs the launcher's main window: a borderless form filled by a WebView2 page that draws the
 * whole UI. The page sends JSON commands, which HandleJson dispatches to settings changes, window
 * moves and account, game, DLC and report actions. Results go back through State, which posts JSON
 * to the page and can be called from any thread. Four Forms timers, a tray icon and the window's
 * activation and resize events drive the periodic work and the unread badge. Much of the
 * per-session state lives in the fields listed here and is shared by the form's other methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace EvreBex
{
    // Borderless window hosting the app UI.
    internal partial class ShellForm : Form
    {
        /// <summary>
        /// Lives in the same data folder that ShowPage uses for the WebView2 profile; being
        /// internal static, it can be read without a ShellForm instance.
        /// </summary>
        internal static readonly string LinkFile = Path.Combine(Config.DataDir, "link.txt");
        /// <summary>
        /// Opened by the page's openDiscord command through the shell, so the system's default
        /// handler for the link opens it.
        /// </summary>
        private const string DiscordInvite = "https://discord.gg/evrebex";
        private const string SiteUrl = "https://launcher-site.example/";
        // The largest video clip a report takes: 8 MB.
        private const long MaxClip = 8L << 20;
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows start its own title-bar drag,
        /// which gives a borderless form a movable "title bar" drawn by the page.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;

        /// <summary>
        /// The WebView holds the mouse capture during a page click, so it is released first or the
        /// system move and size loop would not get the mouse.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // Held as a Control: Mono loads the types of a class's fields with the class, and WebView2
        // is only found once Program's resolver is in place.
        private readonly Control page;
        /// <summary>
        /// Casts page on every use, so the WebView2 type appears only inside method bodies and not
        /// in the field list.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 web => (Microsoft.Web.WebView2.WinForms.WebView2)page;
        private readonly NotifyIcon tray;
        /// <summary>
        /// Intervals are set in the constructor: server status every 60 s, friends and presence
        /// every 5 s, update checks every 10 min, and the server list every 10 s. Forms timers tick
        /// on the UI thread.
        /// </summary>
        private readonly Timer serverTimer, friendsTimer, updateTimer, serversTimer;
        private readonly Api api;
        private readonly Settings settings;
        private readonly DiscordRpc discord;
        private readonly LobbyAvatars lobbyAvatars;
        private Overlay overlay;
        private Updater updater;
        private FormWindowState lastWindowState;
        /// <summary>
        /// busy stops the update timer from starting CheckUpdates. closeConfirmed is set by the
        /// page's closeAnyway command just before Close.
        /// </summary>
        private bool active, busy, playing, signedIn, closeConfirmed, updatingLauncher, exePatchPending;
        private string maintenance, launcherUpdate, manifestVersion, notesSent, discordName, deletionStatus;
        private List<Dictionary<string, object>> gamePlan, serverNotes;
        private DateTime serverNotesAt;
        private string serverNotesToken;
        private Dictionary<string, object> lastMe, testChannel, lastFriendsView, discordCard, discordGroup;
        /// <summary>
        /// The page's discordSignInCancel command clears dcLoginId and increments dcGeneration.
        /// </summary>
        private DateTime freshUntil;
        private string dcLoginId;
        private int dcGeneration, friendsLoop;
        /// <summary>
        /// uiAway holds the page's last "away" report and is set just before PushPresence(false)
        /// runs.
        /// </summary>
        private bool linkingDiscord, refreshingFriends, pushingPresence, measuringPings, networkChanged, uiAway;
        private string friendsEtag, lastFriendsKey, lastOwnPresence, lastPresenceKey, lastSocial;
        private string lastHostOrder, lastQpOffer, lastResumeOrder, outdatedShown;
        private DateTime lastPresence, lastWatchWrite, toolsCheckedAt, lastChime;
        private List<RelayPings.Relay> relays = new List<RelayPings.Relay>();
        private Dictionary<string, int> relayPings;
        private DateTime relayPingsAt;
        private string addressProof;
        private int addressProofPort;
        private DateTime addressProofSent;
        private List<string> modsAllowedNow = new List<string>();
        private readonly HashSet<string> toolsReported = new HashSet<string>();
        private bool wasInMatch, wasHost;
        private DateTime hostLeftUntil, hostLeftAskedAt, hostWarnUntil, hostWarnAskedAt;
        private readonly HashSet<string> seenInvites = new HashSet<string>(), seenSquadInvites = new HashSet<string>(),
            seenLobbyInvites = new HashSet<string>(), seenRequests = new HashSet<string>(), reachedSessions = new HashSet<string>();
        private bool freshInvite, invitesPrimed;
        private string followSession;
        private int followTries;
        private DateTime followAt;
        private readonly Dictionary<int, string> buildsByPort = new Dictionary<int, string>();
        private bool activityShown;
        private string activityKey;
        private DateTime activitySince;
        private long? warnShown, patchNotesStamp, bugsFetched;
        private bool warnDue, lastInGame, warnResumePlay;
        /// <summary>
        /// The page edits this queue directly: dlcUnqueue removes one id, dlcStop empties it, and
        /// both resend it with SendDlcQueue.
        /// </summary>
        private readonly List<string> dlcQueue = new List<string>();
        private string dlcCurrent;
        /// <summary>
        /// Starts at -1, the value PlayButton reads as "under way, amount unknown".
        /// </summary>
        private double dlcProgress = -1;
        private DateTime dlcSentAt;
        /// <summary>
        /// Bug and message clips are lists cleared one at a time through RemoveClip. The cheat and
        /// report clips are single paths cleared by setting them to null.
        /// </summary>
        private readonly List<string> bugClips = new List<string>(), msgClips = new List<string>();
        private string cheatClip, reportClip;
        private bool bugsOpen, cheatsOpen;
        /// <summary>
        /// The taskbar badge shows the sum of the two counts. serverUnread comes from the page,
        /// while unseenInChat counts message sounds that played while the chat was open but not in
        /// view.
        /// </summary>
        private int serverUnread, unseenInChat;
        private List<Dictionary<string, object>> overlayFriends = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, Dictionary<string, object>> overlayInvites = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, DateTime> overlayInvited = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, KeyValuePair<object, DateTime>> overlaySet = new Dictionary<string, KeyValuePair<object, DateTime>>();
        private readonly Dictionary<string, Dictionary<string, object>> overlaySeenMatches = new Dictionary<string, Dictionary<string, object>>();
        private Dictionary<string, object> overlayReport;
        private string overlayJoinName;
        private int overlayJoinPort;
        private DateTime overlayJoinAt;

        public ShellForm()
        {
            // Sets up the window, the WebView control, settings, services, timers and the tray
            // icon. The page itself loads only in the Load event, after the window handle exists.
            // Apart from serversTimer, which the servers tab starts, no timer is started here.
            Text = "EvreBex";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new System.Drawing.Size(1180, 720);
            MinimumSize = new System.Drawing.Size(900, 560);
            // If extraction throws, the form keeps its default icon; the tray falls back with Icon
            // ?? SystemIcons.Application.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            page = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            Controls.Add(page);

            settings = Settings.Load();
            api = new Api();
            // State marshals to the UI thread itself, so the ban can be reported from whatever
            // thread raises Banned. The "o" format writes the end time as a round-trip ISO 8601
            // string.
            api.Banned += e => State(new Dictionary<string, object> { ["ban"] = new Dictionary<string, object>
                { ["until"] = e.BannedUntil.Value.ToString("o"), ["reason"] = e.BanReason, ["text"] = BanText(e.BannedUntil.Value, e.BanReason) } });
            discord = new DiscordRpc();
            // The lambda is evaluated each time it is called, so a game folder chosen later is
            // picked up. It gives null while the saved root is not a game root.
            lobbyAvatars = new LobbyAvatars(api, () => GameInstall.IsGameRoot(settings.GameRoot) ? GameInstall.Win64(settings.GameRoot) : null);
            WatchNetwork();

            serverTimer = new Timer { Interval = 60000 };
            serverTimer.Tick += async (s, e) => await RefreshMaintenance();
            friendsTimer = new Timer { Interval = 5000 };
            // The three tasks start before the synchronous steps so their network work overlaps,
            // and all three are awaited together at the end. The Forms timer keeps ticking while
            // this awaits, so a slow tick can overlap the next one.
            friendsTimer.Tick += async (s, e) =>
            {
                // Nothing on this timer runs until sign-in.
                if (!signedIn) return;
                var presence = PushPresence();
                var pings = MeasurePings();
                var actions = ModSocialActions();
                lobbyAvatars.Tick();
                SendAddressProof(false);
                CheckWarnings();
                UpdateDiscord();
                // The overlay comes with the first game seen running.
                if (overlay == null && GameInstall.IsRunning()) overlay = new Overlay(OverlayState, OverlayCommand);
                overlay?.Push(false);
                await Task.WhenAll(presence, pings, actions);
            };
            updateTimer = new Timer { Interval = 10 * 60000 };
            // 10 * 60000 = 600000 ms, so every ten minutes. While the game runs or playing is set,
            // only CheckWhilePlaying runs; otherwise CheckUpdates(false) runs unless busy is set.
            updateTimer.Tick += async (s, e) =>
            {
                if (playing || GameInstall.IsRunning()) await CheckWhilePlaying();
                else if (!busy) await CheckUpdates(false);
            };
            serversTimer = new Timer { Interval = 10000 };
            serversTimer.Tick += async (s, e) => await RefreshServers();

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, (s, e) => ShowFromTray());
            // Quit goes through Close, the same path the page's close command takes.
            menu.Items.Add("Quit", null, (s, e) => Close());
            tray = new NotifyIcon { Text = "EvreBex", Icon = Icon ?? System.Drawing.SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (s, e) => ShowFromTray();

            // active is read by the msgSound and voteNotify commands to tell whether the launcher
            // is in view.
            Activated += (s, e) =>
            {
                active = true;
                // The chat's messages are in view once the window is in front.
                if (unseenInChat == 0) return;
                unseenInChat = 0;
                Taskbar.SetCount(Handle, serverUnread);
            };
            Deactivate += (s, e) => active = false;
            Resize += (s, e) =>
            {
                // lastWindowState holds the state from before this resize, so Restored runs once
                // per return from minimized. For example, Minimized to Normal calls it, while
                // Normal to Maximized does not.
                if (lastWindowState == FormWindowState.Minimized && WindowState != FormWindowState.Minimized) Restored();
                lastWindowState = WindowState;
            };
            Load += async (s, e) => await LoadPage();
        }

        // A page of the exe's resources in a WebView2 control, once it is up; the page's messages
        // go to handle. The overlay shows its page the same way.
        internal static async Task ShowPage(Microsoft.Web.WebView2.WinForms.WebView2 view, string resource, Func<Dictionary<string, object>, Task> handle)
        {
            // A null browser folder uses the installed WebView2 runtime, and the user data folder
            // sits under Config.DataDir. Because ShowPage is shared, the overlay's view uses the
            // same profile folder.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Config.DataDir, "webview2"));
            // CoreWebView2 stays null until this completes, and State checks for exactly that.
            await view.EnsureCoreWebView2Async(env);
            // The handler is attached before navigation, so messages sent while the page starts up
            // are not missed. Each message is parsed from its JSON text before handle sees it.
            view.CoreWebView2.WebMessageReceived += async (s, e) => await handle(Json.Parse(e.WebMessageAsJson));
            // The whole HTML resource is read into a string and shown with NavigateToString, so
            // the page loads from the exe without a file or server.
            using (var stream = typeof(ShellForm).Assembly.GetManifestResourceStream(resource))
            using (var reader = new StreamReader(stream))
                view.CoreWebView2.NavigateToString(reader.ReadToEnd());
        }

        private async Task LoadPage()
        {
            // On failure the window stays open without a page. State then drops every message,
            // because CoreWebView2 remains null.
            try { await ShowPage(web, "EvreBex.ui.index.html", HandleJson); }
            catch (Exception e)
            {
                Log.Write("webview2: " + e);
                MessageBox.Show("The launcher's page could not start: " + e.Message, "EvreBex");
            }
        }

        // Sends state to the page; callable from any thread. Before the page is up it is dropped.
        private void State(Dictionary<string, object> state)
        {
            // BeginInvoke needs a handle, so calls made before the handle exists return early
            // instead of throwing.
            if (!IsHandleCreated) return;
            // Re-posts itself to the UI thread without waiting, so a caller on another thread
            // never blocks on the UI.
            if (InvokeRequired) { BeginInvoke((Action)(() => State(state))); return; }
            if (web.CoreWebView2 == null) return;
            web.CoreWebView2.PostWebMessageAsJson(Json.Write(state));
        }

        private void Toast(string kind, string title, string text, int ms = 5200, Dictionary<string, object> button = null)
        {
            // ms is how long the page shows the toast, 5200 by default. The kinds used in this
            // file are "good" and "bad".
            State(new Dictionary<string, object> { ["type"] = "toast", ["kind"] = kind, ["title"] = title, ["text"] = text, ["ms"] = ms, ["button"] = button });
        }

        // The big button: progress -1 is "under way, amount unknown".
        private void PlayButton(string kind, string label, string text, double? progress, bool busy = true, bool disabled = true)
        {
            // By default the button is shown busy and disabled.
            State(new Dictionary<string, object> { ["play"] = new Dictionary<string, object>
                { ["kind"] = kind, ["label"] = label, ["text"] = text, ["progress"] = progress, ["busy"] = busy, ["disabled"] = disabled } });
        }

        private void ShowFromTray()
        {
            Show();
            // Show alone leaves a minimized window minimized, so the state is restored before
            // Activate.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        // Brought in front of the game's window for a moment, then back to a normal window.
        private void ShowOverGame()
        {
            ShowFromTray();
            // Setting TopMost true lifts the window above all others. Setting it back to false
            // drops the always-on-top flag but leaves the window in front of the non-topmost
            // windows, including the game.
            TopMost = true;
            TopMost = false;
        }

        // A second start of the launcher asked this one to show itself.
        public void ShowFromOtherInstance()
        {
            ShowFromTray();
            HandleLink();
        }

        // The saved language when it is one the launcher knows, else the system's, else English.
        private string UiLanguage()
        {
            // Each step checks membership in Languages. For example, with no saved choice and a
            // pt-BR system, it tries pt-BR, then pt, and otherwise falls back to en.
            if (Array.IndexOf(Languages, settings.Language) >= 0) return settings.Language;
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            if (Array.IndexOf(Languages, culture.Name) >= 0) return culture.Name;
            return Array.IndexOf(Languages, culture.TwoLetterISOLanguageName) >= 0 ? culture.TwoLetterISOLanguageName : "en";
        }

        private void SetLanguage(string lang)
        {
            // "auto" is stored as null, so UiLanguage falls back to the system culture. The page
            // is told both the choice and the language that actually results.
            settings.Language = lang == "auto" ? null : lang;
            settings.Save();
            State(new Dictionary<string, object> { ["language"] = settings.Language ?? "auto", ["uiLanguage"] = UiLanguage() });
            // The notes come again in the new language.
            serverNotesAt = DateTime.MinValue;
            SendNotes();
        }

        private async Task HandleJson(Dictionary<string, object> msg)
        {
            // One try covers every command, so a failing command is logged and shown as a toast
            // instead of escaping the async message handler.
            try
            {
                // A cmd that matches no case does nothing.
                switch (Json.Str(msg, "cmd"))
                {
                    case "drag":
                        // Hands the mouse press to Windows as a title-bar click, so the system
                        // moves the window.
                        ReleaseCapture();
                        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                        break;
                    case "minimize":
                        WindowState = FormWindowState.Minimized;
                        break;
                    case "maximize":
                        WindowState = WindowState == FormWindowState.Maximized
                            ? FormWindowState.Normal : FormWindowState.Maximized;
                        break;
                    case "resize":
                        // Resizing is ignored while maximized or minimized.
                        if (WindowState != FormWindowState.Normal) break;
                        // The "" fallback matters because Dictionary.TryGetValue throws on a null
                        // key. An unknown edge name finds no hit-test code and is ignored.
                        var edge = Json.Str(msg, "edge") ?? "";
                        if (HitTests.TryGetValue(edge, out var hit))
                        {
                            ReleaseCapture();
                            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)hit, IntPtr.Zero);
                        }
                        break;
                    case "close":
                        Close();
                        break;
                    case "closeAnyway":
                        // Set before Close so the closing path can tell that the user already
                        // confirmed.
                        closeConfirmed = true;
                        Close();
                        break;
                    case "login":
                    case "register":
                        // Sign-in and registration share one call, and the bool selects
                        // registration.
                        await SignIn(Json.Str(msg, "cmd") == "register",
                            Json.Str(msg, "username"), Json.Str(msg, "password"));
                        break;
                    case "logout":
                        await SignOut();
                        break;
                    case "pickFolder":
                        PickFolder();
                        break;
                    case "openData":
                        // Created first so Explorer opens the folder even on a fresh install.
                        Directory.CreateDirectory(Config.DataDir);
                        System.Diagnostics.Process.Start("explorer.exe", Config.DataDir);
                        break;
                    case "copyBugNumber":
                        var copyNo = (Json.Str(msg, "id") ?? "").Trim();
                        // Accepts 1 to 11 digits after trimming. For example, " 4821 " is copied
                        // as "#4821", while "48a1" or a 12-digit string is ignored.
                        if (copyNo.Length > 0 && copyNo.Length < 12 && copyNo.All(char.IsDigit))
                        {
                            Clipboard.SetText("#" + copyNo);
                            Toast("good", "#" + copyNo + " copied", "Paste it to the support team on Discord.");
                        }
                        break;
                    case "openDiscord":
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DiscordInvite) { UseShellExecute = true });
                        break;
                    case "appLink":
                        var appLink = Json.Str(msg, "link") ?? "";
                        // Only signed-in users, only the launcher's own link scheme (matched
                        // case-insensitively), and only links shorter than 120 characters.
                        if (signedIn && appLink.StartsWith("evrebex://", StringComparison.OrdinalIgnoreCase)
                            && appLink.Length < 120)
                            await HandleLinkText(appLink);
                        break;
                    case "unreadBadge":
                        // A failed parse, including a missing "n", writes 0 into serverUnread
                        // through the out parameter. The badge then shows the sum with
                        // unseenInChat.
                        int.TryParse(Json.Str(msg, "n"), out serverUnread);
                        Taskbar.SetCount(Handle, serverUnread + unseenInChat);
                        break;
                    case "msgSound":
                        var open = string.Equals(Json.Str(msg, "open"), "true", StringComparison.OrdinalIgnoreCase);
                        // The sound is skipped only when the chat is open and the window is active
                        // and not minimized. With the setting off, nothing is counted either.
                        if (settings.MessageSound && !(open && active && WindowState != FormWindowState.Minimized))
                        {
                            // Counts the message as unseen only when the chat is open; with
                            // serverUnread 2 and unseenInChat 0, the badge becomes 3.
                            if (open) Taskbar.SetCount(Handle, serverUnread + (++unseenInChat));
                            PlaySound("message", false);
                        }
                        break;
                    case "messageSound":
                        settings.MessageSound = Json.Bool(msg, "on");
                        settings.Save();
                        State(new Dictionary<string, object> { ["messageSound"] = settings.MessageSound });
                        break;
                    case "voteSound":
                        if (settings.VoteSound) PlaySound("vote", false);
                        break;
                    case "soundVolume":
                        if (int.TryParse(Json.Str(msg, "v"), out var soundVolumePct))
                        {
                            // Clamped to 0 to 100, so 150 is stored as 100 and -5 as 0. The "test"
                            // flag plays a sample at the new volume.
                            settings.SoundVolume = Math.Max(0, Math.Min(100, soundVolumePct));
                            settings.Save();
                            State(new Dictionary<string, object> { ["soundVolume"] = settings.SoundVolume });
                            if (Json.Bool(msg, "test")) PlaySound("message", true);
                        }
                        break;
                    case "voteNotify":
                        // Only when the launcher isn't already in view.
                        if (!settings.VoteNotify || (active && WindowState != FormWindowState.Minimized && Visible))
                            break;
                        var leader = (Json.Str(msg, "leader") ?? "").Trim();
                        // The balloon asks for 10 seconds. The text names the leader when the page
                        // sends one, else a general message.
                        tray.ShowBalloonTip(10000, "Vote for the map", (leader.Length > 0
                            ? leader + " picked the maps."
                            : "Your group's vote started.") + " Open the launcher to vote.", ToolTipIcon.Info);
                        break;
                    case "voteNotifySetting":
                        settings.VoteNotify = Json.Bool(msg, "on");
                        settings.Save();
                        State(new Dictionary<string, object> { ["voteNotify"] = settings.VoteNotify });
                        break;
                    case "theme":
                        // Any name not in Settings.Themes, including a missing one, falls back to
                        // "red". The overlay's theme is set too and pushed at once when an overlay
                        // exists.
                        settings.Theme = Settings.Themes.Contains(Json.Str(msg, "v")) ? Json.Str(msg, "v") : "red";
                        settings.Save();
                        Overlay.SetTheme(settings.Theme);
                        if (overlay != null) overlay.Push(false);
                        break;
                    case "recentEmojis":
                        var emojiList = Json.Str(msg, "list") ?? "";
                        // Cut to 400 characters. The settings file is written only when the list
                        // actually changed.
                        if (emojiList.Length > 400) emojiList = emojiList.Substring(0, 400);
                        if (emojiList == (settings.RecentEmojis ?? "")) break;
                        settings.RecentEmojis = emojiList;
                        settings.Save();
                        break;
                    case "voteSoundSetting":
                        settings.VoteSound = Json.Bool(msg, "on");
                        settings.Save();
                        State(new Dictionary<string, object> { ["voteSound"] = settings.VoteSound });
                        break;
                    case "shareProfile":
                    case "copyProfileLink":
                        var profileName = Json.Str(msg, "name") ?? "";
                        // Only 1 to 32 word characters or hyphens pass. Anything else is dropped
                        // silently before it reaches the clipboard or a link.
                        if (!Regex.IsMatch(profileName, "^[\\w-]{1,32}$")) break;
                        Clipboard.SetText("https://game-site.example/u/" + profileName);
                        Toast("good", "Profile link copied", "game-site.example/u/" + profileName);
                        if (Json.Str(msg, "cmd") == "shareProfile")
                        {
                            try
                            {
                                // Opens Discord's direct-message view through its URI scheme. If
                                // nothing handles the scheme, the exception is ignored and the
                                // copied link remains.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("discord://-/channels/@me") { UseShellExecute = true });
                            }
                            catch (Exception) { }
                        }
                        break;
                    case "warnSeen":
                        await WarningSeen(Json.Long(msg, "id"));
                        break;
                    case "openFilesList":
                        var uiLang = UiLanguage();
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            "https://game-site.example/" + (Array.IndexOf(SiteLanguages, uiLang) < 0 ? "" : uiLang + "/") + "#files") { UseShellExecute = true });
                        break;
                    case "updateLauncher":
                        await UpdateLauncher();
                        break;
                    case "play":
                        await Play();
                        break;
                    case "serversTab":
                        // Only the open tab refreshes.
                        if (Json.Bool(msg, "on"))
                        {
                            serversTimer.Start();
                            await RefreshServers();
                        }
                        else serversTimer.Stop();
                        break;
                    case "friend":
                        await FriendAction(Json.Str(msg, "action"), Json.Str(msg, "username"), Json.Str(msg, "code"));
                        break;
                    case "hostPublic":
                        await HostPublic(Json.Str(msg, "role"));
                        break;
                    case "join":
                        // The port arrives as a JSON number read as long and is narrowed to int.
                        await JoinFriend((int)Json.Long(msg, "port"), Json.Str(msg, "from"),
                            Json.Bool(msg, "dlc"), Json.Str(msg, "map"), Json.Str(msg, "host"));
                        break;
                    case "pageError":
                        // A script error on the page, otherwise invisible.
                        Log.Write("page error: " + Json.Str(msg, "message"));
                        break;
                    case "dlc":
                        await SetDlc(Json.Str(msg, "id"), Json.Bool(msg, "on"));
                        break;
                    case "dlcAll":
                        // Queues every DLC in the manifest that is not already on. With no
                        // manifest loaded, null is passed instead of a list.
                        await QueueDlc(updater?.Manifest == null ? null
                            : Json.Objs(updater.Manifest, "dlc")
                                .Select(p => Json.Str(p, "id"))
                                .Where(id => !settings.DlcOn(id)).ToList());
                        break;
                    case "dlcUnqueue":
                        // Removes the first matching id; an id not in the queue changes nothing,
                        // but the queue is still resent.
                        dlcQueue.Remove(Json.Str(msg, "id"));
                        SendDlcQueue();
                        break;
                    case "dlcStop":
                        dlcQueue.Clear();
                        SendDlcQueue();
                        break;
                    case "uninstall":
                        await UninstallRevival();
                        break;
                    case "verify":
                        await VerifyFiles();
                        break;
                    case "deleteAccount":
                        await AccountDeletion(true);
                        break;
                    case "deleteCancel":
                        await AccountDeletion(false);
                        break;
                    case "testVersion":
                        // Saved before ApplyTestChannel runs, so the channel switch sees the new
                        // choice.
                        settings.TestVersion = Json.Bool(msg, "on");
                        settings.Save();
                        await ApplyTestChannel(null, true);
                        break;
                    case "discordActivity":
                        settings.DiscordActivity = Json.Bool(msg, "on");
                        settings.Save();
                        State(new Dictionary<string, object> { ["discordActivity"] = settings.DiscordActivity });
                        UpdateDiscord();
                        break;
                    case "discordShowLevel":
                        settings.DiscordShowLevel = Json.Bool(msg, "on");
                        settings.Save();
                        State(new Dictionary<string, object> { ["discordShowLevel"] = settings.DiscordShowLevel });
                        UpdateDiscord();
                        break;
                    case "discordCard":
                        discordCard = Json.Obj(msg, "card");
                        UpdateDiscord();
                        break;
                    case "discordGroup":
                        discordGroup = Json.Obj(msg, "group");
                        UpdateDiscord();
                        break;
                    case "dx11":
                        SetDx11(Json.Bool(msg, "on"));
                        break;
                    case "setLanguage":
                        SetLanguage(Json.Str(msg, "lang"));
                        break;
                    case "minimizeOnPlay":
                        settings.MinimizeOnPlay = Json.Bool(msg, "on");
                        settings.Save();
                        Log.Write("minimize on play: " + (settings.MinimizeOnPlay ? "on" : "off"));
                        State(new Dictionary<string, object> { ["minimizeOnPlay"] = settings.MinimizeOnPlay });
                        break;
                    case "dx11On":
                        SetDx11(true);
                        Toast("good", "DirectX 11 on", "The game starts with DirectX 11 from now on: press PLAY.");
                        break;
                    case "discordLink":
                        await LinkDiscord();
                        break;
                    case "discordSignIn":
                        await DiscordSignIn();
                        break;
                    case "discordSignInCancel":
                        // Stops the poll.
                        dcLoginId = null;
                        dcGeneration++;
                        State(new Dictionary<string, object> { ["dcSignIn"] = "idle" });
                        break;
                    case "discordRegister":
                        await DiscordRegister(Json.Str(msg, "username"));
                        break;
                    case "forgot":
                        await ForgotPassword(Json.Str(msg, "login"));
                        break;
                    case "setEmail":
                        await SetEmail(Json.Str(msg, "email"));
                        break;
                    case "confirmEmail":
                        await ConfirmEmail(Json.Str(msg, "code"));
                        break;
                    case "setPassword":
                        await SetPassword(Json.Str(msg, "current"), Json.Str(msg, "password"));
                        break;
                    case "setUsername":
                        await SetUsername(Json.Str(msg, "username"));
                        break;
                    case "maxProgress":
                        await MaxProgress();
                        break;
                    case "bug":
                        await SendBug(Json.Str(msg, "category"), Json.Str(msg, "text"),
                            Json.Bool(msg, "logs"), Json.Strs(msg, "images").ToList(),
                            Json.Str(msg, "ref"), Json.Str(msg, "tag"));
                        break;
                    case "openBugs":
                        // The flag is set before the reports load, so the page is open when they
                        // arrive. The cheats view below uses the same LoadReports call.
                        bugsOpen = true;
                        State(new Dictionary<string, object> { ["type"] = "openBugs" });
                        await LoadReports(false);
                        break;
                    case "bugsClosed":
                        bugsOpen = false;
                        break;
                    case "bugMessage":
                        await SendBugMessage(Json.Long(msg, "id"), Json.Str(msg, "text"),
                            Json.Bool(msg, "logs"), Json.Strs(msg, "images").ToList());
                        break;
                    case "openCheats":
                        cheatsOpen = true;
                        State(new Dictionary<string, object> { ["type"] = "openCheats" });
                        await LoadReports(false);
                        break;
                    case "cheatsClosed":
                        cheatsOpen = false;
                        break;
                    case "pickClip":
                        PickClip("cheat");
                        break;
                    case "pickReportClip":
                        PickClip("report");
                        break;
                    case "pickBugClip":
                        PickClip("bug");
                        break;
                    case "clearBugClip":
                        RemoveClip(bugClips, msg, "bugClips");
                        break;
                    case "clearReportClip":
                        // Single clips are cleared by forgetting the path; list clips go through
                        // RemoveClip, which also updates the page's list.
                        reportClip = null;
                        break;
                    case "reportClipUpload":
                        await ReportClipUpload(msg);
                        break;
                    case "clearClip":
                        cheatClip = null;
                        break;
                    case "cheat":
                        await SendCheat(Json.Str(msg, "reported"), Json.Str(msg, "text"),
                            Json.Strs(msg, "images").ToList(),
                            Json.Str(msg, "ref"), Json.Str(msg, "reason") ?? "cheating");
                        break;
                    case "viewLogs":
                        await ViewLogs(Json.Long(msg, "id"), Json.Long(msg, "event"));
                        break;
                    case "cheatMessage":
                        await SendCheatMessage(Json.Long(msg, "id"), Json.Str(msg, "text"),
                            Json.Strs(msg, "images").ToList());
                        break;
                    case "pickMsgClip":
                        PickClip("msg");
                        break;
                    case "clearMsgClip":
                        RemoveClip(msgClips, msg, "msgClips");
                        break;
                    case "community":
                        await CommunityCall(msg);
                        break;
                    case "communityImage":
                        await CommunityImage(msg);
                        break;
                    case "profileImage":
                        await ProfileImage(msg);
                        break;
                    case "activity":
                        // The page reports whether the user is away, and PushPresence(false) sends
                        // the new presence at once instead of waiting for the 5 s tick.
                        uiAway = Json.Bool(msg, "away");
                        await PushPresence(false);
                        break;
                    case "ready":
                        // Startup waits for the page's ready message, so the state it sends has a
                        // listening page to go to.
                        await Startup();
                        break;
                }
            }
            catch (Exception ex)
            {
                // The log gets the full exception with its stack, and the toast shows only the
                // message.
                Log.Write("error: " + ex);
                Toast("bad", "Something went wrong", ex.Message);
            }
        }
    }
}
