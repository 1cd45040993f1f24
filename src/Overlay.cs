using System;
using System.Collections.Generic;

namespace EvreBex
{
    // The window over the running game.
    internal class Overlay : IDisposable
    {
        public static void SetTheme(string theme) { Log.Write("issue 8: not yet"); }

        public bool IsOpen { get { Log.Write("issue 8: not yet"); return false; } }

        public DateTime? GameStart { get { Log.Write("issue 8: not yet"); return null; } }

        public void Push(bool force) { Log.Write("issue 8: not yet"); }

        public void Notify(string title, string text, string detail, bool sound, double seconds,
                           Dictionary<string, object> button, Dictionary<string, object> second)
        { Log.Write("issue 8: not yet"); }

        public void Close(bool remember) { Log.Write("issue 8: not yet"); }

        public void Dispose() { Log.Write("issue 8: not yet"); }
    }
}
