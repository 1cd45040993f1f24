/*
 * Handles what the launcher does around the running game and for the signed-in player. It checks
 * for a newer game build while the game runs and builds the Discord rich presence card. It also
 * applies each friends view from the server: state goes to the page, and orders go to the game as
 * commands written into text files in its Win64 folder, mainly revival-map-command.txt, where each
 * write replaces the command before it. Fields such as outdatedShown, lastHostOrder, lastQpOffer,
 * lastResumeOrder and seenInvites make each new build, order or invite act only once. Verify and
 * uninstall both refuse to start while busy, while playing or while the game runs, and hold busy
 * until they end.
 */
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EvreBex
{
    partial class ShellForm : Form
    {
        /// <summary>
        /// Does nothing unless the game process is up, the configured folder is a game root and an
        /// installed build is known. Otherwise it loads the manifest, and when the manifest names a
        /// build different from the installed one and not yet announced, it tells the game through
        /// command files and shows one toast.
        /// </summary>
        async Task CheckWhilePlaying()
        {
            if (!GameInstall.IsRunning() || !GameInstall.IsGameRoot(settings.GameRoot) || settings.GameBuild == null) return;
            try
            {
                var check = new Updater(settings, (t, f) => { }); // fetches the manifest only
                await check.LoadManifest();
                if (updater == null) updater = check;             // keep it for the pause right after the game closes
                // An updater kept from earlier gets this fresher manifest so later steps see the
                // newest build; an updater whose manifest is still null is left as it is.
                if (!ReferenceEquals(updater, check) && updater.Manifest != null) updater.Manifest = check.Manifest;
                var build = Updater.BuildOf(check.Manifest);
                // Example: installed build A, manifest build B. The first call writes the files
                // and sets outdatedShown to B, and later calls return here until the manifest
                // names yet another build.
                if (build == null || build == settings.GameBuild || build == outdatedShown) return;
                outdatedShown = build;
                Log.Write("game update published while playing: " + settings.GameBuild + " -> " + build);
                // The game reads this command file, and writing it replaces any command still
                // waiting there.
                File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"), "outdated update");
                // The second file holds a current= line and a new= line with the two version
                // strings for the game to show.
                File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-update.txt"),
                    "current=" + settings.GameVersion + "\nnew=" + Json.Str(check.Manifest, "version") + "\n");
                Toast("info", "Game update available", "Close Propnight and press PLAY to install it.", 9000);
            }
            catch (Exception e) { Log.Write("update check while playing: " + e.Message); }
        }

        // ---------- Discord rich presence (game side) ----------
        // a map name may end in " (Reborn)" or " (2022)": the art is the same without it
        static bool MapImage(string map, out string image)
        {
            if (MapImages.TryGetValue(map, out image)) return true;
            // The exact name is tried first, then the name with a trailing " (Reborn)" or "
            // (2022)" removed, so "Camp (2022)" looks up "Camp".
            return MapImages.TryGetValue(Regex.Replace(map ?? "", @" \((Reborn|2022)\)$", ""), out image);
        }
        // Discord shows what you play to your friends; the Software settings can turn it off for good.
        bool DiscordOn { get { return signedIn && settings.DiscordActivity; } }

        /// <summary>
        /// One button in the shape the presence payload uses: a label and a url.
        /// </summary>
        static Dictionary<string, object> RpcButton(string label, string url)
        {
            return new Dictionary<string, object> { {"label", label}, {"url", url} };
        }

        // your own avatar as a PNG
        static string AvatarPng(string url)
        {
            // Only avatar URLs on the launcher API host pass: social images named c plus one to
            // three digits, or profile images with a 24-digit hex id, ending in .webp or .gif.
            // Anything else gives null, and then no small image is set.
            if (url == null || !Regex.IsMatch(url, @"^https://api\.launcher-site\.example/app/(social-img/c\d{1,3}|profile-img/[0-9a-f]{24})\.(webp|gif)$")) return null;
            // Only the extension changes, so a .../profile-img/<id>.webp URL becomes the same path
            // ending in .png.
            return Regex.Replace(url, @"\.(webp|gif)$", ".png");
        }

        /// <summary>
        /// Builds the presence payload and hands it to discord.Set. It picks the first card that
        /// applies: hidden card, group search, solo menu or launcher, then the player's own game.
        /// activityKey and activitySince keep Discord's elapsed timer running while the kind of
        /// activity stays the same.
        /// </summary>
        void UpdateDiscord()
        {
            // When presence is off, it is cleared once and the key is reset, so the timer starts
            // fresh when presence is turned back on.
            if (!DiscordOn) { if (activityShown) { activityShown = false; activityKey = null; discord.Set(null); } return; }
            activityShown = true;
            // The process check makes a game started outside the launcher count as live too.
            bool live = playing || GameInstall.IsRunning();
            var mine = lastFriendsView != null ? Json.Obj(lastFriendsView, "you") : null;
            var own = live && mine != null ? Json.Obj(mine, "session") : null; // a two-player game has its own card

            var card = discordCard;
            // The card is hidden when presence is "invisible", or when showActivity is present and
            // false; a card without showActivity is not hidden.
            bool hiddenCard = card != null && (Json.Str(card, "presence") == "invisible" || (card.ContainsKey("showActivity") && !Json.Bool(card, "showActivity")));
            string myName = card != null ? Json.Str(card, "name") : null;
            string avatar = AvatarPng(card != null ? Json.Str(card, "avatar") : null);
            // Level 0 means the level is left out of the details line, which happens when the
            // setting is off, there is no card or the card has no level.
            long level = settings.DiscordShowLevel && card != null && card.ContainsKey("level") ? Json.Long(card, "level") : 0;
            // "Unranked" is dropped so the solo state line falls back to the location alone.
            string rank = settings.DiscordShowLevel && card != null ? Json.Str(card, "rank") : null; if (rank == "Unranked") rank = null;

            var logoButton = RpcButton("Get EvreBex", SiteUrl);
            // The profile button needs a public page and a known name; the name is URL-escaped
            // into the path.
            var profileButton = card != null && Json.Bool(card, "publicPage") && myName != null
                ? RpcButton("View profile", "https://launcher-site.example/u/" + Uri.EscapeDataString(myName)) : null;
            var assets = new Dictionary<string, object> { { "large_image", "https://launcher-site.example/img/discord-icon.png" },
                                                          { "large_text", "EvreBex" } };
            var rpc = new Dictionary<string, object> { { "assets", assets } };
            var buttons = new List<object>();
            // claim is called in every card except the hidden one, after that card sets its
            // assets. In the game card it therefore replaces the corner logo with the avatar
            // whenever an avatar exists.
            Action claim = () => { if (avatar != null) { assets["small_image"] = avatar; assets["small_text"] = myName; } };

            string key = null;
            // A group search shows only when the card is not hidden and the player has no session
            // of their own; a session of their own wins over the group.
            var group = hiddenCard || own != null ? null : discordGroup;
            // Counts squad members, or 0 without a squad.
            int squadSize = lastFriendsView != null && Json.Obj(lastFriendsView, "squad") != null
                      ? Json.Objs(Json.Obj(lastFriendsView, "squad"), "members").Count() : 0;
            if (hiddenCard)
            {
                rpc["details"] = "Playing EvreBex"; buttons.Add(logoButton); key = "hidden";
            }
            else if (group != null)
            {
                var want = new List<string>();
                if (Json.Bool(group, "killer")) want.Add("a killer");
                int survivors = (int)Json.Long(group, "survivors");
                // With killer true and 2 survivors, the details read "Looking for a killer and 2
                // survivors".
                if (survivors > 0) want.Add(survivors == 1 ? "1 survivor" : survivors + " survivors");
                rpc["details"] = "Looking for " + string.Join(" and ", want);
                rpc["state"] = (Json.Str(group, "mode") == "ranked" ? "Ranked" : "Unranked") + " · in a group";
                // The squad count is clamped to 1..5 of 5, so an empty squad still shows 1/5.
                rpc["party"] = new Dictionary<string, object> { { "id", "group-" + Json.Str(group, "id") }, { "size", new int[] { Math.Max(1, Math.Min(5, squadSize)), 5 } } };
                claim();
                buttons.Add(RpcButton("Join the group", "https://launcher-site.example/group/" + Json.Str(group, "id")));
                // The second button is the profile when there is one, otherwise the site.
                buttons.Add(profileButton ?? logoButton);
                key = "group:" + Json.Str(group, "id");
            }
            else if (own == null)
            {
                string where = live ? "in the menu" : "in the launcher";      // solo: no game of your own
                if (myName != null)
                {
                    rpc["details"] = level > 0 ? myName + " · Level " + level : myName;
                    // With a rank the state reads like "Gold · in the menu"; without one it is the
                    // location with its first letter raised, "In the menu".
                    rpc["state"] = rank != null ? rank + " · " + where : char.ToUpper(where[0]) + where.Substring(1);
                }
                else rpc["details"] = char.ToUpper(where[0]) + where.Substring(1);
                claim();
                if (profileButton != null) buttons.Add(profileButton);
                buttons.Add(logoButton);
                // Separate keys for menu and launcher make the timer restart when the game starts
                // or closes.
                key = live ? "menu" : "launcher";
            }
            else
            {
                string map = MapName(Json.Str(own, "map"));
                bool match = Json.Str(own, "phase") == "match";
                // The player count is clamped to 1..5.
                int players = (int)Math.Max(1, Math.Min(5, Json.Long(own, "players")));
                rpc["details"] = (match ? "In a match" : "In the lobby") + " · " + map;
                // Hosting is read from the player's own object, not from the session.
                rpc["state"] = (Json.Bool(mine, "hosting") ? "Hosting a " : "In a ") + (Json.Bool(own, "public") ? "public" : "private") + " game";
                rpc["party"] = new Dictionary<string, object> { { "id", Json.Str(own, "id") }, { "size", new int[] { players, 5 } } };
                string image;
                if (MapImage(map, out image))
                {
                    assets["large_image"] = "https://launcher-site.example/img/maps/" + image + ".jpg";
                    assets["large_text"] = map;
                    assets["small_image"] = "https://launcher-site.example/img/discord-icon.png";   // our logo in the corner
                    assets["small_text"] = "EvreBex";
                }
                claim();
                // A Join button is offered only for a public lobby with room: not in a match and
                // fewer than 5 players.
                if (!match && Json.Bool(own, "public") && players < 5)
                    buttons.Add(RpcButton("Join the game", "https://launcher-site.example/join/" + Json.Str(own, "id")));
                if (profileButton != null) buttons.Add(profileButton);
                buttons.Add(logoButton);                 // the site, always the last button
                // The phase is part of the key, so moving from lobby to match restarts the timer.
                key = "game:" + Json.Str(own, "id") + ":" + (match ? "match" : "lobby");
            }

            // At most two buttons are sent, and Take(2) keeps the first two. In the game card,
            // Join plus profile therefore drops the site button.
            rpc["buttons"] = buttons.Take(2).ToArray();
            if (key != activityKey) { activityKey = key; activitySince = DateTime.UtcNow; }
            // The start time is whole Unix seconds, counted from activitySince in UTC.
            rpc["timestamps"] = new Dictionary<string, object> { { "start", (long)(activitySince - new DateTime(1970, 1, 1)).TotalSeconds } };
            discord.Set(rpc);
        }

        // ---------- overlay ----------
        void ApplyFriends(Dictionary<string, object> f)
        {
            friendsEtag = Json.Str(f, "etag");
            lastFriendsView = f;
            // Every session seen here is passed to RememberBuild: friends', invites', and the
            // squad's follow target, which can be null when an entry has none.
            foreach (var p in Json.Objs(f, "friends")) RememberBuild(Json.Obj(p, "session"));
            foreach (var inv in Json.Objs(f, "invites")) RememberBuild(Json.Obj(inv, "session"));
            var squad = Json.Obj(f, "squad"); RememberBuild(squad != null ? Json.Obj(squad, "follow") : null);
            // The inGame flag is added to the view before it goes to the page through State.
            f["inGame"] = playing || GameInstall.IsRunning();
            State(new Dictionary<string, object> { { "friends", f } });
            CheckBugs(f);
            CheckPatchNotes(f);
            CheckWarnings();

            var summary = string.Join(",", Json.Objs(f, "friends").Select(p => Json.Str(p, "username") + ":" + Json.Str(p, "status")))
                   + " | in " + string.Join(",", Json.Strs(f, "incoming")) + " | out " + string.Join(",", Json.Strs(f, "outgoing"));
            // The summary of friend statuses and pending requests is logged only when it changes,
            // so repeated polls do not fill the log.
            if (summary != lastFriendsKey) { Log.Write("friends: " + summary); lastFriendsKey = summary; }
            var you = Json.Obj(f, "you");
            // The player's own session, or null without one, decides the visibility written for
            // the game.
            WriteGameVisibility(you != null ? Json.Obj(you, "session") : null);
            overlayFriends = Json.Objs(f, "friends").ToList();
            OverlayFriendsSeen(f);

            // Cleared before the squad and lobby steps, and set again only by an invite not seen
            // before in the loop below, ahead of InviteSound.
            freshInvite = false;
            ApplySquad(f);
            ApplyLobby(f);
            var me = Json.Obj(f, "you");
            // A proof and port in the view are stored and SendAddressProof(false) is called on
            // every view that carries them, not only when they change.
            if (me != null && Json.Str(me, "proof") != null && me.ContainsKey("proofPort") && me["proofPort"] != null)
            { addressProof = Json.Str(me, "proof"); addressProofPort = (int)Json.Long(me, "proofPort"); SendAddressProof(false); }
            // no game found: the game hosts a public one that other searching players join
            var order = Json.Obj(f, "hostOrder");
            // A host order acts once per id and only while the game runs from the configured
            // folder. The id is recorded before the write, so a failed write is not retried for
            // the same id.
            if (order != null && Json.Str(order, "id") != lastHostOrder && GameInstall.IsRunning() && GameInstall.IsGameRoot(settings.GameRoot))
            {
                lastHostOrder = Json.Str(order, "id");
                // The map keeps only letters and digits and the role only letters, defaulting to
                // "any", so "Camp-2" becomes "Camp2" and the command keeps its space-separated
                // fields.
                string map = new string((Json.Str(order, "map") ?? "").Where(char.IsLetterOrDigit).ToArray());
                string role = new string((Json.Str(order, "role") ?? "any").Where(char.IsLetter).ToArray());
                try
                {
                    File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"), "hostpublic " + map + " " + role);
                    Toast("info", "No game found",
                        "Creating a public game on " + MapName(map) + ": other players searching will join you.",
                        8000);
                    Log.Write("quick play: hosting a public game on " + map + " as " + role);
                }
                catch (IOException e) { Log.Write("host order: " + e.Message); }
            }
            // a far game: the game offers it with its ping
            var offer = Json.Obj(f, "qpOffer");
            // A quick play offer likewise acts once per id, only while the game runs from the
            // configured folder.
            if (offer != null && Json.Str(offer, "id") != lastQpOffer
                && GameInstall.IsRunning() && GameInstall.IsGameRoot(settings.GameRoot))
            {
                lastQpOffer = Json.Str(offer, "id");
                string id = new string((Json.Str(offer, "id") ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
                // The map name keeps spaces and parentheses and is written last, so its spaces
                // cannot shift the id, ping and player fields before it.
                string map = new string(MapName(Json.Str(offer, "map")).Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '(' || c == ')').ToArray());
                try
                {
                    File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"),
                        string.Format("qpoffer {0} {1} {2} {3}", id, Json.Long(offer, "ping"), Json.Long(offer, "players"), map));
                    Log.Write(string.Format("quick play: far game offered ({0} ms)", Json.Long(offer, "ping")));
                }
                catch (IOException e) { Log.Write("quick play offer: " + e.Message); }
            }
            var resume = Json.Obj(f, "resumeOrder");
            // For the "gone" role, names keep letters, digits, _ and -, empty names are dropped,
            // and the rest are joined with commas.
            string goneNow = resume != null && Json.Str(resume, "role") == "gone"
                ? string.Join(",", Json.Strs(resume, "names").Select(n => new string(n.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray())).Where(n => n.Length > 0)) : "";
            // The names are part of the once-only key, so a new list of leavers for the same id
            // and role acts again.
            if (resume != null && Json.Str(resume, "id") + Json.Str(resume, "role") + goneNow != lastResumeOrder
                && GameInstall.IsRunning() && GameInstall.IsGameRoot(settings.GameRoot))
            {
                lastResumeOrder = Json.Str(resume, "id") + Json.Str(resume, "role") + goneNow;
                // The snapshot keeps letters, digits and the characters |,.=:_- only.
                string snap = new string((Json.Str(resume, "snap") ?? "").Where(c => char.IsLetterOrDigit(c) || "|,.=:_-".IndexOf(c) >= 0).ToArray());
                string map = new string((Json.Str(resume, "map") ?? "").Where(char.IsLetterOrDigit).ToArray());
                string host = Json.Str(resume, "host") ?? "";
                string command = null;
                // Host needs a map. Join needs a dotted IPv4 host whose four parts have one to
                // three digits, with a trailing space trimmed when hostName is emptied. Gone needs
                // at least one name, and cancel also sets hostLeftUntil 40 seconds ahead. Any
                // other case gives no command, although the key is already recorded.
                if (Json.Str(resume, "role") == "host" && map.Length > 0)
                    command = "resumehost " + map + " " + (Json.Str(resume, "visibility") == "public" ? "public" : "private");
                else if (Json.Str(resume, "role") == "join" && Regex.IsMatch(host, @"^\d{1,3}(\.\d{1,3}){3}$"))
                    command = ("resumejoin " + host + " " + Json.Long(resume, "port") + " " + new string((Json.Str(resume, "hostName") ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray())).TrimEnd();
                else if (Json.Str(resume, "role") == "gone" && goneNow.Length > 0)
                    command = "resumegone " + goneNow;
                else if (Json.Str(resume, "role") == "cancel")
                { command = "resumecancel"; hostLeftUntil = DateTime.UtcNow.AddSeconds(40); }
                if (command != null)
                {
                    try
                    {
                        string win64 = GameInstall.Win64(settings.GameRoot);
                        // The snapshot file is written only for host and join, and before the
                        // command file the game acts on.
                        if (Json.Str(resume, "role") == "host" || Json.Str(resume, "role") == "join")
                            File.WriteAllText(Path.Combine(win64, "revival-resume.txt"), snap);
                        File.WriteAllText(Path.Combine(win64, "revival-map-command.txt"), command);
                        if (Json.Str(resume, "role") == "host")
                            Toast("info", "The host left the match", "You host it now on " + MapName(map) + ": the others are coming back.", 8000);
                        else if (Json.Str(resume, "role") == "join")
                            Toast("info", "The host left the match", "The match goes on at another player's game: joining it.", 8000);
                        // The resume command is logged only after both files are written.
                        Log.Write("match resume: " + command);
                    }
                    catch (IOException e) { Log.Write("match resume: " + e.Message); }
                }
            }
            foreach (var inv in Json.Objs(f, "invites"))
            {
                // An invite is keyed by sender and time, and seenInvites.Add returns false for a
                // key already held, so each invite is handled once while its key stays there.
                string key = Json.Str(inv, "from") + "|" + Json.Str(inv, "at");
                if (seenInvites.Add(key))
                {
                    freshInvite = true;
                    var ses = Json.Obj(inv, "session");
                    // The toast's Join action carries port, host, dlc and map for the join that
                    // follows.
                    Toast("info", Json.Str(inv, "from") + " invites you",
                        string.Format("{0} · {1}/5 players", MapName(Json.Str(ses, "map")), Json.Long(ses, "players")),
                        30000,
                        new Dictionary<string, object> { { "label", "Join" }, { "cmd", "join" }, { "port", Json.Long(ses, "port") }, { "from", Json.Str(inv, "from") }, { "dlc", Json.Bool(ses, "dlc") }, { "map", MapName(Json.Str(ses, "map")) }, { "host", Json.Str(ses, "host") } });
                    // The tray balloon appears only when the window is hidden or minimized and the
                    // launcher is not playing.
                    if (!Visible || WindowState == FormWindowState.Minimized) if (!playing) tray.ShowBalloonTip(10000, Json.Str(inv, "from") + " invites you", "Open the launcher to join.", ToolTipIcon.Info);

                    // With the game open the overlay shows the invite itself (with a Join button)
                    // so you never have to alt-tab back to the launcher.
                    bool inGame = GameInstall.IsRunning() && GameInstall.IsGameRoot(settings.GameRoot);
                    // In game, either the overlay takes the invite or a command file hands it to
                    // the game itself; both paths skip invites that VersionBlocked rejects.
                    if (inGame && OverlayTakesInvites())
                    {
                        if (!VersionBlocked((int)Json.Long(ses, "port"), Json.Str(inv, "from")))
                        {
                        // The invite is stored with its arrival time under the same key the Join
                        // and Later actions use.
                        overlayInvites[key] = new Dictionary<string, object> { { "from", Json.Str(inv, "from") }, { "map", MapName(Json.Str(ses, "map")) }, { "players", Json.Long(ses, "players") }, { "port", Json.Long(ses, "port") }, { "dlc", Json.Bool(ses, "dlc") }, { "host", Json.Str(ses, "host") }, { "at", DateTime.UtcNow } };
                        if (settings.OverlayNotifyInvites)
                            overlay.Notify(Json.Str(inv, "from"), "invites you", string.Format("{0} {1}/5", MapName(Json.Str(ses, "map")), Json.Long(ses, "players")), true, 8.0,
                                new Dictionary<string, object> { { "cmd", "joinInvite" }, { "key", key }, { "label", "Join" } },
                                new Dictionary<string, object> { { "cmd", "laterInvite" }, { "key", key }, { "label", "Later" } });
                        // The overlay is pushed even when invite notices are turned off, so its
                        // invite list still updates.
                        overlay.Push(false);
                        }
                    }
                    else if (inGame && !VersionBlocked((int)Json.Long(ses, "port"), Json.Str(inv, "from")))
                    {
                        // The sender keeps letters, digits, _ and -, and the map keeps letters,
                        // digits, spaces and parentheses. Together they form "who|map", with
                        // "|host" added for an IPv4 host; the pack field is ClassicPackOf the map
                        // or "1" for DLC, and "0" without DLC.
                        string who = new string((Json.Str(inv, "from") ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
                        string map = new string(MapName(Json.Str(ses, "map")).Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '(' || c == ')').ToArray());
                        try
                        {
                            // The host's address rides along when it is an IPv4 address
                            File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"),
                                string.Format("invite {0} {1} {2} {3}|{4}{5}",
                                    Json.Long(ses, "port"), Json.Bool(ses, "dlc") ? (ClassicPackOf(Json.Str(ses, "map")) ?? "1") : "0", Json.Long(ses, "players"), who, map,
                                    IsIPv4(Json.Str(ses, "host")) ? "|" + Json.Str(ses, "host") : ""));
                        }
                        catch (IOException e) { Log.Write("invite to game: " + e.Message); }
                    }
                }
            }
            // Runs after every invite has been looked at.
            InviteSound(f);
        }

        void Restored()
        {
            // Force WebView2 to paint again (it can come back fully transparent after minimizing)
            if (web.CoreWebView2 != null) { web.Visible = false; web.Visible = true; }
            // Refreshes the friends view after the forced repaint.
            RefreshFriends();
        }

        // ---------- game files ----------
        async Task VerifyFiles()
        {
            // Verify refuses to run during another task or while the game runs; without a game
            // folder it opens the folder picker.
            if (busy || playing || GameInstall.IsRunning()) { Toast("warn", "Not now", "Close the game and wait for the current task to finish."); return; }
            if (!GameInstall.IsGameRoot(settings.GameRoot)) { PickFolder(); return; }
            busy = true;
            try
            {
                var work = new Updater(settings, (text, f) => PlayButton("update", "VERIFYING", text, f));
                await work.LoadManifest();
                // A pending launcher update stops the verify. The updater and the update are kept
                // so the UPDATE button can install it.
                if (work.LauncherUpdate() != null)
                {
                    updater = work; launcherUpdate = work.LauncherUpdate(); SendUpdateState(false);
                    Toast("warn", "Update required", "Install the new launcher first: press UPDATE."); return;
                }
                settings.ForgetHashes(settings.GameRoot);         // hashes are proven again, not trusted
                var plan = await work.Plan(settings.GameRoot);    // re-hashes the whole install dir
                // Counts the manifest files this updater wants, used only in the log and the
                // messages.
                int total = Json.Objs(work.Manifest, "files").Count(work.Wanted);
                await UpdateAndClean(work, plan);
                // An empty list, not null, records that nothing is pending after the repair.
                gamePlan = new List<Dictionary<string, object>>();  // everything is proven
                exePatchPending = false;
                manifestVersion = Json.Str(work.Manifest, "version");
                Log.Write(string.Format("verify: {0} file(s) checked, {1} repaired", total, plan.Count)
                    + (plan.Count > 0 ? ": " + string.Join(", ", plan.Select(f => Json.Str(f, "path"))) : ""));
                if (plan.Count == 0) Toast("good", "Game files OK", string.Format("All {0} revival files are intact.", total), 7000);
                else Toast("good", "Game files repaired", string.Format("{0} of {1} file(s) were missing or damaged and were downloaded again.", plan.Count, total), 9000);
            }
            catch (Exception e) { Log.Write("verify failed: " + e.Message); Toast("bad", "Verify failed", e.Message, 9000); }
            finally { busy = false; SendUpdateState(false); ShowIdleButton(); }
        }

        // ---------- account deletion ----------
        void SendDeletion() { State(new Dictionary<string, object> { { "type", "deletion" }, { "status", deletionStatus } }); }
        /// <summary>
        /// ask true requests deletion and false cancels it. The status comes from the response's
        /// deletion object, or null without one, and SendDeletion runs on either outcome, so after
        /// a failure the page gets the status held before.
        /// </summary>
        async Task AccountDeletion(bool ask)
        {
            try
            {
                var r = ask ? await api.RequestDeletion() : await api.CancelDeletion();
                var deletion = Json.Obj(r, "deletion");
                deletionStatus = deletion != null ? Json.Str(deletion, "status") : null;
                if (ask) Toast("good", "Deletion requested", "The team will delete your account within a month. Until then you can still play, or cancel it in Settings.", 10000);
                else Toast("good", "Request cancelled", "Your account stays as it is.", 6000);
            }
            catch (ApiException e) { Toast("bad", "Not sent", e.Message, 8000); }
            catch (Exception e) { Log.Write("account deletion: " + e.Message); Toast("bad", "Not sent", "The server could not be reached. Try again later.", 8000); }
            SendDeletion();
        }

        // ---------- uninstall the revival: back to vanilla Propnight ---------
        async Task UninstallRevival()
        {
            if (busy || playing || GameInstall.IsRunning()) { Toast("warn", "Not now", "Close the game and wait for the current task to finish."); return; }
            if (!GameInstall.IsGameRoot(settings.GameRoot)) { Toast("info", "Nothing to uninstall", "No Propnight folder is set."); return; }
            busy = true;
            try
            {
                // A manifest already loaded is reused; otherwise one is fetched with a no-op
                // progress callback.
                if (updater == null || updater.Manifest == null)
                {
                    updater = new Updater(settings, (t, f) => { });
                    await updater.LoadManifest();    // tells the game files apart from the launcher copy
                }
                // The uninstall runs on the thread pool and returns the files that had no backup.
                List<string> missing = await Task.Run(() => updater.Uninstall(settings.GameRoot));
                // Set to null, unlike the empty list a verify leaves.
                gamePlan = null;
                if (missing.Count > 0)
                    Toast("warn", "Revival uninstalled", "Some original files had no backup: in Steam, Propnight › Properties › Installed files › Verify integrity.", 12000);
                else
                    Toast("good", "Revival uninstalled", "Propnight is back to its Steam files. Press PLAY to install the revival again.", 9000);
            }
            catch (Exception e) { Log.Write("uninstall failed: " + e.Message); Toast("bad", "Uninstall failed", e.Message, 9000); }
            finally { busy = false; }
            // Runs after the finally block, so the PLAY state is refreshed after a failed
            // uninstall too.
            await CheckUpdates(true);                // refresh the PLAY state
        }

        void SendDlcState()
        {
            // Nothing is sent until a manifest is loaded.
            if (updater == null || updater.Manifest == null) return;
            // Each pack lists its maps, and a map's image URL is filesUrl followed by the image's
            // sha256.
            var packs = Json.Objs(updater.Manifest, "dlc").Select(p => (object)new Dictionary<string, object> {
                { "id", Json.Str(p, "id") }, { "title", Json.Str(p, "title") }, { "description", Json.Str(p, "description") },
                { "size", Json.Long(p, "size") }, { "on", settings.DlcOn(Json.Str(p, "id")) },
                { "maps", Json.Objs(p, "maps").Select(m => (object)new Dictionary<string, object> {
                    { "name", Json.Str(m, "name") }, { "from", Json.Str(m, "from") },
                    { "image", Json.Str(updater.Manifest, "filesUrl") + (Json.Obj(m, "image") != null ? Json.Str(Json.Obj(m, "image"), "sha256") : null) } }).ToArray() } }).ToArray();
            State(new Dictionary<string, object> { { "dlc", packs } });
        }

        async Task UpdateAndClean(Updater work, List<Dictionary<string, object>> plan)
        {
            // The first pass gets the plan's byte total, so two files of 100 and 50 bytes pass 150
            // together with true. After the download, a second pass runs with default arguments.
            work.RemoveObsolete(settings.GameRoot, plan.Sum(f => Json.Long(f, "size")), true);
            await work.UpdateGame(settings.GameRoot, plan);
            work.RemoveObsolete(settings.GameRoot);
        }
    }
}
