using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace EvreBex
{
    // Builds the bug report zip from the logs on the disk: the launcher's log, UE4SS's logs
    // (if a game is found), the game's log and recent crash details. Each log is cut to its
    // tail so the zip fits the size cap.
    internal static class BugReport
    {
        /// <summary>
        /// 4032 KB.
        /// </summary>
        private const int MaxZip = 4032 * 1024;

        // The zip, or null when it doesn't fit even cut down.
        public static byte[] CollectLogs(string root)
        {
            // The minidump is kept while the logs are halved; only then is it dropped.
            foreach (bool dump in new[] { true, false })
                for (int tail = 512 * 1024; tail >= 8 * 1024; tail /= 2)
                {
                    // Every attempt rebuilds the whole zip from disk: tails of 512 KB down to 8
                    // KB, seven per pass, at most 14 builds.
                    var zip = Build(root, tail, dump);
                    if (zip.Length <= MaxZip) return zip;
                }
            // Reached only when even 8 KB tails with no minidump are over the cap.
            return null;
        }

        private static byte[] Build(string root, int tail, bool dump)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms alive. The archive must be disposed before ToArray so the
                // zip's directory gets written.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // The launcher's log goes in even when no game is found at root.
                    Add(zip, "launcher.log", Path.Combine(Config.DataDir, "launcher.log"), tail);
                    if (GameInstall.IsGameRoot(root))
                    {
                        var win64 = GameInstall.Win64(root);
                        Add(zip, "UE4SS.log", Path.Combine(win64, "UE4SS.log"), tail);
                        Add(zip, "UE4SS-previous.log", Path.Combine(win64, "UE4SS-previous.log"), tail);
                        // The game's Saved folder: under local appdata, or beside the install.
                        string[] savedDirs =
                        {
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Propnight", "Saved"),
                            Path.GetFullPath(Path.Combine(win64, @"..\..\Saved"))
                        };
                        // When both folders have a log, the most recently written one is used.
                        var found = savedDirs.Where(p => File.Exists(Path.Combine(p, "Logs", "Propnight.log")))
                                         .OrderByDescending(p => File.GetLastWriteTimeUtc(Path.Combine(p, "Logs", "Propnight.log")))
                                         .FirstOrDefault();
                        if (found != null)
                            Add(zip, "Propnight.log", Path.Combine(found, "Logs", "Propnight.log"), tail);
                        else
                        {
                            // Say where we looked.
                            foreach (var p in savedDirs) if (Directory.Exists(p)) found = found ?? p;
                            // Falls back to the first folder that exists, else the local appdata
                            // one, so the Crashes lookup below always has a path.
                            found = found ?? savedDirs[0];
                            using (var w = new StreamWriter(zip.CreateEntry("Propnight.log-missing.txt").Open()))
                                w.Write("The game's log (Propnight.log) was not found. Looked in:\r\n"
                                    + string.Join("\r\n", savedDirs.Select(p => Path.Combine(p, "Logs")
                                        + (Directory.Exists(Path.Combine(p, "Logs")) ? " (folder exists)" : " (no folder)"))) + "\r\n");
                        }

                        // The newest crash folder, if it is recent, and when it was written.
                        var dir = new DirectoryInfo(Path.Combine(found, "Crashes"));
                        var newest = dir.Exists
                            ? dir.GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).FirstOrDefault() : null;
                        // A newest folder older than two days is skipped entirely.
                        if (newest != null && DateTime.UtcNow - newest.LastWriteTimeUtc < Recent)
                        {
                            using (var w = new StreamWriter(zip.CreateEntry("crash/when.txt").Open()))
                                w.Write($"Crash report written {newest.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss} UTC ({newest.Name})\r\n");
                            foreach (var f in newest.GetFiles())
                            {
                                bool isDump = f.Name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase);
                                if (isDump && !dump)
                                {
                                    using (var w = new StreamWriter(zip.CreateEntry("crash/minidump-not-sent.txt").Open()))
                                        w.Write($"The crash's minidump was too big to send with the report ({f.Length / 1024} KB).\r\n"
                                            + "It is on the player's PC: " + f.FullName + "\r\n"
                                            + @"(%LOCALAPPDATA%\Propnight\Saved\Crashes\<newest folder>\" + f.Name + ")\r\n");
                                    continue;
                                }
                                // A minidump is added whole, never tailed, so it alone can push
                                // the zip over the cap. That is why the second pass leaves it out.
                                Add(zip, "crash/" + f.Name, f.FullName, isDump ? int.MaxValue : tail);
                            }
                        }
                        // Runs whenever the game is found, with or without a recent crash folder.
                        OtherCrashes(zip, win64);
                    }
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Also bounds the event log query and the dump list, whose heading spells out "2 days" as
        /// fixed text.
        /// </summary>
        private static readonly TimeSpan Recent = TimeSpan.FromDays(2);

        // What Windows recorded about the game's closings (Application Error 1000) and the
        // crash dumps found beside the game and in the standard dumps folder.
        private static void OtherCrashes(ZipArchive zip, string win64)
        {
            var events = new System.Collections.Generic.List<string>();
            // A failure reading the event log becomes a line in the report instead of stopping it;
            // so does a system without the event log's types (Mono), whose failure comes at this call.
            try { AppErrors(events); }
            catch (Exception ex) { events.Add("Windows event log not read: " + ex.Message); }

            var dumps = new System.Collections.Generic.List<FileInfo>();
            string system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
            // A missing or unreadable folder adds no dumps and doesn't stop the report.
            foreach (var place in new[] { new { Dir = win64, Pattern = "crash_*.dmp" },
                                          new { Dir = system, Pattern = "Propnight.exe.*.dmp" } })
                try
                {
                    if (Directory.Exists(place.Dir))
                        dumps.AddRange(new DirectoryInfo(place.Dir).GetFiles(place.Pattern));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            // Dumps are only listed by path and size, never added, newest 10 from the last two
            // days.
            dumps = dumps.Where(f => DateTime.UtcNow - f.LastWriteTimeUtc < Recent)
                         .OrderByDescending(f => f.LastWriteTimeUtc).Take(10).ToList();
            // No entry at all when there is nothing to report.
            if (events.Count == 0 && dumps.Count == 0) return;

            using (var w = new StreamWriter(zip.CreateEntry("crash/windows-crashes.txt").Open()))
            {
                w.Write("Game closings Windows recorded (last 2 days, newest first):\r\n");
                w.Write(events.Count > 0 ? string.Join("\r\n", events) + "\r\n" : "(none)\r\n");
                w.Write("\r\nCrash dumps on the player's PC (not sent: too big; ask the player for the one at the crash's time):\r\n");
                w.Write(dumps.Count > 0 ? string.Join("\r\n", dumps.Select(f =>
                    $"{f.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss} UTC  {f.Length / (1024 * 1024)} MB  {f.FullName}")) + "\r\n" : "(none)\r\n");
            }
        }

        // Windows' "Application Error" records of the game, newest first.
        private static void AppErrors(System.Collections.Generic.List<string> events)
        {
            // Only "Application Error" events with ID 1000 within Recent, in milliseconds.
            // ReverseDirection gives newest first.
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("Application",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System[Provider[@Name='Application Error'] and (EventID=1000) and TimeCreated[timediff(@SystemTime) <= "
                    + (long)Recent.TotalMilliseconds + "]]]") { ReverseDirection = true };
            // At most 20 events are kept. Events for other programs are skipped and don't
            // count toward the 20.
            using (var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query))
                for (var ev = reader.ReadEvent(); ev != null && events.Count < 20; ev = reader.ReadEvent())
                    using (ev)
                    {
                        // A loop, not a lambda: a lambda's cached delegate would name EventProperty
                        // in a class that every lambda of this file loads.
                        var fields = new System.Collections.Generic.List<string>();
                        foreach (var p in ev.Properties) fields.Add(Convert.ToString(p.Value));
                        // Fewer than 8 properties can't supply the fields read below.
                        if (fields.Count < 8 || !fields[0].Equals("Propnight.exe", StringComparison.OrdinalIgnoreCase)) continue;
                        string code = fields[6];
                        // A decimal code is shown as 8 hex digits, so 255 becomes 0x000000ff.
                        // Anything else is kept as written.
                        if (uint.TryParse(code, out uint c)) code = "0x" + c.ToString("x8");
                        events.Add($"{ev.TimeCreated?.ToUniversalTime():yyyy-MM-dd HH:mm:ss} UTC  Propnight.exe closed: exception {code} in {fields[3]} " +
                            $"{fields[4]}{" at offset " + fields[7] + (fields.Count > 10 ? " (" + fields[10] + ")" : "")}");
                    }
        }

        // The log's tail, or the whole file when it's smaller.
        private static void Add(ZipArchive zip, string name, string path, int tail)
        {
            try
            {
                // A missing file adds no entry. IO and access errors are dropped the same way.
                if (!File.Exists(path)) return;
                // Shared with writers: the log may still be held open.
                using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // The cut is by bytes, so the tail's first line can be partial.
                    if (src.Length > tail) src.Seek(-tail, SeekOrigin.End);
                    // The entry is created only once the file is open, so a file that can't be
                    // opened leaves no empty entry.
                    using (var dst = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open())
                        src.CopyTo(dst);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
