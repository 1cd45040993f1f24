using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace EvreBex.Tests
{
    // The rules the update jobs rest on: Updater and BankAddon called directly, files in a
    // folder of the test's own (flat names, so no path needs Mono's mapping).
    public class UpdateRules : IDisposable
    {
        private readonly StandIn.Server server = Shared.Server;    // before anything reads Config
        private readonly string root = Launcher.NewHome();
        private readonly Settings settings = new Settings();

        public void Dispose() => Directory.Delete(root, true);

        private string Put(string name, string text)
        {
            // Updater.PathOf gives the path the updater itself reads, so the written file is the
            // one it checks.
            var path = Updater.PathOf(root, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static Dictionary<string, object> Entry(string name, string text, params string[] packs)
        {
            var data = Encoding.UTF8.GetBytes(text);
            return new Dictionary<string, object> { ["path"] = name, ["size"] = data.Length, ["sha256"] = Hash.Sha256(data), ["packs"] = packs };
        }

        /// <summary>
        /// The progress callback does nothing. The manifest always lists old.dll as obsolete, which
        /// the RemoveObsolete test relies on.
        /// </summary>
        private Updater With(params Dictionary<string, object>[] files) => new Updater(settings, (t, f) => { })
        {
            Manifest = new Dictionary<string, object>
            {
                ["version"] = "9.9.9", ["build"] = "999", ["filesUrl"] = server.BaseUrl + "/updates/files/",
                ["files"] = files.Cast<object>().ToArray(), ["obsolete"] = new object[] { "old.dll" }
            }
        };

        [Fact]
        public async Task Plan_ComparesSizeBeforeHashAndLeavesOutPacksThatAreOff()
        {
            settings.Dlc["on"] = true;
            // same.dat matches. shorter.dat differs in size, so it is planned without hashing and
            // stays out of HashCache. changed.dat has the same length, so it is hashed and cached.
            // off.pak belongs only to a pack that is off, so it is left out. on.pak belongs to one
            // pack that is on, which is enough to plan it.
            Put("same.dat", "revival");
            var shorter = Put("shorter.dat", "revival");
            var changed = Put("changed.dat", "REVIVAL");
            var updater = With(Entry("same.dat", "revival"), Entry("shorter.dat", "revival 2"), Entry("changed.dat", "revival"),
                Entry("off.pak", "pack", "off"), Entry("on.pak", "pack", "off", "on"));
            var plan = await updater.Plan(root);
            Assert.Equal(new[] { "shorter.dat", "changed.dat", "on.pak" }, plan.Select(f => f.Str("path")));
            Assert.False(settings.HashCache.ContainsKey(shorter));
            Assert.True(settings.HashCache.ContainsKey(changed));
        }

        [Fact]
        public async Task UpdateGame_DamagedDownloadLeavesTheFileAsItWas()
        {
            var channel = new StandIn.Channel();
            var served = channel.AddFile("new.dll", Encoding.UTF8.GetBytes("the revival's new file"));
            lock (server.State.Sync)
            {
                server.State.Betas["update-rules"] = channel;
                // Flipping a byte after the file is added keeps it listed under the good hash.
                // UpdateGame must then throw, leave the old file and no .download file behind, and
                // set no GameBuild.
                served.Data[0] ^= 1;    // served under its hash, but damaged
            }
            var path = Put("new.dll", "the file before");
            var updater = With(Entry("new.dll", "the revival's new file"));
            var error = await Record.ExceptionAsync(() => updater.UpdateGame(root, Json.Objs(updater.Manifest, "files").ToList()));
            Assert.Equal("a download was damaged: try again", error?.Message);
            Assert.Equal("the file before", File.ReadAllText(path));
            Assert.False(File.Exists(path + ".download"));
            Assert.Null(settings.GameBuild);
        }

        [Fact]
        public void RemoveObsolete_BeforeOnlyWhenRoomIsShort()
        {
            var updater = With();
            var old = Put("old.dll", "earlier revival");
            // With a need of 1 the old file stays, and with long.MaxValue it goes. The plain call
            // removes it regardless.
            updater.RemoveObsolete(root, 1, true);
            Assert.True(File.Exists(old));
            updater.RemoveObsolete(root, long.MaxValue, true);
            Assert.False(File.Exists(old));
            Put("old.dll", "earlier revival");
            updater.RemoveObsolete(root);
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void RemoveDlc_KeepsFilesAnotherPackThatIsOnWants()
        {
            settings.Dlc["b"] = true;
            var own = Put("a.pak", "a");
            var shared = Put("ab.pak", "ab");
            var other = Put("b.pak", "b");
            // Pack b is on, so ab.pak, which b also lists, survives the removal of pack a, and
            // b.pak does too.
            With(Entry("a.pak", "a", "a"), Entry("ab.pak", "ab", "a", "b"), Entry("b.pak", "b", "b")).RemoveDlc(root, "a");
            Assert.False(File.Exists(own));
            Assert.True(File.Exists(shared));
            Assert.True(File.Exists(other));
        }

        // A tiny bank (16 bytes, then an FSB with one 32-byte sample) and an addon in
        // BankAddon's format that patches "NEW" over the start and swaps in a 5-byte sound.
        [Fact]
        public void BankAddon_RefusesAnotherBankAndBuildsTheOneItsHashNames()
        {
            var fsb = new byte[64];
            Encoding.ASCII.GetBytes("FSB5").CopyTo(fsb, 0);
            BitConverter.GetBytes(1).CopyTo(fsb, 8);     // one sample
            BitConverter.GetBytes(8).CopyTo(fsb, 12);    // its 8-byte header
            BitConverter.GetBytes(32).CopyTo(fsb, 20);   // 32 bytes of audio
            // The bank is 16 header bytes, a 64-byte FSB, an 8-byte sample header and 32 audio
            // bytes, 120 in all.
            var bank = Encoding.ASCII.GetBytes("BANK-HEADER-0123").Concat(fsb).Concat(new byte[8]).Concat(Enumerable.Repeat((byte)0x11, 32)).ToArray();
            var sound = Enumerable.Repeat((byte)0x22, 5).ToArray();
            // 3 + 77 + 8 + 5 + 27 = 120: the first three bytes replaced, the rest up to the sample
            // header kept, a new sample header with 0x40, the 5-byte sound, and zeros.
            var built = Encoding.ASCII.GetBytes("NEW").Concat(bank.Skip(3).Take(77)).Concat(BitConverter.GetBytes(0x40UL))
                .Concat(sound).Concat(new byte[27]).ToArray();
            var header = Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object>
            {
                ["base_size"] = bank.Length, ["base_sha256"] = Hash.Sha256(bank), ["fsb_at"] = 16,
                ["meta"] = new object[] { new object[] { 0, "4e4557" } },
                ["sounds"] = new object[] { new Dictionary<string, object> { ["index"] = 0, ["mode"] = "40", ["extra"] = "", ["size"] = 5 } },
                ["out_size"] = built.Length, ["out_sha256"] = Hash.Sha256(built)
            }));
            // The addon is the magic text, the header's length as a 4-byte int, the JSON header
            // and then the sound bytes.
            var addon = Encoding.ASCII.GetBytes("EZADDON1").Concat(BitConverter.GetBytes(header.Length)).Concat(header).Concat(sound).ToArray();
            Assert.Equal(built, BankAddon.Apply(bank, addon));
            // One flipped byte changes the bank's hash, so Apply refuses it.
            bank[100] ^= 1;
            Assert.Equal("not the original Master.bank this addon was made for", Assert.ThrowsAny<Exception>(() => BankAddon.Apply(bank, addon)).Message);
        }
    }
}
