// Part of the stand-in for the revival API: the stand-in for Discord's local pipe
// (discord-ipc-0). It answers the handshake with READY and each SET_ACTIVITY in Discord's frame
// format (op int32 LE, length int32 LE, JSON), and keeps the last activity in the state.
// Under Mono on Linux a named pipe is a Unix socket at $TMPDIR/CoreFxPipe_<name>, for the
// launcher's NamedPipeClientStream and this NamedPipeServerStream alike.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace EvreBex.StandIn
{
    public partial class Server
    {
        // Set before Start to use another of Discord's pipe names (discord-ipc-0 to 9).
        public string PipeName = "discord-ipc-0";
        private NamedPipeServerStream waiting;
        private readonly List<NamedPipeServerStream> connected = new List<NamedPipeServerStream>();

        private void StartPipe() => Task.Run(PipeLoop);

        private void StopPipe()
        {
            lock (connected)
            {
                try { waiting?.Dispose(); } catch (Exception) { }
                foreach (var p in connected) try { p.Dispose(); } catch (Exception) { }
                connected.Clear();
            }
        }

        private async Task PipeLoop()
        {
            while (running)
            {
                NamedPipeServerStream pipe;
                try
                {
                    pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                     PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    lock (connected) waiting = pipe;
                    await pipe.WaitForConnectionAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (!running) return;
                    Console.Error.WriteLine("stand-in Discord pipe: " + e.Message);
                    await Task.Delay(1000).ConfigureAwait(false);
                    continue;
                }
                if (!running) { pipe.Dispose(); return; }
                lock (connected) { waiting = null; connected.Add(pipe); }
                var _ = Task.Run(() => PipeClient(pipe));
            }
        }

        private void PipeClient(NamedPipeServerStream pipe)
        {
            lock (State.Sync) State.DiscordConnections++;
            try
            {
                while (running)
                {
                    var head = ReadExactly(pipe, 8);
                    if (head == null) return;
                    int op = BitConverter.ToInt32(head, 0), len = BitConverter.ToInt32(head, 4);
                    if (len < 0 || len > 1024 * 1024) return;
                    var body = ReadExactly(pipe, len);
                    if (body == null) return;
                    var text = Encoding.UTF8.GetString(body);
                    Dictionary<string, object> msg;
                    try { msg = Json.Parse(text) ?? new Dictionary<string, object>(); }
                    catch (Exception) { msg = new Dictionary<string, object>(); }
                    switch (op)
                    {
                        case 0:     // handshake
                            lock (State.Sync) State.DiscordHandshake = msg;
                            // Any handshake gets READY with the state's fixed user, whatever its
                            // version or client id it carries; Discord itself closes the pipe on a
                            // client id it does not know.
                            Frame(pipe, 1, new Dictionary<string, object>
                            {
                                ["cmd"] = "DISPATCH", ["evt"] = "READY", ["nonce"] = null,
                                ["data"] = new Dictionary<string, object>
                                {
                                    ["v"] = 1,
                                    ["config"] = new Dictionary<string, object> { ["cdn_host"] = "cdn.discordapp.com", ["api_endpoint"] = "//discord.com/api", ["environment"] = "production" },
                                    ["user"] = new Dictionary<string, object> { ["id"] = State.DiscordUserId, ["username"] = State.DiscordUserName, ["discriminator"] = "0", ["avatar"] = null }
                                }
                            });
                            break;
                        case 1:     // a command
                            Command(pipe, msg);
                            break;
                        case 2:     // close
                            return;
                        case 3:     // ping
                            Frame(pipe, 4, msg);
                            break;
                    }
                }
            }
            catch (Exception) { /* the launcher went away */ }
            finally
            {
                lock (State.Sync) State.DiscordConnections--;
                lock (connected) connected.Remove(pipe);
                try { pipe.Dispose(); } catch (Exception) { }
            }
        }

        private void Command(Stream pipe, Dictionary<string, object> msg)
        {
            var cmd = Json.Str(msg, "cmd");
            var nonce = Json.Str(msg, "nonce");
            // Every command but SET_ACTIVITY gets an ERROR event with code 4000 here, though
            // Discord's own pipe also serves others such as AUTHORIZE and SUBSCRIBE.
            if (cmd != "SET_ACTIVITY")
            {
                Frame(pipe, 1, new Dictionary<string, object>
                {
                    ["cmd"] = cmd, ["evt"] = "ERROR", ["nonce"] = nonce,
                    ["data"] = new Dictionary<string, object> { ["code"] = 4000L, ["message"] = "the stand-in knows only SET_ACTIVITY" }
                });
                return;
            }
            var args = msg.Obj("args");
            var activity = args?.Obj("activity");
            lock (State.Sync)
            {
                State.DiscordActivity = activity;
                State.DiscordActivitySet = true;
                State.DiscordActivityCount++;
                State.DiscordActivityPid = args == null ? 0 : Json.Long(args, "pid");
                State.Changed();
            }
            Frame(pipe, 1, new Dictionary<string, object> { ["cmd"] = "SET_ACTIVITY", ["evt"] = null, ["nonce"] = nonce, ["data"] = activity });
        }

        private static void Frame(Stream pipe, int op, object payload)
        {
            var body = Encoding.UTF8.GetBytes(Json.Write(payload));
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
        }

        private static byte[] ReadExactly(Stream pipe, int count)
        {
            var buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = pipe.Read(buf, got, count - got);
                if (n <= 0) return null;
                got += n;
            }
            return buf;
        }
    }
}
