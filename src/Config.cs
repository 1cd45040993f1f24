using System;
using System.Text.RegularExpressions;

namespace EvreBex
{
    internal static class Config
    {
        // EVREBEX_API points the launcher at another server (a test machine's stand-in).
        public static readonly string Api = Environment.GetEnvironmentVariable("EVREBEX_API") ?? "https://api.launcher.example";
        public static readonly string ManifestUrl = Api + "/updates/manifest.json";
        public static readonly string SignatureUrl = Api + "/updates/manifest.sig";

        // Public half of the update-signing key; every update manifest is signed with it.
        // EVREBEX_UPDATE_KEY replaces it for a server that signs its own manifests.
        public static readonly string UpdatePublicKey = Environment.GetEnvironmentVariable("EVREBEX_UPDATE_KEY") ?? "DAShBnxG+tOeg2yvXcmhm85O8Myyv37T7HVVd7ld/YEViijaCNPNj8CFT+zovWcvrj9JdV8RKJga8HNS3o+zkg==";

        // The updates folder a player's beta code points at. A code that can't be one
        // (weird characters, out of range) reads as the default folder.
        public static string UpdatesBase(string betaCode)
            => Api + "/updates/" + (IsBetaCode(betaCode) ? "beta-" + betaCode.Trim() + "/" : "");
        /// <summary>
        /// After trimming: 8-64 letters, digits or hyphens. Null or blank is false. This keeps the
        /// code a single URL path segment.
        /// </summary>
        public static bool IsBetaCode(string code)
            // Also covers the "diag-" codes (see IsDiagCode): same shape.
            => !string.IsNullOrWhiteSpace(code) && Regex.IsMatch(code.Trim(), @"^[A-Za-z0-9-]{8,64}$");
        /// <summary>
        /// The prefix check ignores case. A diag code also passes IsBetaCode, so it gets its own
        /// beta- folder.
        /// </summary>
        public static bool IsDiagCode(string code)
            => IsBetaCode(code) && code.Trim().StartsWith("diag-", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Three parts: major.minor.build, such as 1.4.2.
        /// </summary>
        public static string Version => typeof(Config).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Roaming app data; the launcher's log lives here.
        /// </summary>
        public static readonly string DataDir =
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   "EvreBex");

        public static readonly string SaveGames =
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Propnight", "Saved", "SaveGames");
    }
}
