using System;
using System.IO;
using System.Media;

namespace EvreBex
{
    // The launcher's chimes, shipped inside the exe as 16-bit PCM WAV files.
    internal static class Sounds
    {
        public static void Play(string name, int volume)
        {
            byte[] wav;
            using (var stream = typeof(Sounds).Assembly.GetManifestResourceStream("EvreBex.sounds." + name + ".wav"))
            {
                if (stream == null) throw new FileNotFoundException("no sound named " + name);
                wav = new byte[stream.Length];
                stream.Read(wav, 0, wav.Length);
            }
            Scale(wav, Math.Max(0, Math.Min(100, volume)) / 100.0);
            using (var player = new SoundPlayer(new MemoryStream(wav))) player.Play();
        }

        // Multiplies every sample of the "data" chunk; the chunks start after "RIFF", size, "WAVE".
        private static void Scale(byte[] wav, double factor)
        {
            for (int at = 12; at + 8 <= wav.Length;)
            {
                int size = BitConverter.ToInt32(wav, at + 4);
                if (wav[at] == 'd' && wav[at + 1] == 'a' && wav[at + 2] == 't' && wav[at + 3] == 'a')
                {
                    for (int i = at + 8; i + 1 < Math.Min(wav.Length, at + 8 + size); i += 2)
                    {
                        var sample = (short)(BitConverter.ToInt16(wav, i) * factor);
                        wav[i] = (byte)sample;
                        wav[i + 1] = (byte)(sample >> 8);
                    }
                    return;
                }
                at += 8 + size + (size & 1);
            }
        }
    }
}
