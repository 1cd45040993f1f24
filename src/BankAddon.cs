/*
 * Rebuilds a bank from an addon file made of a JSON header and the raw audio that follows it. The
 * header gives the expected input and output hashes, byte patches and replacement sounds. Apply
 * reads the header through Header and checks the input bank. It then copies and patches everything
 * before the FSB, and splits the FSB into per-sample entries with ParseFsb. Replaced entries take
 * their audio in turn from the addon's data area, and the FSB is written back with new offsets and
 * section sizes before the output hash is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace EvreBex
{
    // Applies an extra-sounds addon to Master.bank: a check that the bank is the original
    // one, re-mastered sounds swapped into the FSB, and edited metadata bytes.
    internal static class BankAddon
    {
        /// <summary>
        /// Header rejects any addon whose first 8 bytes differ from these.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("EZADDON1");
        /// <summary>
        /// Bits 7 to 33: the same 27 bits that ParseFsb shifts out as a sample's offset in 32-byte
        /// units.
        /// </summary>
        private const ulong OffsetMask = 0x3FFFFFF80UL;   // the offset bits of a sample's mode

        /// <summary>
        /// Layout is an 8-byte magic, an int32 JSON length, the JSON, then the audio; dataAt is
        /// where the audio begins, so a 300-byte JSON puts it at 312.
        /// </summary>
        public static Dictionary<string, object> Header(byte[] addon, out int dataAt)
        {
            if (addon.Length < 12 || !addon.Take(8).SequenceEqual(Magic)) throw new Exception("not a sound bank addon");
            int size = BitConverter.ToInt32(addon, 8);
            dataAt = 12 + size;
            return Json.Parse(Encoding.UTF8.GetString(addon, 12, size));
        }

        // The bank's FSB: each sample's mode, its extra chunks and its audio.
        private sealed class Entry { public ulong Mode; public byte[] Extra, Data; }

        private static (byte[] head, List<Entry> samples, byte[] strings) ParseFsb(byte[] b, int at)
        {
            uint version = BitConverter.ToUInt32(b, at + 4);
            int count = BitConverter.ToInt32(b, at + 8), sampleHeadersSize = BitConverter.ToInt32(b, at + 12),
                stringsSize = BitConverter.ToInt32(b, at + 16), audioSize = BitConverter.ToInt32(b, at + 20);
            int headerSize = version == 1 ? 60 : 64;
            var head = Sub(b, at, headerSize);
            int pos = at + headerSize;
            var samples = new List<Entry>();
            var offsets = new List<long>();
            for (int i = 0; i < count; i++)
            {
                ulong mode = BitConverter.ToUInt64(b, pos);
                int extraStart = pos + 8; pos += 8; bool more = (mode & 1) != 0;
                // Each extra chunk starts with a uint32 whose bit 0 says another chunk follows and
                // whose bits 1 to 24 give the bytes after that word; a word of 0x21 skips 4 + 16
                // bytes and then reads another chunk.
                while (more) { uint v = BitConverter.ToUInt32(b, pos); more = (v & 1) != 0; pos += 4 + (int)(v >> 1 & 0xFFFFFF); }
                samples.Add(new Entry { Mode = mode, Extra = Sub(b, extraStart, pos - extraStart) });
                offsets.Add((long)(mode >> 7 & 0x7FFFFFF) * 32);
            }
            long audioStart = at + headerSize + sampleHeadersSize + stringsSize;
            for (int i = 0; i < count; i++)
            {
                // A sample runs to the next sample's offset, or to audioSize for the last one, so
                // offsets must rise in sample order; each span keeps whatever padding it had.
                long s = audioStart + offsets[i], e = audioStart + (i + 1 < count ? offsets[i + 1] : audioSize);
                samples[i].Data = Sub(b, (int)s, (int)(e - s));
            }
            return (head, samples, Sub(b, at + headerSize + sampleHeadersSize, stringsSize));
        }

        private static byte[] Sub(byte[] b, int at, int len) { var r = new byte[len]; Buffer.BlockCopy(b, at, r, 0, len); return r; }

        public static byte[] Apply(byte[] bank, byte[] addon)
        {
            int dataAt;
            var h = Header(addon, out dataAt);
            // Both the length and the lowercase hex SHA-256 must match before anything is built.
            if (bank.Length != Json.Long(h, "base_size") || Hash.Sha256(bank) != Json.Str(h, "base_sha256"))
                throw new Exception("not the original Master.bank this addon was made for");
            int fsbAt = (int)Json.Long(h, "fsb_at");
            var result = new byte[fsbAt];
            Buffer.BlockCopy(bank, 0, result, 0, fsbAt);
            // Each meta entry is [offset, hex]; patches land only in the copied prefix, so an
            // offset plus length past fsbAt makes BlockCopy throw.
            foreach (object[] m in ((object[])h["meta"]).Cast<object[]>())
            {
                var bytes = Hash.FromHex((string)m[1]);
                Buffer.BlockCopy(bytes, 0, result, Convert.ToInt32(m[0]), bytes.Length);
            }
            var (head, samples, strings) = ParseFsb(bank, fsbAt);
            foreach (var so in Json.Objs(h, "sounds"))
            {
                var e = samples[(int)Json.Long(so, "index")];
                // & binds tighter than |, so the old offset bits stay and the addon's hex mode is
                // ORed over them; the repack rewrites the offset anyway.
                e.Mode = e.Mode & OffsetMask | Convert.ToUInt64(Json.Str(so, "mode"), 16);
                e.Extra = Hash.FromHex(Json.Str(so, "extra"));
                int size = (int)Json.Long(so, "size");
                // Sounds take the addon's audio back to back in JSON order, each starting where
                // the previous one's size ended.
                e.Data = Sub(addon, dataAt, size);
                dataAt += size;
            }
            // Repack: sample headers, then the audio (32-byte aligned), sizes and offsets redone.
            using (var w = new MemoryStream((int)Json.Long(h, "out_size")))
            {
                var headers = new MemoryStream(); var data = new MemoryStream();
                foreach (var e in samples)
                {
                    // Offsets count 32-byte units from the start of the audio; every entry is
                    // padded to 32, so data.Length / 32 is exact.
                    ulong mode = (e.Mode & ~OffsetMask) | (ulong)(data.Length / 32 << 7);
                    headers.Write(BitConverter.GetBytes(mode), 0, 8);
                    headers.Write(e.Extra, 0, e.Extra.Length);
                    data.Write(e.Data, 0, e.Data.Length);
                    // Rounds up to a multiple of 32: a 100-byte sample gets 28 zero bytes, and a
                    // 128-byte one gets none.
                    int pad = -e.Data.Length & 31;
                    if (pad > 0) data.Write(new byte[pad], 0, pad);
                }
                // The version and the sample count at +8 stay as they were; only the three section
                // sizes change.
                Buffer.BlockCopy(BitConverter.GetBytes((int)headers.Length), 0, head, 12, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(strings.Length), 0, head, 16, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((int)data.Length), 0, head, 20, 4);
                w.Write(result, 0, result.Length);
                w.Write(head, 0, head.Length);
                headers.WriteTo(w);
                w.Write(strings, 0, strings.Length);
                data.WriteTo(w);
                var final = w.ToArray();
                // out_size only presizes the stream; this hash is what confirms the rebuilt bank.
                if (Hash.Sha256(final) != Json.Str(h, "out_sha256")) throw new Exception("the rebuilt bank does not match");
                return final;
            }
        }
    }
}
