// Part of the stand-in for the revival API: the HTTP listener on 127.0.0.1, the routing, the
// tokens and bans that every request goes through, and Main for running it on its own.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvreBex.StandIn
{
    // An answer with a status and the {error} body the launcher reads.
    public class ApiError : Exception
    {
        public int Status;
        public ApiError(int status, string message) : base(message) { Status = status; }
    }

    // One request as the handlers see it.
    public class Request
    {
        public string Method, Path, ContentType, Token;
        public NameValueCollection Query = new NameValueCollection();
        public byte[] Raw = new byte[0];
        public Dictionary<string, object> Body = new Dictionary<string, object>();
        public Account Account;
        public string Q(string key) => Query[key];

        // The signed-in account; the routes that need one never run without it.
        public Account Me => Account ?? throw new ApiError(401, "sign in first");
    }

    // Anything that is not a JSON object: a file, a picture.
    public class Reply
    {
        public int Status = 200;
        public byte[] Bytes;
        public string ContentType = "application/octet-stream";
        public Dictionary<string, object> Json;
    }

    public partial class Server : IDisposable
    {
        public readonly State State = new State();
        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        // Requests are printed to the console when set (Main sets it).
        public bool Verbose;

        private HttpListener listener;
        private volatile bool running;
        private readonly Dictionary<string, Func<Request, object>> routes = new Dictionary<string, Func<Request, object>>();
        private readonly HashSet<string> open = new HashSet<string>();
        private readonly List<KeyValuePair<string, Func<Request, object>>> prefixes = new List<KeyValuePair<string, Func<Request, object>>>();

        // port 0 takes a free one (BaseUrl tells which after the constructor); relayPort 0 too.
        public Server(int port = 8780, int relayPort = 0)
        {
            Port = port == 0 ? FreePort() : port;
            State.RelayPort = relayPort;
            LoadKey();
            State.Public = Channel.Make("1.4.2", "12345", false);
            State.Betas["standin-beta"] = Channel.Make("1.5.0", "12400", true);
            State.PatchNotes = DefaultNotes();
            Accounts();
            Updates();
            Social();
            Reports();
            Community();
            Game();
            Pictures();
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Start()
        {
            if (running) return;
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            running = true;
            StartRelay();
            StartPipe();
            Task.Run(Loop);
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
            StopRelay();
            StopPipe();
            State.Changed();
        }

        public void Dispose() => Stop();

        private async Task Loop()
        {
            while (running)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { if (!running) return; continue; }
                var _ = Task.Run(() => Handle(ctx));
            }
        }

        // Routes: "GET /revival/status"; open ones answer without a token.
        private void Get(string path, Func<Request, object> handler, bool isOpen = false) => Route("GET", path, handler, isOpen);
        private void Post(string path, Func<Request, object> handler, bool isOpen = false) => Route("POST", path, handler, isOpen);
        private void Route(string method, string path, Func<Request, object> handler, bool isOpen)
        {
            routes[method + " " + path] = handler;
            if (isOpen) open.Add(method + " " + path);
        }
        // Pictures and update files: no token, any method of GET, by path prefix.
        private void Prefix(string prefix, Func<Request, object> handler) => prefixes.Add(new KeyValuePair<string, Func<Request, object>>(prefix, handler));

        private void Handle(HttpListenerContext ctx)
        {
            var record = new RequestRecord();
            Reply reply;
            try
            {
                var req = Read(ctx.Request);
                record.Method = req.Method; record.Path = ctx.Request.Url.PathAndQuery;
                record.Body = req.Raw.Length > 0 && req.Raw.Length < 64 * 1024 && (req.ContentType ?? "").Contains("json") ? Encoding.UTF8.GetString(req.Raw) : null;
                reply = Answer(req, record);
            }
            catch (Exception e)
            {
                reply = new Reply { Status = 500, Json = new Dictionary<string, object> { ["error"] = "stand-in failure: " + e.Message } };
            }
            record.Status = reply.Status;
            lock (State.Sync)
            {
                State.Requests.Add(record);
                if (State.Requests.Count > 5000) State.Requests.RemoveRange(0, 1000);
            }
            if (Verbose) Console.WriteLine(record.Status + " " + record.Method + " " + record.Path + (record.User != null ? " (" + record.User + ")" : ""));
            try
            {
                var resp = ctx.Response;
                resp.StatusCode = reply.Status;
                byte[] bytes;
                if (reply.Json != null)
                {
                    bytes = Encoding.UTF8.GetBytes(Json.Write(reply.Json));
                    resp.ContentType = "application/json; charset=utf-8";
                }
                else
                {
                    bytes = reply.Bytes ?? new byte[0];
                    resp.ContentType = reply.ContentType;
                }
                resp.ContentLength64 = bytes.Length;
                resp.OutputStream.Write(bytes, 0, bytes.Length);
                resp.OutputStream.Close();
            }
            catch (Exception) { /* the other end went away */ }
        }

        private static Request Read(HttpListenerRequest http)
        {
            var req = new Request
            {
                Method = http.HttpMethod.ToUpperInvariant(),
                Path = http.Url.AbsolutePath,
                ContentType = http.ContentType,
                Query = ParseQuery(http.Url.Query)
            };
            var auth = http.Headers["Authorization"];
            if (auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) req.Token = auth.Substring(7).Trim();
            if (http.HasEntityBody)
                using (var m = new MemoryStream()) { http.InputStream.CopyTo(m); req.Raw = m.ToArray(); }
            if (req.Raw.Length > 0 && (req.ContentType ?? "").Contains("json"))
            {
                try { req.Body = Json.Parse(Encoding.UTF8.GetString(req.Raw)) ?? throw new FormatException(); }
                catch (Exception) { req.Body = null; }
            }
            var machine = http.Headers["X-Revival-Machine"];
            if (machine != null) req.Query["__machine"] = machine;
            return req;
        }

        private static NameValueCollection ParseQuery(string query)
        {
            var q = new NameValueCollection();
            foreach (var part in (query ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                string v = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                q[k] = v;
            }
            return q;
        }

        private Reply Answer(Request req, RequestRecord record)
        {
            foreach (var p in prefixes)
                if (req.Path.StartsWith(p.Key, StringComparison.Ordinal) && (req.Method == "GET" || req.Method == "HEAD"))
                    return Run(p.Value, req);

            var key = req.Method + " " + req.Path;
            if (!routes.TryGetValue(key, out var handler))
                return Error(404, "not found: " + req.Method + " " + req.Path);
            if (req.Body == null) return Error(400, "the body is not a JSON object");

            lock (State.Sync)
            {
                if (req.Token != null)
                {
                    State.Tokens.TryGetValue(req.Token, out req.Account);
                    if (req.Account == null && !open.Contains(key)) return Error(401, "your session expired: sign in again");
                }
                if (req.Account == null && !open.Contains(key)) return Error(401, "sign in first");
                if (req.Account != null)
                {
                    record.User = req.Account.Username;
                    if (req.Query["__machine"] != null) req.Account.Machine = req.Query["__machine"];
                    if (req.Account.Banned) return BanReply(req.Account);
                }
                return Run(handler, req);
            }
        }

        private Reply Run(Func<Request, object> handler, Request req)
        {
            try
            {
                var result = handler(req);
                if (result is Reply r) return r;
                return new Reply { Json = result as Dictionary<string, object> ?? new Dictionary<string, object> { ["ok"] = true } };
            }
            catch (ApiError e) { return Error(e.Status, e.Message); }
            catch (KeyNotFoundException e) { return Error(404, e.Message); }
        }

        private static Reply Error(int status, string message)
            => new Reply { Status = status, Json = new Dictionary<string, object> { ["error"] = message } };

        private static Reply BanReply(Account a)
        {
            return new Reply
            {
                Status = 403,
                Json = new Dictionary<string, object>
                {
                    ["error"] = "your account is banned until " + a.BanUntil.Value.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)
                                + (string.IsNullOrEmpty(a.BanReason) ? "" : ": " + a.BanReason),
                    ["banned"] = new Dictionary<string, object> { ["until"] = Json.Time(a.BanUntil.Value), ["reason"] = a.BanReason ?? "" }
                }
            };
        }

        // A body field that must be there, as a string.
        private static string Need(Request r, string key, string what = null)
        {
            var v = Json.Str(r.Body, key);
            if (string.IsNullOrWhiteSpace(v)) throw new ApiError(400, (what ?? key) + " is missing");
            return v.Trim();
        }

        private static Dictionary<string, object> Ok(params object[] pairs)
        {
            var d = new Dictionary<string, object> { ["ok"] = true };
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }

        private static List<object> List<T>(IEnumerable<T> items) => items.Cast<object>().ToList();

        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--make-key")
            {
                var dir = args.Length > 1 ? args[1] : ".";
                MakeKey(dir);
                Console.WriteLine("key pair written to " + Path.Combine(dir, "update-key.pair") + ", public half to update-key.txt");
                return 0;
            }
            int port = 8780, relay = 7790;
            if (args.Length > 0 && !int.TryParse(args[0], out port)) { Console.Error.WriteLine("usage: EvreBex.StandIn.exe [port [relay port]] | --make-key [dir]"); return 2; }
            if (args.Length > 1 && !int.TryParse(args[1], out relay)) { Console.Error.WriteLine("the relay port is not a number"); return 2; }
            var server = new Server(port, relay) { Verbose = true };
            var launcher = Environment.GetEnvironmentVariable("EVREBEX_STANDIN_LAUNCHER");
            if (!string.IsNullOrEmpty(launcher)) { server.State.LauncherFile = launcher; server.State.OfferLauncherUpdate = true; }
            server.Start();
            Console.WriteLine("EVREBEX_API=" + server.BaseUrl);
            Console.WriteLine("EVREBEX_UPDATE_KEY=" + server.PublicKey);
            Console.WriteLine("relay (UDP echo): " + server.State.RelayHost + ":" + server.State.RelayPort + ", Discord pipe: " + server.PipeName);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
