// Part of the stand-in for the revival API: the relay that me lists (127.0.0.1 and its agent
// port). It echoes the UDP probes of RelayPings and takes the address proofs ('P' and 16
// bytes) that SendAddressProof sends, recording where each account's proof came from.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace EvreBex.StandIn
{
    public partial class Server
    {
        private UdpClient relay;

        private void StartRelay()
        {
            try { relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, State.RelayPort)); }
            catch (SocketException e)
            {
                // The agent port is taken: any free one does, since me tells the launcher which.
                Console.Error.WriteLine("stand-in relay: port " + State.RelayPort + " taken (" + e.Message + "), using a free one");
                relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            }
            lock (State.Sync) State.RelayPort = ((IPEndPoint)relay.Client.LocalEndPoint).Port;
            var udp = relay;
            Task.Run(() => RelayLoop(udp));
        }

        private void StopRelay()
        {
            try { relay?.Close(); } catch (Exception) { }
            relay = null;
        }

        private async Task RelayLoop(UdpClient udp)
        {
            while (running)
            {
                UdpReceiveResult got;
                try { got = await udp.ReceiveAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (!running) return; continue; }
                var data = got.Buffer;
                if (data.Length == 17 && data[0] == (byte)'P')
                {
                    var hex = string.Concat(data.Skip(1).Select(b => b.ToString("x2")));
                    lock (State.Sync)
                    {
                        var a = State.Accounts.FirstOrDefault(x => x.Proof == hex);
                        if (a != null) { a.ProvenAddress = got.RemoteEndPoint.ToString(); a.ProvenAt = DateTime.UtcNow; }
                    }
                    continue;
                }
                lock (State.Sync) State.RelayProbes++;
                try { await udp.SendAsync(data, data.Length, got.RemoteEndPoint).ConfigureAwait(false); }
                catch (Exception) { if (!running) return; }
            }
        }
    }
}
