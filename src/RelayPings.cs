/*
 * Measures relay latency in milliseconds. Measure runs One for every relay on the thread pool and
 * keeps each result under the relay's Id, leaving out any relay that got no value. One resolves
 * the host to an IPv4 address, tries a UDP echo, and falls back to ICMP only when UDP yields
 * nothing. Both methods take up to three samples and report their median.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace EvreBex
{
    // What the relay lists show as 'X ms': a timed UDP probe to each relay, with an ICMP ping
    // when the relay does not answer it.
    internal static class RelayPings
    {
        public class Relay { public string Id; public string Name; public string Host; public int Port; }

        public static async Task<Dictionary<string, int>> Measure(IEnumerable<Relay> relays)
        {
            var list = relays.ToList();
            // WhenAll returns results in input order, so results[i] belongs to list[i]; an Id
            // listed twice keeps the later value.
            var results = await Task.WhenAll(list.Select(r => Task.Run(() => One(r))));
            var ping = new Dictionary<string, int>();
            for (var i = 0; i < list.Count; i++)
                if (results[i] != null) ping[list[i].Id] = results[i].Value;
            return ping;
        }

        private static int? One(Relay r)
        {
            try
            {
                // A literal address is used as it is. A name takes its first IPv4 address, and a
                // name with none gives null, so that relay gets no entry.
                var ip = IPAddress.TryParse(r.Host, out var a) ? a
                         : Dns.GetHostAddresses(r.Host).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                if (ip == null) return null;
                return Udp(ip, r.Port) ?? Icmp(ip);
            }
            catch (Exception e) { Log.Write("ping " + r.Id + ": " + e.Message); return null; }
        }

        // An echo of the probe is the relay's answer.
        private static int? Udp(IPAddress address, int port)
        {
            var samples = new List<double>();
            var rng = new Random();
            var receive = new byte[64];
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting limits Receive to datagrams from the relay, and the timeout makes a
                // silent relay raise SocketException after one second.
                socket.ReceiveTimeout = 1000;
                socket.Connect(address, port);
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    // Each attempt sends fresh random bytes with a fixed first byte. Only an echo
                    // of this probe, with the same length and bytes, counts, so a late echo of an
                    // earlier probe is skipped.
                    var probe = new byte[9];
                    rng.NextBytes(probe);
                    probe[0] = 81;
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        socket.Send(probe);
                        while (watch.ElapsedMilliseconds < 1000)
                        {
                            var n = socket.Receive(receive);
                            if (n == probe.Length && receive.Take(n).SequenceEqual(probe))
                            { samples.Add(watch.Elapsed.TotalMilliseconds); break; }
                        }
                    }
                    catch (SocketException)
                    {
                        // A failure on the first attempt with no sample is taken to mean the relay
                        // does not answer UDP, and null sends One on to ICMP; on later attempts
                        // that sample is simply missing.
                        if (samples.Count == 0 && attempt == 0) return null;
                    }
                }
            }
            return Median(samples);
        }

        private static int? Icmp(IPAddress address)
        {
            var samples = new List<double>();
            using (var ping = new Ping())
            {
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        var reply = ping.Send(address, 1000);
                        if (reply.Status == IPStatus.Success) samples.Add(reply.RoundtripTime);
                    }
                    catch (PingException) { }
                }
            }
            return Median(samples);
        }

        private static int? Median(List<double> times)
        {
            if (times.Count == 0) return null;
            times.Sort();
            // The element at Count / 2 is taken. With samples 12.4, 15.6 and 40.1 it is 15.6,
            // reported as 16; with two samples it is the larger one. Anything under 0.5 ms rounds
            // to 0 and is raised to 1.
            return Math.Max(1, (int)Math.Round(times[times.Count / 2]));
        }
    }
}
