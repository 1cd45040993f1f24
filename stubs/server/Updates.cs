// Part of the stand-in for the revival API: the update files. A manifest in the launcher's
// format is built from a channel's stand-in revival files (made in code), signed with the
// stand-in's own P-256 key (update-key.pair, embedded), and every file is served by its
// sha256 under filesUrl. The built launcher is offered in "launcher" while the state says so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace EvreBex.StandIn
{
    public class ManifestFile
    {
        public readonly string Path;
        public readonly byte[] Data;
        public readonly string Sha256;
        public List<string> Packs = new List<string>();
        public bool Original;

        public ManifestFile(string path, byte[] data)
        {
            Path = path;
            Data = data;
            Sha256 = Server.Sha256(data);
        }
    }

    public class DlcPack
    {
        public string Id, Title, Description;
        public List<DlcMap> Maps = new List<DlcMap>();
    }

    public class DlcMap
    {
        public string Name, From;
        public byte[] Image;              // a PNG, served under filesUrl by its sha256
    }

    // What one update folder publishes: the public one or a beta code's.
    public class Channel
    {
        public string Version, Build;
        public bool Beta;
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<string> Obsolete = new List<string>();
        public List<DlcPack> Dlc = new List<DlcPack>();
        public List<Dictionary<string, object>> Notes = new List<Dictionary<string, object>>();

        // The stand-in's revival files for a version and build: a Win64 file, a lua mod, a file
        // that replaces one of the game's own (original), and one file per classic pack.
        public static Channel Make(string version, string build, bool beta)
        {
            var c = new Channel { Beta = beta };
            c.Dlc.Add(new DlcPack
            {
                Id = "classic-2021", Title = "Classic maps 2021", Description = "The maps of 2021 as they were.",
                Maps = { new DlcMap { Name = "Abbey (2021)", From = "2021", Image = Pictures.MapPicture("Abbey (2021)") },
                         new DlcMap { Name = "Camp (2021)", From = "2021", Image = Pictures.MapPicture("Camp (2021)") } }
            });
            c.Dlc.Add(new DlcPack
            {
                Id = "classic-2022", Title = "Classic maps 2022", Description = "The maps of 2022 as they were.",
                Maps = { new DlcMap { Name = "School (2022)", From = "2022", Image = Pictures.MapPicture("School (2022)") } }
            });
            c.Obsolete.Add("Propnight/Binaries/Win64/revival-old.dll");
            c.Publish(version, build);
            return c;
        }

        // A new version and build: the made files change with the build, so every install
        // has something to download. Files added by hand (AddFile) stay as they are.
        public void Publish(string version, string build)
        {
            var made = new[]
            {
                "Propnight/Binaries/Win64/revival.dll",
                "Propnight/Binaries/Win64/Mods/Revival/Scripts/main.lua",
                "Propnight/Content/Paks/pakchunk0-WindowsNoEditor.pak",
                "Propnight/Content/Paks/~revival/classic-2021.pak",
                "Propnight/Content/Paks/~revival/classic-2022.pak"
            };
            Files.RemoveAll(f => made.Contains(f.Path));
            Version = version;
            Build = build;
            AddFile(made[0], Content(made[0], 3000));
            AddFile(made[1], Encoding.UTF8.GetBytes("-- stand-in revival mod, build " + build + "\nprint(\"revival " + version + "\")\n"));
            AddFile(made[2], Content(made[2], 5000), null, true);
            AddFile(made[3], Content(made[3], 4000), new[] { "classic-2021" });
            AddFile(made[4], Content(made[4], 2000), new[] { "classic-2022" });
            Notes = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { ["version"] = version, ["title"] = "Revival " + version + (Beta ? " (test)" : ""),
                    ["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd"), ["text"] = "Stand-in build " + build + "." }
            };
        }

        public ManifestFile AddFile(string path, byte[] data, string[] packs = null, bool original = false)
        {
            Files.RemoveAll(f => f.Path == path);
            var f = new ManifestFile(path, data) { Original = original };
            if (packs != null) f.Packs.AddRange(packs);
            Files.Add(f);
            return f;
        }

        private byte[] Content(string path, int size)
        {
            var line = Encoding.UTF8.GetBytes("stand-in revival file " + path + ", version " + Version + ", build " + Build + "\n");
            var data = new byte[size];
            for (int i = 0; i < size; i++) data[i] = line[i % line.Length];
            return data;
        }
    }

    public partial class Server
    {
        private ECPrivateKeyParameters signingKey;
        // The public half in the launcher's format: base64 of X then Y, 32 bytes each.
        public string PublicKey { get; private set; }

        // launcher file path|time -> its bytes, so a big exe is read once per change
        private string launcherKey;
        private byte[] launcherBytes;

        private void Updates()
        {
            Prefix("/updates/", UpdateFile);
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        private object UpdateFile(Request r)
        {
            var rest = r.Path.Substring("/updates/".Length);
            if (rest.StartsWith("files/"))
            {
                var sha = rest.Substring("files/".Length).ToLowerInvariant();
                byte[] data;
                lock (State.Sync) data = FileBySha(sha);
                if (data == null) return Error(404, "no such file");
                return new Reply { Bytes = data };
            }
            Channel channel;
            string name = rest;
            lock (State.Sync)
            {
                channel = State.Public;
                if (rest.StartsWith("beta-"))
                {
                    int slash = rest.IndexOf('/');
                    if (slash < 0) return Error(404, "not found");
                    var code = rest.Substring(5, slash - 5);
                    if (!State.Betas.TryGetValue(code, out channel)) return Error(404, "no such test version");
                    name = rest.Substring(slash + 1);
                }
                if (name != "manifest.json" && name != "manifest.sig") return Error(404, "not found");
                var bytes = ManifestBytes(channel);
                if (name == "manifest.json") return new Reply { Bytes = bytes, ContentType = "application/json" };
                return new Reply { Bytes = Sign(bytes) };
            }
        }

        // The manifest of a channel, as the launcher reads it.
        public Dictionary<string, object> Manifest(Channel c)
        {
            lock (State.Sync)
            {
                var m = new Dictionary<string, object>
                {
                    ["version"] = c.Version,
                    ["build"] = c.Build,
                    ["filesUrl"] = BaseUrl + "/updates/files/"
                };
                var launcher = LauncherUpdate();
                if (launcher != null) m["launcher"] = launcher;
                m["files"] = c.Files.Select(f =>
                {
                    var d = new Dictionary<string, object> { ["path"] = f.Path, ["size"] = (long)f.Data.Length, ["sha256"] = f.Sha256 };
                    if (f.Packs.Count > 0) d["packs"] = List(f.Packs);
                    if (f.Original) d["original"] = true;
                    return (object)d;
                }).ToList();
                m["obsolete"] = List(c.Obsolete);
                m["dlc"] = c.Dlc.Select(p => (object)new Dictionary<string, object>
                {
                    ["id"] = p.Id, ["title"] = p.Title, ["description"] = p.Description,
                    ["size"] = c.Files.Where(f => f.Packs.Contains(p.Id)).Sum(f => (long)f.Data.Length),
                    ["maps"] = p.Maps.Select(mp => (object)new Dictionary<string, object>
                    {
                        ["name"] = mp.Name, ["from"] = mp.From,
                        ["image"] = new Dictionary<string, object> { ["sha256"] = Sha256(mp.Image) }
                    }).ToList()
                }).ToList();
                m["notes"] = List(c.Notes);
                return m;
            }
        }

        public byte[] ManifestBytes(Channel c) => Encoding.UTF8.GetBytes(Json.Write(Manifest(c)));

        // {version, sha256, size} of the launcher file while the state offers it, else null.
        private Dictionary<string, object> LauncherUpdate()
        {
            if (!State.OfferLauncherUpdate || string.IsNullOrEmpty(State.LauncherFile)) return null;
            var data = LauncherBytes();
            if (data == null) return null;
            return new Dictionary<string, object> { ["version"] = State.LauncherVersion, ["sha256"] = Sha256(data), ["size"] = (long)data.Length };
        }

        private byte[] LauncherBytes()
        {
            try
            {
                var path = State.LauncherFile;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                var key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks + "|" + new FileInfo(path).Length;
                if (key != launcherKey) { launcherBytes = File.ReadAllBytes(path); launcherKey = key; }
                return launcherBytes;
            }
            catch (IOException) { return null; }
        }

        private byte[] FileBySha(string sha)
        {
            foreach (var c in new[] { State.Public }.Concat(State.Betas.Values))
            {
                if (c == null) continue;
                var f = c.Files.FirstOrDefault(x => x.Sha256 == sha);
                if (f != null) return f.Data;
                foreach (var p in c.Dlc) foreach (var m in p.Maps) if (m.Image != null && Sha256(m.Image) == sha) return m.Image;
            }
            var launcher = State.OfferLauncherUpdate ? LauncherBytes() : null;
            if (launcher != null && Sha256(launcher) == sha) return launcher;
            return null;
        }

        // The raw 64-byte r||s of SHA-256 over the bytes, deterministic (RFC 6979), so the
        // manifest and its signature can be fetched apart and still match.
        public byte[] Sign(byte[] data)
        {
            byte[] digest;
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(data);
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, signingKey);
            var rs = signer.GenerateSignature(digest);
            var sig = new byte[64];
            rs[0].ToByteArrayUnsigned().CopyTo(sig, 32 - rs[0].ToByteArrayUnsigned().Length);
            rs[1].ToByteArrayUnsigned().CopyTo(sig, 64 - rs[1].ToByteArrayUnsigned().Length);
            return sig;
        }

        // The key pair travels in the assembly (update-key.pair); without it, next to the
        // program; without that, a fresh one for this run only.
        private void LoadKey()
        {
            string text = null;
            using (var s = typeof(Server).Assembly.GetManifestResourceStream("EvreBex.StandIn.update-key.pair"))
                if (s != null) using (var rd = new StreamReader(s)) text = rd.ReadToEnd();
            if (text == null)
            {
                var beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-key.pair");
                if (File.Exists(beside)) text = File.ReadAllText(beside);
            }
            var domain = Domain();
            if (text == null)
            {
                Console.Error.WriteLine("stand-in: no update-key.pair, signing with a key of this run only");
                signingKey = NewKey();
            }
            else
            {
                var line = text.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith("private="));
                signingKey = new ECPrivateKeyParameters(new BigInteger(1, Convert.FromBase64String(line.Substring(8))), domain);
            }
            PublicKey = PublicOf(signingKey);
        }

        private static ECDomainParameters Domain()
        {
            var curve = SecNamedCurves.GetByName("secp256r1");
            return new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H, curve.GetSeed());
        }

        private static ECPrivateKeyParameters NewKey()
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(Domain(), new SecureRandom()));
            return (ECPrivateKeyParameters)gen.GenerateKeyPair().Private;
        }

        private static string PublicOf(ECPrivateKeyParameters key)
        {
            var q = key.Parameters.G.Multiply(key.D).Normalize();
            var xy = new byte[64];
            var x = q.AffineXCoord.ToBigInteger().ToByteArrayUnsigned();
            var y = q.AffineYCoord.ToBigInteger().ToByteArrayUnsigned();
            x.CopyTo(xy, 32 - x.Length);
            y.CopyTo(xy, 64 - y.Length);
            return Convert.ToBase64String(xy);
        }

        // --make-key: a new key pair in dir/update-key.pair and its public half in dir/update-key.txt.
        private static void MakeKey(string dir)
        {
            var key = NewKey();
            var d = key.D.ToByteArrayUnsigned();
            var padded = new byte[32];
            d.CopyTo(padded, 32 - d.Length);
            var pub = PublicOf(key);
            File.WriteAllText(Path.Combine(dir, "update-key.pair"),
                "# The stand-in's update-signing key pair (P-256), for stand-in manifests only.\n" +
                "# private: base64 of the 32-byte scalar d; public: base64 of X then Y (the launcher's format).\n" +
                "private=" + Convert.ToBase64String(padded) + "\npublic=" + pub + "\n");
            File.WriteAllText(Path.Combine(dir, "update-key.txt"), pub + "\n");
        }
    }
}
