using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvreBex
{
    // The signed update manifest and the revival's files in the game folder.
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

        public Task LoadManifest() { Log.Write("issue 5: not yet"); return Task.CompletedTask; }

        public string LauncherUpdate() { Log.Write("issue 5: not yet"); return null; }

        public Task<List<Dictionary<string, object>>> Plan(string root, bool report = true)
        { Log.Write("issue 5: not yet"); return Task.FromResult<List<Dictionary<string, object>>>(null); }

        public bool Wanted(Dictionary<string, object> file) { Log.Write("issue 5: not yet"); return false; }

        public Task UpdateGame(string root, List<Dictionary<string, object>> plan) { Log.Write("issue 5: not yet"); return Task.CompletedTask; }

        public void RemoveObsolete(string root, long incoming = 0, bool before = false) { Log.Write("issue 5: not yet"); }

        public List<string> Uninstall(string root) { Log.Write("issue 5: not yet"); return null; }

        public void RemoveDlc(string root, string id) { Log.Write("issue 5: not yet"); }

        public static List<string> PacksOf(Dictionary<string, object> file) { Log.Write("issue 5: not yet"); return null; }

        public static string BuildOf(Dictionary<string, object> manifest) { Log.Write("issue 5: not yet"); return null; }
    }
}
