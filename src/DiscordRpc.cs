/*
 * Keeps at most one pipe connection to Discord and pushes activity updates through it, one at a
 * time under a lock. Set skips an update equal to the last one sent, connects on demand through
 * Connect, then sends a SET_ACTIVITY frame and reads one reply. Any failure is logged, drops the
 * pipe and forgets the last activity, so the next call starts over. Send and Receive frame every
 * message, and ReadExactly loops until a whole frame part has arrived.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace EvreBex
{
    // Discord Rich Presence over Discord's local pipe. Closing the launcher closes the pipe
    // and the activity goes with it. Frames are op (int32 LE), length (int32 LE), JSON;
    // reply frames are read back to keep the pipe in sync.
    internal sealed class DiscordRpc : IDisposable
    {
        private const string ClientId = "YOUR_DISCORD_CLIENT_ID";
        private NamedPipeClientStream pipe;
        private DateTime nextTry = DateTime.MinValue;
        private string lastSent;
        /// <summary>
        /// Set's work runs on pool threads, so this lock keeps frames from two calls from
        /// interleaving on the pipe.
        /// </summary>
        private readonly object gate = new object();

        // Fire and forget; a missing pipe (Discord not running) is retried every 30 seconds.
        public Task Set(System.Collections.Generic.Dictionary<string, object> activity)
            => Task.Run(() =>
            {
                lock (gate)
                {
                    // The activity's JSON serves as its identity; null becomes the string "null"
                    // so that clearing is compared too.
                    var sig = activity == null ? "null" : Json.Write(activity);
                    if (sig == lastSent && pipe != null) return;   // nothing changed, say nothing
                    try
                    {
                        if (pipe == null && !Connect()) return;
                        Send(1, new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["cmd"] = "SET_ACTIVITY", ["nonce"] = Guid.NewGuid().ToString(),
                            ["args"] = new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["pid"] = Process.GetCurrentProcess().Id, ["activity"] = activity
                            }
                        });
                        Receive();
                        // Logs only on the first send after a connect, or when switching between
                        // shown and cleared, rather than on every update.
                        if (lastSent == null || (sig == "null") != (lastSent == "null"))
                            Log.Write("discord activity " + (activity == null ? "cleared" : "shown"));
                        lastSent = sig;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("discord: " + ex.Message);
                        Close();
                    }
                }
            });

        private bool Connect()
        {
            if (DateTime.UtcNow < nextTry) return false;
            // Set before trying, so a failed scan of all ten pipes waits 30 seconds before the
            // next attempt.
            nextTry = DateTime.UtcNow.AddSeconds(30);
            for (int i = 0; i < 10; i++)
            {
                // Tries discord-ipc-0 through discord-ipc-9 and uses the first that accepts within
                // 150 ms.
                var p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.None);
                try { p.Connect(150); }
                catch { p.Dispose(); continue; }
                pipe = p;
                // Op 0 is the handshake; the activity frames from Set use op 1.
                Send(0, new System.Collections.Generic.Dictionary<string, object> { ["v"] = 1, ["client_id"] = ClientId });
                Receive();    // READY
                return true;
            }
            return false;
        }

        private void Send(int op, object payload)
        {
            var body = Encoding.UTF8.GetBytes(Json.Write(payload));
            // A 20-byte JSON body makes a 28-byte frame: the op at 0, 20 at 4, and the body from
            // 8.
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
        }

        private void Receive()
        {
            var head = ReadExactly(8);
            int op = BitConverter.ToInt32(head, 0), len = BitConverter.ToInt32(head, 4);
            // Rejects negative lengths and anything over 1 MiB before allocating the buffer.
            if (len < 0 || len > 1024 * 1024) throw new IOException("bad frame");
            var reply = Encoding.UTF8.GetString(ReadExactly(len));
            // Op 2 means Discord closed the connection; an ERROR event also throws, so the catch
            // in Set resets the pipe.
            if (op == 2) throw new IOException("closed by Discord: " + reply);
            if (reply.Contains("\"evt\":\"ERROR\"")) throw new IOException(reply);
        }

        private byte[] ReadExactly(int count)
        {
            var buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = pipe.Read(buf, got, count - got);
                if (n <= 0) throw new IOException("pipe closed");
                got += n;
            }
            return buf;
        }

        private void Close()
        {
            try { pipe?.Dispose(); } catch { }
            pipe = null;
            // Clearing lastSent makes the next Set resend even an unchanged activity.
            lastSent = null;
        }

        public void Dispose() { try { pipe?.Dispose(); } catch { } }
    }
}
