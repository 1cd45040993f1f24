using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvreBex
{
    // Where Propnight is on this machine, whether it runs, and what its mod says.
    internal static class GameInstall
    {
        public static string Win64(string root) => Path.Combine(root, "Propnight", "Binaries", "Win64");

        public static bool IsGameRoot(string root)
            => !string.IsNullOrEmpty(root) && File.Exists(Path.Combine(root, "Propnight.exe")) && Directory.Exists(Win64(root));

        // Steam's own folder and every library it lists; the first Propnight found in them.
        public static string Detect()
        {
            try
            {
                var steam = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
                if (steam == null) return null;
                // Steam may store its path with forward slashes; the full path has this system's.
                steam = Path.GetFullPath(steam);
                var libraries = new List<string> { steam };
                var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
                return libraries.Select(l => Path.Combine(l, "steamapps", "common", "Propnight")).FirstOrDefault(IsGameRoot);
            }
            catch (Exception e) { Log.Write("game folder detection: " + e.Message); return null; }
        }

        public static int RunningCount()
        {
            var running = Process.GetProcessesByName("Propnight");
            foreach (var p in running) p.Dispose();
            return running.Length;
        }

        public static bool IsRunning() => RunningCount() > 0;

        // The key=value lines the mod keeps in revival-presence.txt.
        public static Dictionary<string, string> Presence(string root)
        {
            var presence = new Dictionary<string, string>();
            try
            {
                foreach (var line in File.ReadAllLines(Path.Combine(Win64(root), "revival-presence.txt")))
                {
                    var at = line.IndexOf('=');
                    if (at > 0) presence[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
            catch (Exception) { }
            return presence;
        }

        // Mod folders that were not there when the game was started.
        public static List<string> ForeignMods(string root, List<string> allowed)
        {
            var mods = Path.Combine(Win64(root), "Mods");
            if (!Directory.Exists(mods)) return new List<string>();
            return Directory.GetDirectories(mods).Select(Path.GetFileName)
                .Where(m => allowed == null || !allowed.Contains(m)).ToList();
        }
    }
}
