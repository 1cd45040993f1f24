using System;

namespace EvreBex.Tests
{
    // One stand-in server for the rule tests, set as the launcher's API and update key before
    // anything reads Config.
    internal static class Shared
    {
        public static readonly StandIn.Server Server = Start();

        private static StandIn.Server Start()
        {
            var s = new StandIn.Server(0);
            s.Start();
            Environment.SetEnvironmentVariable("EVREBEX_API", s.BaseUrl);
            Environment.SetEnvironmentVariable("EVREBEX_UPDATE_KEY", s.PublicKey);
            // The launcher's data folders, for what the rule tests make it write, are a temporary home's.
            var home = Launcher.NewHome();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(home, ".local", "share"));
            return s;
        }
    }
}
