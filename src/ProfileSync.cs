using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvreBex
{
    // The profile follows the player between PCs. The game writes its save and rewrites it on every
    // change; this watches that file, uploads a changed one, and the server answers with what the
    // profile really is: its own copy, so nobody can edit coins or the store into existence.
    // A changed save is uploaded only once it has stopped changing for two seconds, so a save
    // that is still being written is never uploaded half-finished.
    internal class ProfileSync : IDisposable
    {
        private readonly Api api;
        private readonly Settings settings;
        private readonly Action<string> status;
        private FileSystemWatcher watcher;
        private Timer debounce;
        private string lastSent;

        // A save the server refused is put back as its own copy. When it cannot be written at that
        // moment (the game still holds it) it waits here and is put back once the game has closed.
        private byte[] restoreAfterExit;

        public ProfileSync(Api api, Settings settings, Action<string> status)
        {
            this.api = api;
            this.settings = settings;
            this.status = status;
        }

        /// <summary>
        /// The name carries characters 12 to 17 of the Steam id, the last six of a 17-digit id; a
        /// shorter or missing id gives plain "SaveUserData.sav".
        /// </summary>
        private string SaveName => "SaveUserData" +
            (settings.SteamId != null && settings.SteamId.Length >= 17 ? settings.SteamId.Substring(11, 6) : "") +
            ".sav";
        private string SavePath => Path.Combine(Config.SaveGames, SaveName);

        // The game rewrites this file several times a minute while it runs, so a read can meet a
        // write and find the file locked. The read is retried here over a few seconds instead of
        // being decided by one unlucky read.
        private byte[] ReadSave()
        {
            // Ten tries 300 ms apart give the game about three seconds to finish a write. A
            // missing file and one still locked after the last try both come back as null, and
            // callers treat both as no save.
            for (int tries = 0; tries < 10; tries++)
            {
                try { return File.Exists(SavePath) ? File.ReadAllBytes(SavePath) : null; }
                catch (IOException) { Thread.Sleep(300); }
            }
            return null;
        }

        private void BackupLocal(string reason)
        {
            if (!File.Exists(SavePath)) return;
            var dir = Path.Combine(Config.DataDir, "save-backups");
            Directory.CreateDirectory(dir);
            File.Copy(SavePath, Path.Combine(dir,
                      $"{DateTime.Now:yyyyMMdd-HHmmss}-{reason}.sav"), true);
            // Only the 20 most recently written backups are kept; two with the same reason in the
            // same second share a name, and the later replaces the earlier.
            foreach (var old in new DirectoryInfo(dir).GetFiles("*.sav").OrderByDescending(f => f.LastWriteTimeUtc).Skip(20))
                old.Delete();
        }

        // For the mod: the coin balance and whether a game was played recently, as the server
        // knows them, and a profile command telling whether the last change was refused.
        private void TellMod(Dictionary<string, object> answer, bool refused)
        {
            long balance;
            // An answer without a numeric coin count is passed on only when it reports a refusal.
            if (!long.TryParse(answer?.Str("coins"), out balance) && !refused) return;
            try
            {
                // Replaced each time with the balance and the recent-game flag, e.g. "250 1".
                if (answer?.Str("coins") != null)
                    File.WriteAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-profile.txt"),
                                      $"{balance} {(answer.Bool("recentGame") ? 1 : 0)}");

                // A newline on each side keeps the command on its own line whatever the file ended
                // with, e.g. "profile 250 1 0", or "profile - 1 0" when the answer has no coins.
                File.AppendAllText(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-map-command.txt"),
                                   $"\nprofile {(answer?.Str("coins") != null ? balance.ToString() : "-")} " +
                                   $"{(refused ? 1 : 0)} {(answer?.Bool("recentGame") == true ? 1 : 0)}\n");
            }
            catch (Exception e) { Log.Write("profile command for the mod: " + e.Message); }
        }

        // Writes the save the server said is right. The file is replaced by moving a fresh one over
        // it rather than by writing in place, so a failed write never leaves it emptied.
        private void WriteSave(byte[] data)
        {
            Directory.CreateDirectory(Config.SaveGames);
            try
            {
                if (File.Exists(SavePath))
                {
                    // Read-only, hidden or system marks would stop the replacement; they are taken off.
                    var attrs = File.GetAttributes(SavePath);
                    var marks = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
                    if ((attrs & marks) != 0)
                    {
                        File.SetAttributes(SavePath, attrs & ~marks);
                        Log.Write($"save: {attrs & marks} taken off {SaveName}");
                    }
                }
                try
                {
                    File.WriteAllBytes(SavePath + ".tmp", data);
                    // File.Move on .NET Framework will not overwrite an existing file, so the old
                    // save is deleted first.
                    if (File.Exists(SavePath)) File.Delete(SavePath);
                    File.Move(SavePath + ".tmp", SavePath);
                }
                catch (UnauthorizedAccessException e) when (File.Exists(SavePath))
                {
                    // The file may not be replaced, but it can still be written in place.
                    Log.Write("save: replacing " + SaveName + " refused (" + e.Message + "), written in place");
                    // Reached only while the old save still exists; a refusal after it was deleted
                    // goes to the outer handler.
                    File.WriteAllBytes(SavePath, data);
                    try { File.Delete(SavePath + ".tmp"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // Only access refusals become this message. An IOException, such as the game
                // holding the file, reaches the caller unchanged, and Upload relies on that to
                // defer the restore.
                Log.Write("save: " + SaveName + " not written: " + e.Message);
                throw new Exception("Windows refuses to let the launcher write your game save (" +
                    SavePath + "). Close Propnight if it is still open, then right-click the file › " +
                    "Properties: untick Read-only, and in Security give your Windows account Full control. " +
                    "It happens when the game was once started as administrator: start Steam and the " +
                    "launcher normally.", e);
            }
        }

        // Before the game starts: the local save is sent if it is this account's own, and the
        // server's copy is then put in place. Without a server profile the game starts fresh.
        public async Task BeforeLaunch()
        {
            status("Syncing your profile…");
            // Removed first so the mod cannot read the last session's balance before this sync
            // gives it the current one.
            try { File.Delete(Path.Combine(GameInstall.Win64(settings.GameRoot), "revival-profile.txt")); }
            catch (IOException) { }

            var local = ReadSave();
            // A save last synced under another Steam account is never uploaded under this one; it
            // is replaced by this account's server copy.
            var mine = settings.SaveOwner == settings.SteamId;
            var willSend = local != null && mine;
            var profile = await api.GetProfile(!willSend);
            var serverSave = profile.Str("save");
            if (serverSave != null)
            {
                if (willSend && !profile.Bool("fresh"))
                {
                    var answer = await api.PostProfile(local);
                    if (!answer.Bool("accepted"))
                        Log.Write("local save refused by the server: " + string.Join(",", answer.Strs("alerts")));
                    // Read again whatever the verdict, so the save written below is the server's
                    // copy after judging the upload; the earlier copy stays if this answer has
                    // none.
                    profile = await api.GetProfile(true);
                    serverSave = profile.Str("save") ?? serverSave;
                }
                TellMod(profile, false);
                var server = Convert.FromBase64String(serverSave);
                if (local == null || !local.SequenceEqual(server))
                {
                    BackupLocal(mine ? "replaced" : "other-account");
                    WriteSave(server);
                }
                // Recording the server copy's hash keeps the watcher from uploading it straight
                // back.
                lastSent = Hash.Sha256(server);
            }
            else if (local != null)
            {
                BackupLocal("fresh-start");
                File.Delete(SavePath);
                Log.Write("no server profile: starting from a fresh save");
            }
            // Set even when the save was deleted, so the next launch treats what the game writes
            // now as this account's.
            settings.SaveOwner = settings.SteamId;
            settings.Save();
        }

        public void StartWatching()
        {
            Directory.CreateDirectory(Config.SaveGames);
            // Created disarmed. Nothing awaits the task this callback starts, so Upload must catch
            // its own failures.
            debounce = new Timer(_ => Upload(), null, Timeout.Infinite, Timeout.Infinite);
            watcher = new FileSystemWatcher(Config.SaveGames, SaveName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Every event restarts the two-second countdown, so a burst of writes gives one upload
            // two seconds after the last.
            FileSystemEventHandler changed = (s, e) => debounce.Change(2000, Timeout.Infinite);
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Renamed += (s, e) => debounce.Change(2000, Timeout.Infinite);
            watcher.EnableRaisingEvents = true;
        }

        private async Task Upload()
        {
            try
            {
                var data = ReadSave();
                if (data == null) return;
                var hash = Hash.Sha256(data);
                // Set before the post, so content whose upload failed is not sent again until the
                // save changes.
                if (hash == lastSent) return;
                lastSent = hash;

                var answer = await api.PostProfile(data);
                if (answer.Bool("accepted"))
                {
                    // An accepted upload supersedes any server copy still waiting to be put back.
                    restoreAfterExit = null;
                    status("Profile saved on the server");
                    TellMod(answer, false);
                    return;
                }

                var server = Convert.FromBase64String(answer.Str("save"));
                Log.Write("save refused: " + string.Join(",", answer.Strs("alerts")));
                try
                {
                    // An IOException from the backup or the write leaves the server copy waiting
                    // for AfterExit.
                    BackupLocal("refused");
                    WriteSave(server);
                    // The hash of the written copy stops the watcher's event for this very write
                    // from uploading it back.
                    lastSent = Hash.Sha256(server);
                    restoreAfterExit = null;
                    TellMod(answer, true);
                    status("Profile change refused by the server: your server profile was put back");
                }
                catch (IOException e)
                {
                    Log.Write("server copy not written now (" + e.Message + "): restored when the game closes");
                    restoreAfterExit = server;
                    status("Profile change refused by the server (it will be restored)");
                }
            }
            catch (Exception e) { Log.Write("profile upload failed: " + e.Message); }
        }

        public async Task AfterExit()
        {
            // Watching stops before the last upload so no timed upload runs beside it.
            watcher?.Dispose();
            debounce?.Dispose();
            await Upload();
            if (restoreAfterExit != null)
            {
                BackupLocal("refused");
                // Unlike in Upload, a failure here reaches the caller.
                WriteSave(restoreAfterExit);
                lastSent = Hash.Sha256(restoreAfterExit);
                restoreAfterExit = null;
                status("Your profile was restored from the server");
            }
        }

        public void Dispose()
        {
            watcher?.Dispose();
            debounce?.Dispose();
        }
    }
}
