/*
 * Checks two rules behind bug reports. First, that BugReport.CollectLogs fits game logs and a
 * crash dump under its size cap. Second, that picked bug clips are removed by index or all at
 * once, and only as many are uploaded as the server hands out tickets. The first test builds a
 * game folder of random files under a temporary root. The second puts the launcher behind
 * OneTicket, an HttpListener that forwards every request to a started StandIn.Server and trims the
 * tickets in bug answers to one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static EvreBex.Tests.ReportJobs;

namespace EvreBex.Tests
{
    // The rules under jobs 47 and 48: how the logs zip is cut to fit, and which bug clips go.
    public class ReportRules
    {
        /// <summary>
        /// Fills a file with size random bytes. Random data does not compress, so each entry's
        /// share of the zip stays near its byte count.
        /// </summary>
        private static void Noise(string path, int size)
        {
            var bytes = new byte[size];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            File.WriteAllBytes(path, bytes);
        }

        // The game's files under a temporary game root only; the launcher's log of this process
        // (Config.DataDir) is read, never written.
        [Fact]
        public void CollectLogs_HalvesTheTailsThenLeavesOutTheMinidump()
        {
            // Reading Shared.Server runs Shared's static setup, so the environment is set before
            // CollectLogs reads Config.
            var _ = Shared.Server;
            var root = Launcher.NewHome();
            try
            {
                var win64 = Directory.CreateDirectory(Launcher.Win64(root)).FullName;
                File.WriteAllBytes(Path.Combine(root, "Propnight.exe"), new byte[1]);
                // The Saved folder beside the install, named as BugReport names it.
                var saved = Path.GetFullPath(Path.Combine(win64, @"..\..\Saved"));
                // Each of the three logs is 1 << 20 = 1048576 bytes, larger than any tail the zip
                // keeps.
                Noise(Path.Combine(Directory.CreateDirectory(Path.Combine(saved, "Logs")).FullName, "Propnight.log"), 1 << 20);
                Noise(Path.Combine(win64, "UE4SS.log"), 1 << 20);
                Noise(Path.Combine(win64, "UE4SS-previous.log"), 1 << 20);
                var dump = Path.Combine(Directory.CreateDirectory(Path.Combine(saved, "Crashes", "UECC-1")).FullName, "UEMinidump.dmp");

                // 3700 KB of dump and three tails: 128 KB tails are over the cap, 64 KB ones fit.
                Noise(dump, 3700 << 10);
                using (var zip = new ZipArchive(new MemoryStream(BugReport.CollectLogs(root))))
                {
                    // The dump goes in whole under crash/ at 3700 << 10 = 3788800 bytes. Halving
                    // the tails from 512 KB, 128 KB ones give 3700 + 3 × 128 = 4084 KB, over the
                    // cap, while 64 KB ones give 3892 KB.
                    Assert.Equal(3700 << 10, zip.GetEntry("crash/UEMinidump.dmp").Length);
                    Assert.All(new[] { "Propnight.log", "UE4SS.log", "UE4SS-previous.log" }, n => Assert.Equal(64 << 10, zip.GetEntry(n).Length));
                }
                // A dump over the cap alone: left out, and the tails back to 512 KB.
                Noise(dump, 4100 << 10);
                using (var zip = new ZipArchive(new MemoryStream(BugReport.CollectLogs(root))))
                {
                    // At 4100 << 10 = 4198400 bytes the dump alone is over the cap, so a note file
                    // takes its place and the tails keep their full 512 << 10 = 524288 bytes.
                    Assert.Null(zip.GetEntry("crash/UEMinidump.dmp"));
                    Assert.NotNull(zip.GetEntry("crash/minidump-not-sent.txt"));
                    Assert.Equal(512 << 10, zip.GetEntry("Propnight.log").Length);
                }
            }
            finally { Directory.Delete(root, true); }
        }

        // A server that takes one clip per bug report: the stand-in behind a front that cuts its
        // bug answers to the first ticket. The front has the address of an unstarted stand-in.
        private sealed class OneTicket : IDisposable
        {
            /// <summary>
            /// Back serves the requests. Face is never started and only lends its BaseUrl to the
            /// listener, which is the address the launcher is given.
            /// </summary>
            public readonly StandIn.Server Back = new StandIn.Server(0), Face = new StandIn.Server(0);
            private readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// No timeout, so slow uploads passing through the front are not cut off by the client.
            /// </summary>
            private readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

            public OneTicket()
            {
                Back.Start();
                listener.Prefixes.Add(Face.BaseUrl + "/");
                listener.Start();
                // Accepts requests on a background task while listening, handing each to its own
                // task so one long upload does not hold up the next request.
                Task.Run(async () => { while (listener.IsListening) { var c = await listener.GetContextAsync(); var _ = Task.Run(() => Pass(c)); } });
            }

            /// <summary>
            /// Rebuilds the request for Back with the same method, path and query, Authorization
            /// header, and body with its content type. It then copies the status, content type and
            /// bytes back to the caller.
            /// </summary>
            private async Task Pass(HttpListenerContext c)
            {
                var ask = new HttpRequestMessage(new HttpMethod(c.Request.HttpMethod), Back.BaseUrl + c.Request.Url.PathAndQuery);
                if (c.Request.Headers["Authorization"] != null) ask.Headers.TryAddWithoutValidation("Authorization", c.Request.Headers["Authorization"]);
                if (c.Request.HasEntityBody)
                {
                    var body = new MemoryStream();
                    c.Request.InputStream.CopyTo(body);
                    ask.Content = new ByteArrayContent(body.ToArray());
                    ask.Content.Headers.TryAddWithoutValidation("Content-Type", c.Request.ContentType);
                }
                var answer = await http.SendAsync(ask);
                var bytes = await answer.Content.ReadAsByteArrayAsync();
                // Only successful answers to /revival/bug are rewritten: the tickets array is cut
                // to its first item, so two tickets become one and the launcher can upload only
                // one clip.
                if (c.Request.Url.AbsolutePath == "/revival/bug" && answer.IsSuccessStatusCode)
                {
                    var d = Json.Parse(Encoding.UTF8.GetString(bytes));
                    d["tickets"] = ((object[])d["tickets"]).Take(1).ToArray();
                    bytes = Encoding.UTF8.GetBytes(Json.Write(d));
                }
                c.Response.StatusCode = (int)answer.StatusCode;
                c.Response.ContentType = answer.Content.Headers.ContentType?.ToString();
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }

            /// <summary>
            /// Stops the front, then disposes the server behind it.
            /// </summary>
            public void Dispose() { listener.Close(); Back.Dispose(); }
        }

        [Fact]
        public void BugClips_RemovedByIndexOrAllAndOnlyTicketedOnesSent()
        {
            using (var server = new OneTicket())
            using (var l = new Launcher(server.Face))
            {
                l.Register("alice");
                var clips = new[] { Clip(l.Home, "a.mp4", 1000), Clip(l.Home, "b.mp4", 2000), Clip(l.Home, "c.mp4", 3000) };
                Pick(l, "pickBugClip", clips);
                Assert.Equal(3, l.Next(Of("bugClips")).Objs("clips").Count());
                // Index 3 is past the end of three clips, so the list comes back unchanged.
                l.Post(Cmd("clearBugClip", "i", 3));
                Assert.Equal(3, l.Next(Of("bugClips")).Objs("clips").Count());
                // Index 0 removes the first clip, leaving b.mp4 and c.mp4 in order.
                l.Post(Cmd("clearBugClip", "i", 0));
                Assert.Equal(new[] { "b.mp4", "c.mp4" }, l.Next(Of("bugClips")).Objs("clips").Select(c => c.Str("name")));
                // With no index the whole list is cleared.
                l.Post("clearBugClip");
                Assert.Empty(l.Next(Of("bugClips")).Objs("clips"));

                // Two clips of 2000 and 3000 bytes are picked, but the front hands out one ticket,
                // so only b.mp4 is uploaded.
                Pick(l, "pickBugClip", clips[1], clips[2]);
                l.Next(Of("bugClips"));
                l.Post(Cmd("bug", "category", "other", "text", "Two clips"));
                var toast = l.Next(m => m.Str("type") == "toast" && m.Str("kind") == "warn");
                var sent = l.Next(Of("bugSent"));
                Assert.Equal(1L, sent.Long("clips"));
                Assert.Equal("Clips not all sent", toast.Str("title"));
                // The warning names the report and the counts, here "only 1 of its 2 clips".
                Assert.Equal("Your report #" + sent.Str("id") + " was sent, but only 1 of its 2 clips (the server did not take it).", toast.Str("text"));
                // Back's store holds the one clip that went, the 2000-byte b.mp4.
                lock (server.Back.State.Sync) Assert.Equal(2000, server.Back.State.Clips.Single().Data.Length);
            }
        }
    }
}
