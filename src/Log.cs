using System;
using System.IO;
using System.Text;

namespace EvreBex
{
    // One small log file. The updater works unattended, so this trail is how its
    // decisions get looked at afterwards.
    internal static class Log
    {
        private static readonly object Lock = new object();

        public static void Write(string message)
        {
            // Serialises writes from all threads in this process to the one file.
            lock (Lock)
            {
                // Any failure to write is dropped, so logging never throws to the caller.
                try
                {
                    Directory.CreateDirectory(Config.DataDir);
                    // Local time, unlike the UTC times in the bug report.
                    File.AppendAllText(Path.Combine(Config.DataDir, "launcher.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
