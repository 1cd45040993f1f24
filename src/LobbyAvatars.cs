/*
 * Answers the game's requests for pictures of lobby players. Tick polls a request file in the
 * folder `win64` returns, reads and cleans the names, deletes the file and runs Answer on a
 * background task, with `busy` blocking overlap. Answer asks `api` for picture URLs, squads and
 * flags and keeps each URL with its time in `urls`. It turns each URL into ring frames through
 * Picture, Make and Round, cached in `made` and on disk under a hashed key, and fetches flag PNGs.
 * It then writes a tab-separated index through a temporary file. CleanUp runs once per instance
 * before the first answer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace EvreBex
{
    // The picture of every player in the lobby.
    //
    // The game writes the names it is showing into a request file, the
    // client asks the server for their pictures, cuts each one into a
    // ring on this machine and writes an index the game reads back.
    internal sealed class LobbyAvatars
    {
        /// <summary>
        /// Side in pixels of every ring PNG; Round draws into a Size by Size square.
        /// </summary>
        private const int Size = 96;
        /// <summary>
        /// Together with MinStep this sets the animation step in Make: a 4500 ms animation gets
        /// step max(100, ceil(4500/30)) = 150 and round(4500/150) = 30 frames.
        /// </summary>
        private const int MaxFrames = 30;
        private const int MinStep = 100;   // the shortest frame delay, ms
        /// <summary>
        /// Applied after cleaning and removing duplicates, so names past the fortieth distinct one
        /// are dropped.
        /// </summary>
        private const int MaxNames = 40;
        /// <summary>
        /// Download checks both the declared Content-Length and the bytes actually read against
        /// this.
        /// </summary>
        private const long MaxDownload = 8388608;   // 8 MB, bytes
        // EVREBEX_API replaces the pictures' host too, as it does Config.Api's.
        private static readonly string Host = Environment.GetEnvironmentVariable("EVREBEX_API") ?? "https://api.revival-lobby.example";
        /// <summary>
        /// The flag code and ".png" are appended, once the code has passed FlagCode.
        /// </summary>
        private static readonly string FlagUrl = Host + "/revival/social-img/flag/";

        private readonly Api api;
        /// <summary>
        /// Gives the folder shared with the game, read again on each tick; null makes Tick do
        /// nothing.
        /// </summary>
        private readonly Func<String> win64;
        /// <summary>
        /// Set on the ticking thread and cleared in the background task's finally.
        /// </summary>
        private bool busy;
        private bool cleaned;
        // Download URL per player name, with when it was read.
        private readonly Dictionary<string, ValueTuple<string, DateTime>> urls = new Dictionary<string, ValueTuple<string, DateTime>>();
        // The frames made, per key, for as long as the program runs:
        // answer after answer asks for the same picture.
        private readonly Dictionary<string, ValueTuple<int, int>> made = new Dictionary<string, ValueTuple<int, int>>();

        public LobbyAvatars(Api api, Func<String> win64)
        {
            this.api = api;
            this.win64 = win64;
        }

        // Nothing may be answered twice, so a slow answer keeps the next
        // tick from starting a second one.
        public void Tick()
        {
            if (busy) return;
            // A null folder means there is nothing to answer yet.
            String dir = win64();
            if (dir == null) return;
            String request = Path.Combine(dir, "revival-avatars-request.txt");
            if (!File.Exists(request)) return;
            List<String> names;
            try
            {
                // Lines that Clean empties are dropped; Distinct ignores case and keeps the first
                // spelling, and all later keys are lowercased.
                names = File.ReadAllLines(request)
                    .Select(Clean).Where(n => n.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxNames).ToList();
                // Deleting only after a full read means a failed read leaves the file for the next
                // tick.
                File.Delete(request);   // only once read
            }
            catch (IOException e) { Log.Write("lobby avatars: " + e.Message); return; }
            // An empty request is consumed without touching the existing index.
            if (names.Count == 0) return;
            busy = true;
            // Not awaited, so Tick returns at once; a failure in Answer is only logged and no new
            // index is written.
            Task.Run(async () =>
            {
                try { await Answer(dir, names).ConfigureAwait(false); }
                catch (Exception e) { Log.Write("lobby avatars: " + e.Message); }
                finally { busy = false; }
            });
        }

        // What the lobby knows of the pictures: player to picture URL.
        public Dictionary<string, string> KnownUrls()
        {
            // Players whose URL was rejected or missing are left out; the lock is needed because
            // Answer fills `urls` on another thread.
            lock (urls)
                return urls.Where(kv => kv.Value.Item1 != null).ToDictionary(kv => kv.Key, kv => kv.Value.Item1);
        }

        // Clean the names up: nothing heavier than a word to the server.
        private static string Clean(string s)
        {
            // For example " Ab c!_d " becomes "Abc_d"; any Unicode letter or digit passes, and at
            // most 32 characters are kept.
            return new string((s ?? "").Trim().Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-')
                .Take(32).ToArray());
        }

        private async Task Answer(string dir, List<string> names)
        {
            string folder = Path.Combine(dir, "revival-avatars");
            Directory.CreateDirectory(folder);
            if (!cleaned)
            {
                cleaned = true;
                CleanUp(folder);
            }

            Dictionary<string, object> got = null;
            try
            {
                got = await api.Avatars(names).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The server not being there must not strip a player's
                // picture - what is still fresh goes out.
                if (names.Any(name =>
                {
                    // A name counts as fresh when it has an entry, even one with a null URL, read
                    // within UrlsKept; one missing or stale name rethrows, and Answer ends with no
                    // index.
                    ValueTuple<string, DateTime> known;
                    return !urls.TryGetValue(name.ToLowerInvariant(), out known) || DateTime.UtcNow - known.Item2 > UrlsKept;
                }))
                    throw;
                Log.Write("lobby avatars: " + e.Message + " (kept pictures used)");
            }

            if (got != null)
            {
                // A missing "players" object gives an empty map, so every asked name is then
                // stored with a null URL and a new time.
                Dictionary<string, string> playerUrl = (Json.Obj(got, "players") ?? new Dictionary<string, object>())
                    .ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value as string);
                foreach (string name in names)
                    lock (urls)
                        urls[name.ToLowerInvariant()] =
                            new ValueTuple<string, DateTime>(
                                playerUrl.TryGetValue(name.ToLowerInvariant(), out string u)
                                    && u != null && AvatarUrl.IsMatch(u) ? u : null,
                                DateTime.UtcNow);
            }

            var lines = new StringBuilder();
            foreach (string name in names)
            {
                string url = urls.TryGetValue(name.ToLowerInvariant(), out ValueTuple<string, DateTime> u)
                    ? u.Item1 : null;
                string key = url == null ? null : KeyOf(url);
                // Stays (0, 0) for a player with no usable URL or whose picture failed.
                ValueTuple<int, int> cut = new ValueTuple<int, int>(0, 0);   // frames, step
                if (key != null)
                {
                    // A failed download or decode blanks only this player; the other lines are
                    // still written.
                    try { cut = await Picture(folder, key, url).ConfigureAwait(false); }
                    catch (Exception e) { Log.Write("lobby avatar of " + name + ": " + e.Message); cut = new ValueTuple<int, int>(0, 0); }
                }
                // Index line: lowercase name, key or "-" when no frames were made, frame count,
                // step in ms, for example "ab\t-\t0\t0".
                lines.Append(name.ToLowerInvariant()).Append('\t').Append(cut.Item1 > 0 ? key : "-").Append('\t')
                     .Append(cut.Item1).Append('\t').Append(cut.Item2).Append('\n');
            }

            // Keeps squad and flag rows to players in this request.
            var asked = new HashSet<string>(names.Select(n => n.ToLowerInvariant()));
            Dictionary<string, object> squadOf = got == null ? null : Json.Obj(got, "squads");
            if (squadOf == null) squadOf = new Dictionary<string, object>();
            // Only shared squads travel: a colour worn by one asked player
            // alone says nothing.
            IEnumerable<IGrouping<string, string>> squads = squadOf
                .Where(p => p.Value != null && asked.Contains(p.Key.ToLowerInvariant()))
                .GroupBy(p => Convert.ToString(p.Value, CultureInfo.InvariantCulture), p => p.Key.ToLowerInvariant())
                .Where(g => g.Count() > 1);
            foreach (var sq in squads)
                lines.Append('*').Append('\t').Append(string.Join("\t", sq)).Append('\n');

            int flags = 0;
            Dictionary<string, object> wearers = got == null ? null : Json.Obj(got, "flags");
            if (wearers == null) wearers = new Dictionary<string, object>();
            foreach (var fl in wearers)
            {
                string name = fl.Key.ToLowerInvariant();
                // FlagCode accepts two lowercase letters, optionally followed by a dash and three
                // lowercase letters.
                string code = Convert.ToString(fl.Value, CultureInfo.InvariantCulture) ?? "";
                if (!asked.Contains(name) || !FlagCode.IsMatch(code)) continue;
                string file = Path.Combine(folder, "flag_" + code + ".png");
                // A flag file already on disk is reused without downloading.
                if (!File.Exists(file))
                {
                    try
                    {
                        byte[] bytes = await Download(FlagUrl + code + ".png").ConfigureAwait(false);
                        // Checks only the length and the first two PNG signature bytes; on failure
                        // the player gets no flag line.
                        if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != 0x50)
                            throw new IOException("not a PNG");
                        File.WriteAllBytes(file, bytes);
                    }
                    catch (Exception e) { Log.Write("lobby flag " + code + ": " + e.Message); continue; }
                }
                // Flag line: "!", the player, the code.
                lines.Append('!').Append('\t').Append(name).Append('\t').Append(code).Append('\n');
                flags++;
            }

            string index = Path.Combine(dir, "revival-avatars.txt");
            string tmp = index + ".tmp";
            // The index is written beside the real one and then swapped in, so the game never
            // reads a half-written file.
            File.WriteAllText(tmp, lines.ToString());
            // The game may be reading the index just now - a few tries is
            // all the answer waits.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    // Replace needs an existing target; Move covers the first answer.
                    if (File.Exists(index)) File.Replace(tmp, index, null);
                    else File.Move(tmp, index);
                    break;
                }
                catch (IOException) when (tries < 4)
                {
                    // Up to four retries 150 ms apart; a fifth IOException leaves Answer and is
                    // logged by Tick.
                    await Task.Delay(150).ConfigureAwait(false);
                }
            }
            // Counts picture lines as those that start with neither "*" nor "!" and have no
            // "\t-\t" key field.
            Log.Write("lobby avatars: " + names.Count + " players, " + lines.ToString().Split('\n')
                .Count(l => l.Length > 0 && l[0] != '*' && l[0] != '!' && !l.Contains("\t-\t")) + " pictures, "
                + squads.Count() + " squads, " + flags + " flags");
        }

        // Named by the URL and how it is cut.
        private static string KeyOf(string url)
        {
            // The key is the first 16 characters of Hash.Hex over the SHA-1 of the URL plus "#2",
            // so a different suffix gives the same URL a different key.
            using (SHA1 sha = SHA1.Create())
                return Hash.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(url + "#2"))).Substring(0, 16);
        }

        // Makes the frames for a key, or says how many there already are
        // on disk - key_N.png, with the count and step in key.txt.
        private async Task<ValueTuple<int, int>> Picture(string folder, string key, string url)
        {
            ValueTuple<int, int> got;
            // The in-memory cache is checked first, without looking at disk.
            if (made.TryGetValue(key, out got)) return got;
            string countFile = Path.Combine(folder, key + ".txt");
            // Disk reuse needs both the count file and frame 0.
            if (File.Exists(countFile) && File.Exists(Path.Combine(folder, key + "_0.png")))
            {
                string[] parts = File.ReadAllText(countFile).Trim().Split(' ');
                int n, step;
                // The count must be 1 to MaxFrames; an unreadable count file makes the frames be
                // made again.
                if (parts.Length == 2 && int.TryParse(parts[0], out n) && int.TryParse(parts[1], out step)
                    && n >= 1 && n <= MaxFrames)
                {
                    // Touching the count file keeps CleanUp from removing frames still in use.
                    File.SetLastWriteTimeUtc(countFile, DateTime.UtcNow);
                    return made[key] = new ValueTuple<int, int>(n, step);
                }
            }
            // The check is case-sensitive; AvatarUrl allows only .webp or .gif, so any other URL
            // is a .webp fetched as .png.
            bool gif = url.EndsWith(".gif", StringComparison.Ordinal);
            byte[] data = await Download(gif ? url
                : System.Text.RegularExpressions.Regex.Replace(url, "\\.(webp|gif)$", ".png")).ConfigureAwait(false);
            ValueTuple<int, int> cut = Make(data, gif, folder, key);
            // Written after Make has saved the frames, so the count file never comes before its
            // frames.
            File.WriteAllText(countFile, cut.Item1 + " " + cut.Item2);
            return made[key] = cut;
        }

        // Cuts the picture into rings: one for a still picture, up to
        // MaxFrames evenly stepped ones for an animation.
        private static ValueTuple<int, int> Make(byte[] data, bool gif, string folder, string key)
        {
            using (var stream = new MemoryStream(data))
            using (Image image = Image.FromStream(stream))
            {
                // A GIF with a single frame takes the still path.
                int count = gif ? image.GetFrameCount(FrameDimension.Time) : 1;
                if (count <= 1)
                {
                    using (Bitmap ring = Round(image))
                        ring.Save(Path.Combine(folder, key + "_0.png"), ImageFormat.Png);
                    // A still picture has step 0.
                    return new ValueTuple<int, int>(1, 0);
                }

                int[] delays = new int[count];
                // 0x5100: the GIF's frame delays, in hundredths of a second
                byte[] raw = image.PropertyIdList.Contains(0x5100) ? image.GetPropertyItem(0x5100).Value : null;
                for (int i = 0; i < count; i++)
                {
                    // Four bytes per frame, times 10 to get ms: a raw 5 gives 50 ms, while a raw 1
                    // gives 10 ms and becomes MinStep, as does a missing value.
                    int delay = raw != null && raw.Length >= (i + 1) * 4 ? BitConverter.ToInt32(raw, i * 4) * 10 : MinStep;
                    delays[i] = delay <= 10 ? MinStep : delay;
                }
                int total = delays.Sum();
                // Ten frames of 70 ms total 700, giving step max(100, 24) = 100 and 7 frames.
                int step = Math.Max(MinStep, (int)Math.Ceiling(total / (double)MaxFrames));
                int frames = Math.Max(1, Math.Min(MaxFrames, (int)Math.Round((double)total / step)));
                for (int p = 0; p < frames; p++)
                {
                    int at = p * step;
                    int start = 0;
                    int frame = 0;
                    // Finds the source frame shown at time `at`: with 70 ms delays and at = 200,
                    // start goes 0, 70, 140 and frame 2 is chosen.
                    while (frame < count - 1 && start + delays[frame] <= at)
                        start += delays[frame++];
                    image.SelectActiveFrame(FrameDimension.Time, frame);
                    using (Bitmap ring = Round(image))
                        ring.Save(Path.Combine(folder, key + "_" + p + ".png"), ImageFormat.Png);
                }
                // A single resulting frame reports step 0.
                return new ValueTuple<int, int>(frames, frames > 1 ? step : 0);
            }
        }

        private static async Task<byte[]> Download(string url)
        {
            // Reading headers first lets a too-large Content-Length fail before the body is read.
            using (HttpResponseMessage resp = await Api.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                long? length = resp.Content.Headers.ContentLength;
                if (length.HasValue && length.Value > MaxDownload)
                    throw new IOException("picture too large");
                byte[] data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (data.Length > MaxDownload)
                    throw new IOException("picture too large");
                return data;
            }
        }

        // The picture filled into a square and cut into a ring.
        private static Bitmap Round(Image src)
        {
            var square = new Bitmap(Size, Size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(square))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The larger scale covers the square and crops the other side: 200×100 scales by
                // 0.96 to 192×96, drawn at x = -48.
                double scale = Math.Max((double)Size / src.Width, (double)Size / src.Height);
                float width = (float)(src.Width * scale);
                float height = (float)(src.Height * scale);
                g.DrawImage(src, (Size - width) / 2f, (Size - height) / 2f, width, height);
            }
            var ring = new Bitmap(Size, Size, PixelFormat.Format32bppArgb);
            // The brush tiles from the origin, so the same-size square lines up with the ellipse.
            using (square)
            using (var brush = new TextureBrush(square))
            using (Graphics g = Graphics.FromImage(ring))
            {
                // Everything outside the ellipse stays transparent.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(brush, 0, 0, Size, Size);
            }
            return ring;
        }

        // Pictures not used for 30 days are removed.
        private static void CleanUp(string folder)
        {
            try
            {
                DateTime limit = DateTime.UtcNow.AddDays(-30);
                // Each count file stands for one key; its last write time is refreshed whenever
                // Picture reuses it.
                foreach (string side in Directory.GetFiles(folder, "*.txt"))
                {
                    if (File.GetLastWriteTimeUtc(side) > limit) continue;
                    string key = Path.GetFileNameWithoutExtension(side);
                    // Removes every frame of the key; flag files have no count file and are kept.
                    foreach (string frame in Directory.GetFiles(folder, key + "_*.png"))
                        File.Delete(frame);
                    File.Delete(side);
                }
            }
            catch (Exception e)
            {
                // The first failure ends the sweep, and the rest waits for the next instance.
                Log.Write("lobby avatars clean-up: " + e.Message);
            }
        }

        /// <summary>
        /// The host, escaped, then either social-img/c with one to three digits or profile-img/
        /// with 24 lowercase hex digits, ending in .webp or .gif.
        /// </summary>
        private static readonly Regex AvatarUrl = new Regex("^" + Regex.Escape(Host) + @"/revival/(social-img/c\d{1,3}|profile-img/[0-9a-f]{24})\.(webp|gif)$");
        /// <summary>
        /// The age up to which a stored URL still serves when the server fails.
        /// </summary>
        private static readonly TimeSpan UrlsKept = TimeSpan.FromMinutes(10);
        private static readonly Regex FlagCode = new Regex(@"^[a-z]{2}(-[a-z]{3})?$");
    }
}
