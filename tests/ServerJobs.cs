/*
 * Checks that the play button shows the server's maintenance state and message, and stops showing
 * it once maintenance is off. Also checks that Hash.VerifyManifest accepts the manifest bytes with
 * the server's signature but rejects them after one bit changes.
 */
using Xunit;

namespace EvreBex.Tests
{
    // Job 28 and the manifest's signature, against the revival API's stand-in.
    public class ServerJobs
    {
        [Fact]
        public void Maintenance_ShowsItsButtonWhileOn()
        {
            using (var server = new StandIn.Server(0))
            {
                server.Start();
                // Maintenance is set before the launcher starts, so its first play state already
                // shows it.
                lock (server.State.Sync) server.State.Maintenance = true;
                using (var l = new Launcher(server))
                {
                    l.Post("ready");
                    var play = l.Next("play").Obj("play");
                    Assert.Equal("MAINTENANCE", play.Str("label"));
                    Assert.Equal(server.State.MaintenanceMessage, play.Str("text"));
                }
                lock (server.State.Sync) server.State.Maintenance = false;
                using (var l = new Launcher(server))
                {
                    l.Register("alice");
                    Assert.NotEqual("MAINTENANCE", l.Next("play").Obj("play").Str("label"));
                }
            }
        }

        [Fact]
        public void VerifyManifest_AcceptsOnlyWhatTheKeySigned()
        {
            var server = Shared.Server;
            var data = server.ManifestBytes(server.State.Public);
            var signature = server.Sign(data);
            Assert.True(Hash.VerifyManifest(data, signature));
            // Flips the lowest bit of the middle byte, e.g. index 5 of 10 bytes.
            data[data.Length / 2] ^= 1;
            Assert.False(Hash.VerifyManifest(data, signature));
        }
    }
}
