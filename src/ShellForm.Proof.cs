/*
 * Forwards the game's proof answer to the server, surfaces unseen account warnings once the game
 * stops, and asks for confirmation before closing while the game runs. ProofAnswer waits for the
 * game to write an answer file, posts it through api, and then uploads any mod Lua files the
 * server names in its reply. CheckWarnings notices when the game stops, ShowWarning puts one
 * unseen warning on screen, and WarningSeen clears it and shows the next, so only one warning is
 * on screen at a time. The static tables hold resize edge codes, UI languages, map display names
 * and image slugs, and the allowed community paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Application = System.Windows.Forms.Application;
using Keys = System.Windows.Forms.Keys;

namespace EvreBex
{
    internal partial class ShellForm : Form
    {
        /// <summary>
        /// Edge names map to the Win32 non-client hit-test values, HTLEFT (10) through
        /// HTBOTTOMRIGHT (17).
        /// </summary>
        private static readonly Dictionary<string, int> HitTests = new Dictionary<string, int>
        {
            { "left", 10 }, { "right", 11 }, { "top", 12 }, { "topleft", 13 },
            { "topright", 14 }, { "bottom", 15 }, { "bottomleft", 16 }, { "bottomright", 17 }
        };
        private static readonly string[] Languages =
        {
            "en", "fr", "ru", "es", "de", "it", "pt-BR", "pl", "tr", "sv", "ko", "ja", "zh-CN", "zh-TW"
        };
        private static readonly string[] SiteLanguages = { "fr", "ru", "es", "de" };
        /// <summary>
        /// Keys are display names, and only some of the display values in MapNames appear here;
        /// "House (2022)", for example, does not.
        /// </summary>
        private static readonly Dictionary<string, string> MapImages = new Dictionary<string, string>
        {
            { "Abbey", "abbey" }, { "Farm (Night)", "farm-night" }, { "Circus", "circus" },
            { "Fantasticville", "fantasticville" }, { "Egypt", "egypt" }, { "Camp", "camp" },
            { "Dark Swamp", "dark-swamp" }, { "Kitchen", "kitchen" }, { "Goldhorn Mine", "golden-mine" },
            { "House", "mansion" }, { "Summer Camp", "camp-2022" }, { "Farm (Day)", "farm-day" },
            { "School", "school" }, { "Castle", "castle" }, { "Village", "village" }
        };
        /// <summary>
        /// Internal map identifiers map to display names, and several identifiers share one name:
        /// MansionReborn and House both give "House (2022)".
        /// </summary>
        private static readonly Dictionary<string, string> MapNames = new Dictionary<string, string>
        {
            { "BigAbbey", "Abbey" }, { "BigFarm", "Farm (Night)" }, { "BigCircus", "Circus" },
            { "SnowMain", "Fantasticville" }, { "BigEgypt", "Egypt" }, { "SummerCampMRG", "Camp" },
            { "YagaMap", "Dark Swamp" }, { "Kitchen", "Kitchen" }, { "GoldenMine", "Goldhorn Mine" },
            { "MansionReborn", "House (2022)" }, { "CampArena", "Summer Camp" }, { "Farm", "Farm (Day)" },
            { "School", "School (2022)" }, { "House", "House (2022)" }, { "Castle", "Castle" },
            { "Swamp", "Village" }, { "SchoolMerged", "School (Reborn)" }, { "RebornNewMansion", "House (Reborn)" },
            { "Abbey2021", "Abbey (2021)" }, { "Camp2021", "Camp (2021)" }, { "House2021", "House (2021)" },
            { "CampPreReborn", "Camp (Reborn Beta)" }, { "FarmPreReborn", "Farm (Reborn Beta)" },
            { "FarmPreRebornDay", "Farm (Reborn Beta, day)" }
        };
        /// <summary>
        /// Anchored at both ends, so only a whole listed path with the listed query forms matches.
        /// For example, social/avatars accepts one name plus up to 39 more joined by %2C, which
        /// allows 40 names of 1–32 word characters or hyphens each.
        /// </summary>
        private static readonly Regex CommunityPath = new Regex("^/revival/((suggestions(/seen)?|suggestion(/(vote|comment|delete|edit))?)(\\?id=\\d+)?|polls|poll/vote|notifications(/read)?|matches|match/report|player/report|friends/request-(squad|name)|match\\?ref=[mdh](%3A|:)[\\w-]{1,64}|social/profile(\\?u=[\\w-]{1,32})?|social/avatars\\?u=[\\w-]{1,32}(%2C[\\w-]{1,32}){0,39}|social/profile/edit|social/image/(delete|move)|social/leaderboard(\\?board=[a-z]{1,10}(&role=[a-z]{1,10})?(&country=[a-z]{2}(-[a-z]{3})?)?(&friends=1)?)?|lfg(/(post|close|ask|cancel|answer))?|messages(\\?with=[\\w-]{1,32}|/(send|read|mute|report|typing))|crews(/(mine|board|create|edit|join|cancel|answer|invite|invite-answer|role|remove|leave|disband|report))?|crew\\?id=\\d{1,10}|lobby/(create|invite|accept|decline|pick|vote|start|leave|kick))$");

        private bool DlcOff(string id)
        {
            return !settings.DlcOn(id);
        }

        /// <summary>
        /// Sends the account form back to the username step, marked as failed, with the given text.
        /// </summary>
        private void AccountFormError(string text)
        {
            State(new Dictionary<string, object>
            {
                { "accountForm", new Dictionary<string, object>
                    {
                        { "form", "username" }, { "ok", false }, { "text", text }
                    }
                }
            });
        }

        /// <summary>
        /// Reads the value at key as an invariant-culture float and clamps it to 0–1, so "1.7"
        /// gives 1 and "-3" gives 0. A missing or unparsable value gives 0.5.
        /// </summary>
        private static double Fraction(string key, Dictionary<string, object> m)
        {
            double value;
            if (!double.TryParse(Json.Str(m, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return 0.5;
            return Math.Max(0d, Math.Min(1d, value));
        }

        private void ShowUpdating(string text, double f)
        {
            PlayButton("update", "UPDATING", text, f, true, true);
        }

        private void ShowSyncing(string t)
        {
            // Passes -1 where ShowUpdating passes a progress fraction.
            PlayButton("play", "SYNCING", t, -1, true, true);
        }

        /// <summary>
        /// Waits for the game to write its answer file, sends it to the server, and uploads up to
        /// five Lua files from the Mods folder if the server asks for them. Any failure is logged
        /// and not thrown.
        /// </summary>
        private async Task ProofAnswer(string ticket, string answerPath, System.Diagnostics.Process game)
        {
            try
            {
                // RunContinuationsAsynchronously keeps the rest of this method from running inline
                // on the watcher or process-exit thread that sets the result.
                var written = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (var watcher = new FileSystemWatcher(Path.GetDirectoryName(answerPath), Path.GetFileName(answerPath)))
                {
                    // A file moved into place by rename counts as written, just as one created
                    // directly does.
                    watcher.Created += (s, e) => written.TrySetResult(true);
                    watcher.Renamed += (s, e) => written.TrySetResult(true);
                    // Watching starts before the existence check below, so a file that appears
                    // between the two is still noticed.
                    watcher.EnableRaisingEvents = true;
                    var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    game.Exited += (s, e) => exited.TrySetResult(true);
                    game.EnableRaisingEvents = true;
                    // Waits for the file, the game's exit, or eight minutes, whichever comes
                    // first.
                    if (!File.Exists(answerPath))
                        await Task.WhenAny(written.Task, exited.Task, Task.Delay(TimeSpan.FromMinutes(8)));
                }
                // A game exit or the timeout also ends the wait, so the file is checked again
                // here.
                if (!File.Exists(answerPath))
                {
                    Log.Write("proof: the game wrote no answer");
                    return;
                }
                Dictionary<string, object> answer = null;
                // An IOException, such as the writer still holding the file, triggers up to five
                // reads 200 ms apart. A parse error reaches the outer catch.
                for (var tries = 0; answer == null && tries < 5; tries++)
                {
                    try { answer = Json.Parse(File.ReadAllText(answerPath)); }
                    catch (IOException) { await Task.Delay(200); }
                }
                // Deleted before the null check, so an unreadable answer is discarded as well.
                File.Delete(answerPath);
                if (answer == null)
                {
                    Log.Write("proof: answer unreadable");
                    return;
                }
                var r = await api.ProofAnswer(ticket, answer);
                // A null reply or a missing "want" list means nothing more is requested.
                var want = (r == null ? null : Json.Strs(r, "want")?.ToList()) ?? new List<string>();
                if (want.Count == 0)
                {
                    Log.Write("proof: answer sent");
                    return;
                }
                var files = new Dictionary<string, object>();
                // Only the first five requested paths are considered. Each must be a relative path
                // under the Mods folder, end in .lua and contain no "..".
                foreach (var f in want.Take(5))
                {
                    if (!f.StartsWith("Propnight/Binaries/Win64/Mods/") || !f.EndsWith(".lua") || f.Contains(".."))
                        continue;
                    var p = Path.Combine(settings.GameRoot, f.Replace('/', Path.DirectorySeparatorChar));
                    try
                    {
                        // The share flags let the game keep the file open, write to it or delete
                        // it while it is being read.
                        using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // Reads at most 64 KiB, so a 100 000-byte file sends its first 65 536
                            // bytes. The loop is there because Read can return fewer bytes than
                            // asked.
                            var b = new byte[Math.Min(fs.Length, 64 * 1024)];
                            int n = 0;
                            while (n < b.Length)
                            {
                                var k = fs.Read(b, n, b.Length - n);
                                if (k <= 0) break;
                                n += k;
                            }
                            files[f] = Encoding.UTF8.GetString(b, 0, n);
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                if (files.Count > 0) await api.ProofContent(ticket, files);
                Log.Write($"proof: answer sent, {files.Count} file(s) asked sent");
            }
            catch (Exception e) { Log.Write("proof answer: " + e.Message); }
        }

        /// <summary>
        /// Returns the warnings in the last friends view that are not flagged as seen, or an empty
        /// list if the view or its warnings are absent.
        /// </summary>
        private List<Dictionary<string, object>> UnseenWarnings()
        {
            var items = lastFriendsView?.Obj("warnings")?.Objs("items");
            return (items ?? Enumerable.Empty<Dictionary<string, object>>()).Where(w => !w.Bool("seen")).ToList();
        }

        /// <summary>
        /// warnDue is set only when the game goes from running to stopped. It then stays set until
        /// the launcher is idle, the game is not running and a friends view is loaded, at which
        /// point one warning is shown.
        /// </summary>
        private void CheckWarnings()
        {
            var now = playing || GameInstall.IsRunning();
            if (lastInGame && !now) warnDue = true;
            lastInGame = now;
            if (!warnDue || now || busy || lastFriendsView == null)
                return;
            warnDue = false;
            ShowWarning();
        }

        /// <summary>
        /// Returns true if a warning is already on screen or one was just shown, and false if none
        /// is unseen. warnShown keeps a second warning from replacing the first.
        /// </summary>
        private bool ShowWarning()
        {
            if (warnShown != null) return true;
            var w = UnseenWarnings().FirstOrDefault();
            if (w == null) return false;
            var list = lastFriendsView.Obj("warnings");
            warnShown = w.Long("id");
            ShowFromTray();
            State(new Dictionary<string, object>
            {
                { "type", "warning" }, { "warning", w },
                { "count", list.Long("count") }, { "max", list.Long("max") }
            });
            Log.Write($"warning {warnShown} shown ({list.Long("count")}/{list.Long("max")})");
            return true;
        }

        /// <summary>
        /// Ignores any id other than the warning on screen. A server error is logged, and the
        /// warning is still marked seen locally.
        /// </summary>
        private async Task WarningSeen(long id)
        {
            if (warnShown != id) return;
            try
            {
                await api.WarningSeen(id);
            }
            catch (Exception e) { Log.Write("warning seen: " + e.Message); }
            foreach (var w in lastFriendsView?.Obj("warnings")?.Objs("items") ?? Enumerable.Empty<Dictionary<string, object>>())
                if (w.Long("id") == id) w["seen"] = true;
            warnShown = null;
            Log.Write($"warning {id} confirmed");
            if (lastFriendsView != null)
                State(new Dictionary<string, object> { { "friends", lastFriendsView } });
            // The next unseen warning is shown first, and a deferred Play resumes only when none
            // are left.
            if (ShowWarning()) return;
            if (warnResumePlay)
            {
                warnResumePlay = false;
                await Play();
            }
        }

        /// <summary>
        /// While the game runs, a user close with the web UI loaded is cancelled and a confirmation
        /// is shown instead. closeConfirmed lets the close go ahead, and other close reasons are
        /// not stopped.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (playing || GameInstall.IsRunning())
            {
                if (!closeConfirmed && e.CloseReason == CloseReason.UserClosing && web.CoreWebView2 != null)
                {
                    e.Cancel = true;
                    ShowFromTray();
                    State(new Dictionary<string, object> { { "type", "confirmClose" } });
                    return;
                }
            }
            base.OnFormClosing(e);
            // Resources are released only if the close goes ahead, which also covers a cancel made
            // by the base handler.
            if (!e.Cancel)
            {
                discord.Dispose();
                overlay?.Dispose();
                tray.Visible = false;   // without this the icon lingers until hovered
                tray.Dispose();
            }
        }
    }
}
