using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvreBex
{
    // What the game wants sent lands in a file with a name the launcher knows and is sent from
    // here, once the launcher is running, and deleted only after the server has it.
    internal class Reports : IDisposable
    {
        private readonly string file;
        private readonly Func<Dictionary<string, object>, Task> post;
        private readonly Func<Dictionary<string, object>, string> describe;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private Timer timer;
        public Action<Dictionary<string, object>> Sent;

        private Reports(string file, Func<Dictionary<string, object>, Task> post,
                        Func<Dictionary<string, object>, string> describe)
        { this.file = file; this.post = post; this.describe = describe; }

        public static Reports PlayerReports(Api api, string gameRoot) => new Reports(
            Path.Combine(GameInstall.Win64(gameRoot), "revival-reports.jsonl"), api.PostReport,
            r => "report sent: " + r.Str("reported") + " (" + r.Str("reason") + ")");

        public static Reports Matches(Api api, string gameRoot) => new Reports(
            Path.Combine(GameInstall.Win64(gameRoot), "revival-matches.jsonl"), api.PostMatch,
            m => m.ContainsKey("replayChunk")
                ? "replay part sent: " + m.Str("map") + " #" + m.Str("seq") + (m.Bool("last") ? " (last)" : "")
                : "match sent: " + m.Str("map") + ", MMR " + m.Str("mmrBefore") + " -> " + m.Str("mmrAfter"));

        /// <summary>
        /// First run 5 s after Start, then every 5 s; the task is not awaited, so Flush handles its
        /// own failures.
        /// </summary>
        public void Start() => timer = new Timer(_ => Flush(), null, 5000, 5000);

        // Returns how many were sent.
        public async Task<int> Flush()
        {
            // While a flush runs, another returns 0 at once instead of waiting, so no record is
            // posted by two flushes together.
            if (!await gate.WaitAsync(0)) return 0;
            int sent = 0;
            try
            {
                if (!File.Exists(file)) return 0;
                string[] lines;
                // A file the game is writing is left for the next tick.
                try { lines = File.ReadAllLines(file, Encoding.UTF8); }
                catch (IOException) { return 0; }

                var left = new List<string>();
                // Records go one at a time in file order; blank lines are dropped.
                foreach (var line in lines.Where(l => l.Trim().Length > 0))
                {
                    try
                    {
                        var record = Json.Parse(line);
                        await post(record); sent++; Log.Write(describe(record)); Sent?.Invoke(record);
                    }
                    // 400 is a record the server has read and refused: keeping it would be
                    // refused the same way forever.
                    catch (ApiException e) when (e.Status == 400) { Log.Write($"record dropped: {e.Message}"); }
                    catch (Exception e) { left.Add(line); Log.Write("record kept for later: " + e.Message); }
                }
                // Lines appended while sending must not be lost, and a file the game is writing
                // now is waited for, so the records just sent are not left in it to go again.
                for (;;)
                {
                    try
                    {
                        var current = File.ReadAllLines(file, Encoding.UTF8);
                        // Relies on the game only appending: with 3 lines read and 5 now, the last
                        // 2 are new and kept.
                        var kept = left.Concat(current.Skip(lines.Length)).ToList();
                        if (kept.Count == 0) File.Delete(file);
                        else File.WriteAllLines(file, kept, Encoding.UTF8);
                        break;
                    }
                    catch (IOException) when (File.Exists(file)) { await Task.Delay(200); }
                }
            }
            catch (Exception e) { Log.Write("reports: " + e.Message); }
            finally { gate.Release(); }
            return sent;
        }

        public void Dispose() => timer?.Dispose();
    }
}
