/*
 * Drives the window and Settings tab commands through Launcher. Each test checks the answer
 * message and what Settings() reads back from the saved settings. Every test starts a launcher
 * with no server argument and disposes it at the end.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreBex.Tests
{
    // Jobs 1, 6 and 52 to 57: the window and the Settings tab, driven as the page drives them.
    public class SettingsJobs
    {
        /// <summary>
        /// One-key form of Cmd, for commands that take a single argument.
        /// </summary>
        private static Dictionary<string, object> Cmd(string cmd, string key, object value)
            => new Dictionary<string, object> { ["cmd"] = cmd, [key] = value };

        [Fact]
        public void Start_ShowsSplashThenSignInWithoutSavedSession()
        {
            using (var l = new Launcher())
            {
                // Without a saved session the splash comes first, then the auth view with an empty
                // error.
                l.Post("ready");
                Assert.Equal("Signing in…", l.Next("splash").Str("splash"));
                var view = l.Next("view");
                Assert.Equal("auth", view.Str("view"));
                Assert.Equal("", view.Str("authError"));
            }
        }

        // Minimize and maximize need a window manager, which Xvfb lacks; close is followed here.
        [Fact]
        public void Window_CloseWhilePlayingAsksFirst()
        {
            using (var l = new Launcher())
            {
                // /bin/sleep, copied as the game executable, runs for 60 seconds as a process with
                // the game's file name.
                var game = Path.Combine(l.Home, "Propnight.exe");
                File.Copy("/bin/sleep", game);
                Process.Start("chmod", "+x " + game).WaitForExit();
                using (var running = Process.Start(game, "60"))
                {
                    l.Post("close");
                    l.Next(m => m.Str("type") == "confirmClose");
                    // The launcher is still running one second after close, since it asked for
                    // confirmation.
                    Assert.False(l.Process.WaitForExit(1000));
                    l.Post("closeAnyway");
                    // closeAnyway must end it within 20 seconds with exit code 0. The sleep
                    // process is killed afterwards.
                    Assert.True(l.Process.WaitForExit(20000));
                    Assert.Equal(0, l.Process.ExitCode);
                    running.Kill();
                }
            }
        }

        [Fact]
        public void Sounds_VolumeIsClampedSavedAndSentBack()
        {
            using (var l = new Launcher())
            {
                // 150 is clamped to 100 and -5 to 0. Both the answer and the saved SoundVolume
                // carry the clamped value.
                l.Post(new Dictionary<string, object> { ["cmd"] = "soundVolume", ["v"] = "150", ["test"] = true });
                Assert.Equal(100L, l.Next("soundVolume").Long("soundVolume"));
                Assert.Equal(100L, l.Settings().Long("SoundVolume"));
                l.Post(Cmd("soundVolume", "v", "-5"));
                Assert.Equal(0L, l.Next("soundVolume").Long("soundVolume"));
                l.Post(Cmd("messageSound", "on", false));
                Assert.False(l.Next("messageSound").Bool("messageSound"));
                l.Post(Cmd("voteSoundSetting", "on", false));
                Assert.False(l.Next("voteSound").Bool("voteSound"));
                var saved = l.Settings();
                Assert.False(saved.Bool("MessageSound"));
                Assert.False(saved.Bool("VoteSound"));
                // No "sound: " line appears in the log after these changes.
                Assert.DoesNotContain("sound: ", l.Log);
            }
        }

        [Fact]
        public void VoteNotify_IsSaved()
        {
            using (var l = new Launcher())
            {
                l.Post(Cmd("voteNotifySetting", "on", false));
                Assert.False(l.Next("voteNotify").Bool("voteNotify"));
                Assert.False(l.Settings().Bool("VoteNotify"));
            }
        }

        [Fact]
        public void Theme_KnownIsSavedUnknownFallsBackToRed()
        {
            using (var l = new Launcher())
            {
                // No answer to theme is awaited. Instead a voteNotifySetting is posted after it,
                // and that answer is awaited before the settings are read.
                l.Post(Cmd("theme", "v", "blue"));
                l.Post(Cmd("voteNotifySetting", "on", true));
                l.Next("voteNotify");
                Assert.Equal("blue", l.Settings().Str("Theme"));
                // "pink" is not a known theme, so red is saved in its place.
                l.Post(Cmd("theme", "v", "pink"));
                l.Post(Cmd("voteNotifySetting", "on", true));
                l.Next("voteNotify");
                Assert.Equal("red", l.Settings().Str("Theme"));
            }
        }

        [Fact]
        public void GameOptions_AreSavedAndSentBack()
        {
            using (var l = new Launcher())
            {
                l.Post(Cmd("dx11", "on", true));
                Assert.True(l.Next("dx11").Bool("dx11"));
                l.Post(Cmd("dx11", "on", false));
                Assert.False(l.Next("dx11").Bool("dx11"));
                // dx11On turns the option on and also shows a toast.
                l.Post("dx11On");
                Assert.True(l.Next("dx11").Bool("dx11"));
                Assert.Equal("DirectX 11 on", l.Toast().Str("title"));
                l.Post(Cmd("minimizeOnPlay", "on", true));
                Assert.True(l.Next("minimizeOnPlay").Bool("minimizeOnPlay"));
                // Both language and uiLanguage come back as fr.
                l.Post(Cmd("setLanguage", "lang", "fr"));
                var language = l.Next("language");
                Assert.Equal("fr", language.Str("language"));
                Assert.Equal("fr", language.Str("uiLanguage"));
                var saved = l.Settings();
                Assert.True(saved.Bool("DirectX11"));
                Assert.True(saved.Bool("MinimizeOnPlay"));
                Assert.Equal("fr", saved.Str("Language"));
                // "auto" is answered as is but removes Language from the saved settings, so it
                // reads back null.
                l.Post(Cmd("setLanguage", "lang", "auto"));
                Assert.Equal("auto", l.Next("language").Str("language"));
                Assert.Null(l.Settings().Str("Language"));
            }
        }

        [Fact]
        public void LinksOut_OpenTheBrowserOrFolder()
        {
            using (var l = new Launcher())
            {
                foreach (var address in new[] { "https://discord.gg/evrebex", "https://game-site.example/#files", "discord://-/channels/@me" })
                    l.Record(address);
                l.Post("openDiscord");
                l.Post("openFilesList");
                l.Post("openData");
                // The name "bad/name" must lead to no opened address, as the last check shows,
                // while shareProfile gives a copied toast.
                l.Post(Cmd("copyProfileLink", "name", "bad/name"));
                l.Post(Cmd("shareProfile", "name", "Alice"));
                Assert.Equal("Profile link copied", l.Toast().Str("title"));
                Assert.True(System.Threading.SpinWait.SpinUntil(() => l.Opened.Contains("discord://"), 20000), l.Opened);
                var opened = l.Opened;
                Assert.Contains("discord.gg/evrebex", opened);
                Assert.Contains("game-site.example/#files", opened);
                // openData opens the launcher's data folder through explorer.exe.
                Assert.Contains("explorer.exe " + l.DataDir, opened);
                Assert.DoesNotContain("bad", opened);
            }
        }

        [Fact]
        public void PageErrors_AreLogged()
        {
            using (var l = new Launcher())
            {
                l.Post(Cmd("pageError", "message", "x is not defined"));
                // The reported message lands in the log as "page error: " plus its text, possibly
                // some time after the post, so the log is polled for up to 20 seconds.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => l.Log.Contains("page error: x is not defined"), 20000));
            }
        }
    }
}
