/*
 * Holds the application's per-user preferences and caches, which are read from and written to
 * settings.json under Config.DataDir. Load starts from the field defaults and overlays whatever
 * keys the file holds. Save writes every field back through a temporary file. The token is stored
 * only as DPAPI-encrypted base64. HashCache maps file paths to SHA-256 digests tagged with a
 * length-and-write-time stamp, so unchanged files need not be hashed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EvreBex
{
    internal class Settings
    {
        public bool DiscordActivity = true;
        public bool DiscordShowLevel = true;
        public bool VoteNotify = true;
        public bool VoteSound = true;
        public bool MessageSound = true;
        public string Theme = "red";
        public int SoundVolume = 80;
        public bool OverlayNotifyOnline = true, OverlayNotifyInvites = true;
        /// <summary>
        /// Each value is a dictionary holding "stamp" and "sha256", keyed by the path exactly as
        /// the caller passed it; CachedSha256 fills it and Save persists it.
        /// </summary>
        public Dictionary<string, object> HashCache = new Dictionary<string, object>();
        public Dictionary<string, object> Dlc = new Dictionary<string, object>();
        public Dictionary<string, object> BugsSeen = new Dictionary<string, object>();
        public Dictionary<string, object> CheatsSeen = new Dictionary<string, object>();
        public static readonly string[] Themes = { "red", "blue", "violet", "orange", "green", "light" };

        /// <summary>
        /// True only when the id is present and its value is the boolean true; a missing id, false,
        /// or a non-bool value such as the string "true" all give false.
        /// </summary>
        public bool DlcOn(string id)
        {
            return Dlc.TryGetValue(id, out var v) && v is bool on && on;
        }

        public string GameRoot;
        public string Username;
        public string SteamId;
        public string RelayHost;
        public string ProtectedToken;                // DPAPI; see Token property
        public string SaveOwner;
        public string BetaCode;
        public bool TestVersion;
        public bool LeftBeta;
        public string RecentEmojis;
        public bool DirectX11;
        public bool MinimizeOnPlay;
        public bool OverlayTimer, OverlayRight, OverlayFps;
        public string Language;
        public string NotesSeen;
        public string GameBuild; public string GameVersion;
        public string EmailPrompted;

        private static string FilePath => Path.Combine(Config.DataDir, "settings.json");

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                // With no file, the caller gets the defaults set by the field initializers.
                if (!File.Exists(FilePath)) return s;
                var o = Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8));
                s.GameRoot = Json.Str(o, "GameRoot");
                s.Username = Json.Str(o, "Username");
                s.SteamId = Json.Str(o, "SteamId");
                s.ProtectedToken = Json.Str(o, "ProtectedToken");
                s.SaveOwner = Json.Str(o, "SaveOwner");
                s.BetaCode = Json.Str(o, "BetaCode");
                // Files without a TestVersion key still get a value, derived from the beta code
                // that was just read.
                s.TestVersion = o.ContainsKey("TestVersion") ? Json.Bool(o, "TestVersion") : Config.IsBetaCode(s.BetaCode);
                s.LeftBeta = Json.Bool(o, "LeftBeta");
                s.GameBuild = Json.Str(o, "GameBuild");
                s.GameVersion = Json.Str(o, "GameVersion");
                // The JSON key is "EmailAnnounced" rather than the field name; Save writes the
                // same key, so the two must change together.
                s.EmailPrompted = Json.Str(o, "EmailAnnounced");
                s.DirectX11 = Json.Bool(o, "DirectX11");
                s.MinimizeOnPlay = Json.Bool(o, "MinimizeOnPlay");
                s.Language = Json.Str(o, "Language");
                s.NotesSeen = Json.Str(o, "NotesSeen");
                // These settings default to true: an absent key keeps true, and a present key uses
                // its stored value. DiscordActivity is stored under "DiscordPresence".
                s.DiscordActivity = !o.ContainsKey("DiscordPresence") || Json.Bool(o, "DiscordPresence");
                s.DiscordShowLevel = !o.ContainsKey("DiscordShowLevel") || Json.Bool(o, "DiscordShowLevel");
                s.MessageSound = !o.ContainsKey("MessageSound") || Json.Bool(o, "MessageSound");
                s.VoteSound = !o.ContainsKey("VoteSound") || Json.Bool(o, "VoteSound");
                s.VoteNotify = !o.ContainsKey("VoteNotify") || Json.Bool(o, "VoteNotify");
                // Clamped to 0..100, so 150 loads as 100 and -5 loads as 0; with no key the volume
                // stays 80.
                if (o.ContainsKey("SoundVolume")) s.SoundVolume = (int)Math.Max(0, Math.Min(100, Json.Long(o, "SoundVolume")));
                s.RecentEmojis = Json.Str(o, "RecentEmojis");
                // A theme not listed in Themes is ignored and the default "red" stays.
                if (Themes.Contains(Json.Str(o, "Theme"))) s.Theme = Json.Str(o, "Theme");
                if (o.ContainsKey("OverlayNotifyOnline")) s.OverlayNotifyOnline = Json.Bool(o, "OverlayNotifyOnline");
                if (o.ContainsKey("OverlayNotifyInvites")) s.OverlayNotifyInvites = Json.Bool(o, "OverlayNotifyInvites");
                s.OverlayTimer = Json.Bool(o, "OverlayTimer"); s.OverlayRight = Json.Bool(o, "OverlayRight"); s.OverlayFps = Json.Bool(o, "OverlayFps");
                // Each nested dictionary replaces its default only when Json.Obj returns non-null,
                // so these four fields are never set to null here.
                var hc = Json.Obj(o, "HashCache");
                if (hc != null) s.HashCache = hc;
                var dl = Json.Obj(o, "Dlc"); if (dl != null) s.Dlc = dl;
                var bs = Json.Obj(o, "BugsSeen"); if (bs != null) s.BugsSeen = bs;
                var cs = Json.Obj(o, "CheatsSeen"); if (cs != null) s.CheatsSeen = cs;
            }
            catch (Exception exc) { Log.Write("settings unreadable: " + exc.Message); }
            // If an exception is thrown partway through, the fields read before it keep their
            // loaded values and the rest keep their defaults.
            return s;
        }

        public void Save()
        {
            // The directory must exist before the temporary file can be created in it.
            Directory.CreateDirectory(Config.DataDir);
            var path = FilePath;
            // Write then move over, so a crash mid-write can't leave a half-written file behind
            var tmp = path + ".tmp";
            // Null GameVersion and RecentEmojis are written as "", and a null Theme as "red".
            File.WriteAllText(tmp, Json.Write(new Dictionary<string, object>
            {
                ["GameRoot"] = GameRoot, ["Username"] = Username, ["SteamId"] = SteamId,
                ["ProtectedToken"] = ProtectedToken, ["SaveOwner"] = SaveOwner,
                ["HashCache"] = HashCache, ["Dlc"] = Dlc,
                ["BetaCode"] = BetaCode, ["TestVersion"] = TestVersion, ["LeftBeta"] = LeftBeta,
                ["GameBuild"] = GameBuild, ["GameVersion"] = GameVersion ?? "", ["DiscordPresence"] = DiscordActivity,
                ["DiscordShowLevel"] = DiscordShowLevel, ["MessageSound"] = MessageSound, ["VoteSound"] = VoteSound, ["VoteNotify"] = VoteNotify,
                ["SoundVolume"] = SoundVolume, ["RecentEmojis"] = RecentEmojis ?? "", ["Theme"] = Theme ?? "red", ["EmailAnnounced"] = EmailPrompted,
                ["BugsSeen"] = BugsSeen, ["CheatsSeen"] = CheatsSeen,
                ["DirectX11"] = DirectX11, ["MinimizeOnPlay"] = MinimizeOnPlay, ["Language"] = Language, ["NotesSeen"] = NotesSeen,
                ["OverlayNotifyOnline"] = OverlayNotifyOnline, ["OverlayNotifyInvites"] = OverlayNotifyInvites,
                ["OverlayTimer"] = OverlayTimer, ["OverlayRight"] = OverlayRight, ["OverlayFps"] = OverlayFps
            }), Encoding.UTF8);
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public string Token
        {
            get
            {
                if (string.IsNullOrEmpty(ProtectedToken)) return null;
                // Decryption is bound to the current Windows user; invalid base64 or data
                // protected for another user hits the catch and yields null, the same as no token.
                try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken), null, DataProtectionScope.CurrentUser)); }
                catch { return null; }
            }
            set
            {
                // Assigning null clears the stored token. Otherwise the UTF-8 bytes are encrypted
                // and base64-encoded so they fit in a JSON string field.
                ProtectedToken = value == null ? null : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
            }
        }

        public void ForgetHashes(string root)
        {
            // The trailing backslash keeps a root of C:\Game from matching C:\Games\x, and TrimEnd
            // stops a root that already ends in a backslash from doubling it.
            var prefix = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            // The keys are copied with ToList first, because removing entries while enumerating
            // the dictionary would throw. The match ignores case, like Windows paths.
            foreach (var k in HashCache.Keys.Where(k => Path.GetFullPath(k).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                HashCache.Remove(k);
        }

        // The SHA-256 recorded for this exact file, together with the stamp it was computed under.
        // stamp is "length:lastwritetime"; if either changed the recorded hash is worthless.
        public string KnownSha256(string path, out string stamp)
        {
            stamp = null;
            object o;
            if (!HashCache.TryGetValue(path, out o)) return null;
            // An entry that is not a dictionary counts as unknown, and stamp stays null.
            var e = o as Dictionary<string, object>; if (e == null) return null;
            stamp = Json.Str(e, "stamp"); return Json.Str(e, "sha256");
        }

        public string CachedSha256(string path, Action<long> progress = null, bool fresh = false)
        {
            var fi = new FileInfo(path);
            // For example, a 1048576-byte file gives "1048576:" followed by its UTC write-time
            // ticks; a change to either size or time makes a cached hash miss.
            var stamp = fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
            object o;
            // When fresh is true, the file is hashed even if the stamp matches, and the new result
            // still replaces the cached entry.
            if (!fresh && HashCache.TryGetValue(path, out o))
            {
                var entry = o as Dictionary<string, object>;
                if (entry != null && Json.Str(entry, "stamp") == stamp) return Json.Str(entry, "sha256");
            }
            var sha = Hash.Sha256File(path, progress);
            // This only updates memory; the entry reaches disk only when Save is next called.
            HashCache[path] = new Dictionary<string, object> { ["stamp"] = stamp, ["sha256"] = sha };
            return sha;
        }
    }
}
