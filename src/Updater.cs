using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace EvreBex
{
    // The signed update manifest and the revival's files in the game folder: what is missing,
    // downloading it, the originals it replaces, and taking it all out again.
    internal class Updater
    {
        private readonly Settings settings;
        private readonly Action<string, double> progress;

        public Dictionary<string, object> Manifest { get; set; }

        public Updater(Settings settings, Action<string, double> progress)
        {
            this.settings = settings;
            this.progress = progress;
        }

        // The manifest is only read once its signature checks out.
        public async Task LoadManifest()
        {
            var from = Config.UpdatesBase(settings.BetaCode);
            var data = await Api.Http.GetByteArrayAsync(from + "manifest.json");
            var signature = await Api.Http.GetByteArrayAsync(from + "manifest.sig");
            if (!Hash.VerifyManifest(data, signature)) throw new Exception("the update manifest's signature is wrong");
            Manifest = Json.Parse(Encoding.UTF8.GetString(data));
        }

        // The manifest's launcher version when it is newer than this one.
        public string LauncherUpdate()
        {
            var version = Manifest == null ? null : Json.Obj(Manifest, "launcher").Str("version");
            return version != null && new Version(version) > new Version(Config.Version) ? version : null;
        }

        // Built as Program.Check builds them, so both share the settings' hash cache.
        public static string PathOf(string root, string path) => Path.Combine(root, path.Replace('/', '\\'));

        private static string OriginalCopy(string path)
            => Path.Combine(Config.DataDir, "originals", Hash.Sha256(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant())));

        // The wanted files whose size or hash differ; the size first, so a file of the wrong size
        // is never hashed.
        public Task<List<Dictionary<string, object>>> Plan(string root, bool report = true) => Task.Run(() =>
        {
            var files = Json.Objs(Manifest, "files").Where(Wanted).ToList();
            long total = Math.Max(1, files.Sum(f => Json.Long(f, "size"))), done = 0;
            var plan = new List<Dictionary<string, object>>();
            foreach (var f in files)
            {
                var path = PathOf(root, Json.Str(f, "path"));
                var ok = File.Exists(path) && new FileInfo(path).Length == Json.Long(f, "size") &&
                         settings.CachedSha256(path, report ? n => progress("Checking the game files…", (done + n) / (double)total) : (Action<long>)null) == Json.Str(f, "sha256");
                done += Json.Long(f, "size");
                if (!ok) plan.Add(f);
            }
            settings.Save();
            return plan;
        });

        // A file on no pack is always wanted; one on packs when one of them is on.
        public bool Wanted(Dictionary<string, object> file)
        {
            var packs = PacksOf(file);
            return packs.Count == 0 || packs.Any(settings.DlcOn);
        }

        public static List<string> PacksOf(Dictionary<string, object> file) => Json.Strs(file, "packs").ToList();

        public static string BuildOf(Dictionary<string, object> manifest) => manifest == null ? null : Json.Str(manifest, "build");

        public async Task UpdateGame(string root, List<Dictionary<string, object>> plan)
        {
            long total = Math.Max(1, plan.Sum(f => Json.Long(f, "size"))), done = 0;
            foreach (var f in plan)
            {
                var path = PathOf(root, Json.Str(f, "path"));
                var addon = Json.Obj(f, "addon");
                var fetched = addon ?? f;
                var staged = path + ".download";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var text = "Downloading " + Path.GetFileName(path) + "…";
                await Download(Json.Str(Manifest, "filesUrl") + Json.Str(fetched, "sha256"), staged, Json.Long(fetched, "size"),
                    n => progress(text, (done + n) / (double)total));
                if (addon != null)
                {
                    // The sound bank is built from the game's original bank.
                    var copy = OriginalCopy(path);
                    var bank = File.ReadAllBytes(File.Exists(copy) ? copy : path);
                    File.WriteAllBytes(staged, BankAddon.Apply(bank, File.ReadAllBytes(staged)));
                    Check(staged, f);
                }
                if (Json.Bool(f, "original") && File.Exists(path) && !File.Exists(OriginalCopy(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(OriginalCopy(path)));
                    File.Copy(path, OriginalCopy(path));
                }
                if (File.Exists(path)) File.Delete(path);
                File.Move(staged, path);
                settings.CachedSha256(path);
                done += Json.Long(f, "size");
                Log.Write("update: installed " + Json.Str(f, "path"));
            }
            settings.GameBuild = BuildOf(Manifest);
            settings.GameVersion = Json.Str(Manifest, "version");
            settings.Save();
        }

        // A download that is not the file asked for is deleted and fails.
        private static async Task Download(string url, string to, long size, Action<long> got)
        {
            using (var answer = await Api.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                answer.EnsureSuccessStatusCode();
                using (var from = await answer.Content.ReadAsStreamAsync())
                using (var file = File.Create(to))
                {
                    var buf = new byte[1 << 20];
                    long have = 0;
                    int n;
                    while ((n = await from.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        await file.WriteAsync(buf, 0, n);
                        got(have += n);
                    }
                }
            }
            Check(to, new Dictionary<string, object> { ["size"] = size, ["sha256"] = Path.GetFileName(url) });
        }

        private static void Check(string path, Dictionary<string, object> file)
        {
            if (new FileInfo(path).Length == Json.Long(file, "size") && Hash.Sha256File(path) == Json.Str(file, "sha256")) return;
            File.Delete(path);
            throw new Exception("a download was damaged: try again");
        }

        // The manifest's launcher, staged in the data folder and checked.
        public async Task<string> DownloadLauncher()
        {
            var launcher = Json.Obj(Manifest, "launcher");
            var staged = Path.Combine(Config.DataDir, "EvreBex.new.exe");
            await Download(Json.Str(Manifest, "filesUrl") + Json.Str(launcher, "sha256"), staged, Json.Long(launcher, "size"),
                n => progress("Downloading the new launcher…", n / (double)Math.Max(1, Json.Long(launcher, "size"))));
            return staged;
        }

        // Revival files of earlier versions; with before, only when the disk lacks room for
        // what comes in.
        public void RemoveObsolete(string root, long incoming = 0, bool before = false)
        {
            if (before && new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).AvailableFreeSpace >= incoming) return;
            foreach (var path in Json.Strs(Manifest, "obsolete").Select(p => PathOf(root, p)).Where(File.Exists))
            {
                File.Delete(path);
                Log.Write("update: removed obsolete " + path);
            }
        }

        // Back to the game's own files; the originals that had no copy are returned.
        public List<string> Uninstall(string root)
        {
            var missing = new List<string>();
            foreach (var f in Json.Objs(Manifest, "files"))
            {
                var path = PathOf(root, Json.Str(f, "path"));
                var copy = OriginalCopy(path);
                if (Json.Bool(f, "original"))
                {
                    if (!File.Exists(copy)) { missing.Add(Json.Str(f, "path")); continue; }
                    File.Copy(copy, path, true);
                    File.Delete(copy);
                }
                else if (File.Exists(path)) File.Delete(path);
            }
            RemoveObsolete(root);
            settings.ForgetHashes(root);
            settings.GameBuild = null;
            settings.GameVersion = null;
            settings.Save();
            Log.Write("uninstalled the revival" + (missing.Count > 0 ? "; no copy of " + string.Join(", ", missing) : ""));
            return missing;
        }

        // The pack's files that no other pack that is on wants.
        public void RemoveDlc(string root, string id)
        {
            foreach (var f in Json.Objs(Manifest, "files"))
            {
                var packs = PacksOf(f);
                if (!packs.Contains(id) || packs.Any(p => p != id && settings.DlcOn(p))) continue;
                var path = PathOf(root, Json.Str(f, "path"));
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }
}
