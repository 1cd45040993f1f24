/*
 * A client for the revival server's HTTP API, in which each public method maps one endpoint to a
 * request and returns the parsed JSON object. Most calls go through Send on the shared Http
 * client. Send adds the bearer Token when one is set, writes the body as JSON, parses the reply
 * into a dictionary and throws ApiException on any non-success status. If a 403 carries a
 * parseable "banned" block, Send first raises the Banned event. The upload methods build their own
 * requests on UploadHttp, which has a longer timeout and sends raw file or byte content. The
 * static constructor configures Http once before any instance can send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace EvreBex
{
    // an API error, with the HTTP status and the "banned" block when there is one
    internal class ApiException : Exception
    {
        /// <summary>
        /// The numeric HTTP status of the failed response, for example 403 for a ban or 500 for a
        /// server error.
        /// </summary>
        public int Status;
        /// <summary>
        /// Set only by Send, and only when a 403 reply has a "banned" block whose "until" parses as
        /// a date. It stays null for every other error, including upload errors.
        /// </summary>
        public DateTime? BannedUntil;
        /// <summary>
        /// Null when there is no ban, and an empty string when a ban block has no "reason".
        /// </summary>
        public string BanReason;
        /// <summary>
        /// The message is the server's "error" field, or a "server error N" fallback built by the
        /// caller.
        /// </summary>
        public ApiException(int status, string message) : base(message) { Status = status; }
    }

    // requests to the revival API. the token is the signed-in account.
    internal class Api
    {
        /// <summary>
        /// Read once when the type initialises. Every path is appended directly to it, so each path
        /// and endpoint here starts with "/".
        /// </summary>
        static readonly string ApiBase = Config.Api;

        /// <summary>
        /// Shared by every Api instance. Its default headers are set once in the static
        /// constructor, so per-account data like Authorization goes on each request message
        /// instead.
        /// </summary>
        public static readonly HttpClient Http;

        // uploads move video clips and images, bigger and slower than json
        static readonly HttpClient UploadHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// The bearer token sent with requests. When it is null, Send omits the Authorization
        /// header, but the upload methods set the header from it unconditionally. Nothing in this
        /// class assigns it from a login response; it changes only when outside code assigns it.
        /// </summary>
        public string Token;

        /// <summary>
        /// Runs before the first use of Http, so the TLS settings and default headers are in place
        /// before any request is sent.
        /// </summary>
        static Api()
        {
            // ServicePointManager settings are process-wide, so this also applies to any other
            // HTTP code in the same process that relies on it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // allow several requests at once (default is 2)
            ServicePointManager.DefaultConnectionLimit = 16;

            // The 30-second timeout also bounds FriendsWait's long-poll. A request that runs
            // longer ends in a TaskCanceledException instead of an ApiException.
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Set on the default headers, so every request through Http carries it. Requests on
            // UploadHttp must add it themselves.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("EvreBexLauncher/" + Config.Version);

            // a per-machine id sent as an X-Revival-Machine header: a hash of the Windows
            // machine GUID, not tied to any account.
            string machine = MachineId();
            // When MachineId fails, the header is simply left off and requests still go out.
            if (machine != null) Http.DefaultRequestHeaders.Add("X-Revival-Machine", machine);
        }

        /// <summary>
        /// Reads MachineGuid from the 64-bit registry view, trims and lowercases it, prefixes
        /// "evrebex:" and returns the SHA-256 of that as 64 lowercase hex characters. It returns
        /// null on a missing key, an empty value or any exception.
        /// </summary>
        static string MachineId()
        {
            try
            {
                // Registry64 is asked for explicitly so that a 32-bit process reads the real key
                // rather than a redirected one.
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey crypto = hive.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    // If the subkey is missing, crypto is null and guid becomes null, which leads
                    // to the null return below.
                    string guid = crypto?.GetValue("MachineGuid") as string;
                    if (string.IsNullOrWhiteSpace(guid)) return null;
                    // The 32-byte hash becomes 64 characters through "x2", and trimming and
                    // lowercasing make differently cased forms of the same GUID hash alike.
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("evrebex:" + guid.Trim().ToLowerInvariant())).Select(b => b.ToString("x2")));
                }
            }
            catch { return null; }
        }

        // raised when a request comes back as a ban
        public event Action<ApiException> Banned;

        /// <summary>
        /// The common path for JSON calls. It returns the parsed top-level object on a 2xx status,
        /// which can be null when the body is empty or not a JSON object. On any other status it
        /// throws ApiException.
        /// </summary>
        async Task<Dictionary<string, object>> Send(HttpMethod method, string path, object body = null)
        {
            // The path may already carry a query string, as in GetProfile and BugLogs, because it
            // is concatenated as is.
            using (HttpRequestMessage req = new HttpRequestMessage(method, ApiBase + path))
            {
                if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                // GET callers pass no body, so no content is attached. The POST helpers with
                // nothing to send still pass an empty dictionary so that a JSON body goes out.
                if (body != null) req.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
                // ConfigureAwait(false) lets the continuations run off the caller's
                // synchronization context. Code after an await of Send therefore cannot assume it
                // is back on the UI thread.
                using (HttpResponseMessage resp = await Http.SendAsync(req).ConfigureAwait(false))
                {
                    // The body is read before the status check so that a failed reply can still
                    // supply its "error" text.
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> obj = null;
                    // Malformed JSON, or a top-level array or scalar, leaves obj null instead of
                    // throwing. The error path then falls back to the generic message.
                    try { obj = string.IsNullOrEmpty(text) ? null : Json.Parse(text) as Dictionary<string, object>; } catch { }
                    if (!resp.IsSuccessStatusCode)
                    {
                        // For example, a 502 with an empty body produces the message "server error
                        // 502".
                        var ex = new ApiException((int)resp.StatusCode,
                            Json.Str(obj, "error") ?? ("server error " + (int)resp.StatusCode));
                        // a ban comes back as 403 with a "banned" block carrying its expiry and reason
                        var banned = resp.StatusCode == HttpStatusCode.Forbidden && obj != null ? Json.Obj(obj, "banned") : null;
                        DateTime until;
                        // AssumeUniversal with AdjustToUniversal means an "until" without an
                        // offset is read as UTC and one with an offset is converted to UTC. If
                        // parsing fails, the 403 is thrown as a plain error without raising
                        // Banned.
                        if (banned != null && DateTime.TryParse(Json.Str(banned, "until"), CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out until))
                        {
                            ex.BannedUntil = until;
                            ex.BanReason = Json.Str(banned, "reason") ?? "";
                            // Handlers run synchronously here, before the throw, on whatever
                            // thread finished the response. If a handler throws, that exception
                            // propagates instead of ex.
                            Banned?.Invoke(ex);
                        }
                        // This is thrown for every non-success status, whether or not a ban was
                        // recognised.
                        throw ex;
                    }
                    return obj;
                }
            }
        }

        /// <summary>
        /// The reply is returned untouched, and Token is not set from it.
        /// </summary>
        public Task<Dictionary<string, object>> Register(string user, string password)
        { return Send(HttpMethod.Post, "/revival/account/register", new Dictionary<string, object> { { "username", user }, { "password", password } }); }
        /// <summary>
        /// As with Register, any token in the reply must be copied into Token by the caller for
        /// later calls to be authenticated.
        /// </summary>
        public Task<Dictionary<string, object>> Login(string user, string password)
        { return Send(HttpMethod.Post, "/revival/account/login", new Dictionary<string, object> { { "username", user }, { "password", password } }); }
        /// <summary>
        /// Token is left as it was, so the next call still sends it unless the caller clears it.
        /// </summary>
        public Task<Dictionary<string, object>> Logout()
        { return Send(HttpMethod.Post, "/revival/account/logout", new Dictionary<string, object>()); }
        public Task<Dictionary<string, object>> Me()
        { return Send(HttpMethod.Get, "/revival/account/me"); }
        /// <summary>
        /// A null role is sent as "any", and "classic" is true exactly when packs is non-empty.
        /// packs must not be null, because its Count is read.
        /// </summary>
        public Task<Dictionary<string, object>> HostPublic(string role, List<string> packs)
        { return Send(HttpMethod.Post, "/revival/host/public", new Dictionary<string, object>
            { { "role", role ?? "any" }, { "classic", packs.Count > 0 }, { "classicPacks", packs } }); }
        /// <summary>
        /// Posts an empty JSON object, since the endpoint takes no fields.
        /// </summary>
        public Task<Dictionary<string, object>> MaxProgress()
        { return Send(HttpMethod.Post, "/revival/progress/max", new Dictionary<string, object>()); }
        /// <summary>
        /// A null username is sent as an empty string rather than a JSON null.
        /// </summary>
        public Task<Dictionary<string, object>> SetUsername(string username)
        { return Send(HttpMethod.Post, "/revival/account/username", new Dictionary<string, object> { { "username", username ?? "" } }); }

        /// <summary>
        /// Only current is defaulted to an empty string; a null password is sent as null.
        /// </summary>
        public Task<Dictionary<string, object>> SetPassword(string current, string password)
        { return Send(HttpMethod.Post, "/revival/account/password", new Dictionary<string, object> { { "current", current ?? "" }, { "password", password } }); }
        /// <summary>
        /// A null email becomes an empty string, as in the other account setters.
        /// </summary>
        public Task<Dictionary<string, object>> SetEmail(string email)
        { return Send(HttpMethod.Post, "/revival/account/email", new Dictionary<string, object> { { "email", email ?? "" } }); }
        /// <summary>
        /// A null code becomes an empty string.
        /// </summary>
        public Task<Dictionary<string, object>> ConfirmEmail(string code)
        { return Send(HttpMethod.Post, "/revival/account/email/confirm", new Dictionary<string, object> { { "code", code ?? "" } }); }
        /// <summary>
        /// login is whatever the user typed, sent as "login", and null becomes an empty string.
        /// </summary>
        public Task<Dictionary<string, object>> Forgot(string login)
        { return Send(HttpMethod.Post, "/revival/account/forgot", new Dictionary<string, object> { { "login", login ?? "" } }); }

        // sign in (or create an account) with Discord
        public Task<Dictionary<string, object>> DiscordLogin()
        { return Send(HttpMethod.Post, "/revival/discord/login", new Dictionary<string, object>()); }
        /// <summary>
        /// The id is passed through unchanged, including null.
        /// </summary>
        public Task<Dictionary<string, object>> DiscordLoginPoll(string id)
        { return Send(HttpMethod.Post, "/revival/discord/login/poll", new Dictionary<string, object> { { "id", id } }); }
        /// <summary>
        /// Only username is defaulted to an empty string; id is sent as given.
        /// </summary>
        public Task<Dictionary<string, object>> DiscordLoginRegister(string id, string username)
        { return Send(HttpMethod.Post, "/revival/discord/login/register",
                      new Dictionary<string, object> { { "id", id }, { "username", username ?? "" } }); }

        // delete the account, or cancel the request
        public Task<Dictionary<string, object>> RequestDeletion()
        { return Send(HttpMethod.Post, "/revival/account/delete-request", new Dictionary<string, object>()); }
        /// <summary>
        /// Posts an empty object, like RequestDeletion.
        /// </summary>
        public Task<Dictionary<string, object>> CancelDeletion()
        { return Send(HttpMethod.Post, "/revival/account/delete-cancel", new Dictionary<string, object>()); }
        /// <summary>
        /// A plain GET without a body, so it also works while Token is null.
        /// </summary>
        public Task<Dictionary<string, object>> Status()
        { return Send(HttpMethod.Get, "/revival/status"); }

        /// <summary>
        /// A GET with no parameters.
        /// </summary>
        public Task<Dictionary<string, object>> Sessions()
        { return Send(HttpMethod.Get, "/revival/sessions"); }
        /// <summary>
        /// The flag becomes "final=1" or "final=0" in the query string.
        /// </summary>
        public Task<Dictionary<string, object>> GetProfile(bool final)
        { return Send(HttpMethod.Get, "/revival/profile?final=" + (final ? "1" : "0")); }

        // an end-of-match report (the stats card)
        public Task<Dictionary<string, object>> PostReport(Dictionary<string, object> report)
        { return Send(HttpMethod.Post, "/revival/report", report); }

        // a one-time code to link the Discord account
        public Task<Dictionary<string, object>> DiscordLink()
        { return Send(HttpMethod.Post, "/revival/discord/link", new Dictionary<string, object>()); }

        // the patch notes, as stored by the server
        public Task<Dictionary<string, object>> PatchNotes(string lang = "en")
        { return Send(HttpMethod.Get, "/revival/patchnotes" + (lang != "en" ? "?lang=" + lang : "")); }

        // a match payload
        public Task<Dictionary<string, object>> PostMatch(Dictionary<string, object> match)
        { return Send(HttpMethod.Post, "/revival/match", match); }

        // bug reports. matchRef pins the report to a match.
        public Task<Dictionary<string, object>> PostBug(string category, string description,
            byte[] logs, List<long> clipSizes = null, List<string> images = null, string matchRef = null, string tag = null)
        { return Send(HttpMethod.Post, "/revival/bug", new Dictionary<string, object>
            { { "category", category }, { "description", description }, { "version", Config.Version },
              { "logs", logs == null ? null : Convert.ToBase64String(logs) }, { "clipSizes", Sizes(clipSizes) },
              { "images", (images ?? new List<string>()).Cast<object>().ToList() },
              { "ref", string.IsNullOrEmpty(matchRef) ? null : matchRef }, { "tag", tag } }); }

        // the logs attached to a report, optionally for one event
        public Task<Dictionary<string, object>> BugLogs(long id, long eventId)
        { return Send(HttpMethod.Get, "/revival/bug/logs?id=" + id + (eventId > 0 ? "&event=" + eventId : "")); }
        /// <summary>
        /// A GET listing the signed-in account's bug reports.
        /// </summary>
        public Task<Dictionary<string, object>> Bugs()
        { return Send(HttpMethod.Get, "/revival/bugs"); }
        /// <summary>
        /// Logs are base64-encoded or sent as null, and null images or clipSizes become empty
        /// lists, so those fields are never JSON null.
        /// </summary>
        public Task<Dictionary<string, object>> BugMessage(long id, string text, byte[] logs = null, List<string> images = null, List<long> clipSizes = null)
        { return Send(HttpMethod.Post, "/revival/bug/message", new Dictionary<string, object>
            { { "id", id }, { "text", text },
              { "logs", logs == null ? null : Convert.ToBase64String(logs) },
              { "images", (images ?? new List<string>()).Cast<object>().ToList() }, { "clipSizes", Sizes(clipSizes) } }); }

        /// <summary>
        /// Boxes each long into an object list, and a null argument becomes an empty list. For
        /// example, [1200, 5000] becomes two boxed longs, which Json.Write then serialises.
        /// </summary>
        static List<object> Sizes(List<long> sizes) { return (sizes ?? new List<long>()).Cast<object>().ToList(); }

        // cheat reports: the player's own reports (replies included), and filing a new one.
        public Task<Dictionary<string, object>> CheatReports()
        { return Send(HttpMethod.Get, "/revival/cheat-reports"); }
        /// <summary>
        /// A null reason falls back to "cheating", an empty or null matchRef is sent as null, and
        /// clipSize is sent as given, including 0.
        /// </summary>
        public Task<Dictionary<string, object>> PostCheatReport(string reported, string message, long clipSize, List<string> images = null, string matchRef = null, string reason = "cheating")
        { return Send(HttpMethod.Post, "/revival/cheat-report", new Dictionary<string, object>
            { { "reported", reported }, { "message", message }, { "reason", reason ?? "cheating" },
              { "clipSize", clipSize }, { "version", Config.Version },
              { "images", (images ?? new List<string>()).Cast<object>().ToList() },
              { "ref", string.IsNullOrEmpty(matchRef) ? null : matchRef } }); }
        // a reply on the player's own report
        public Task<Dictionary<string, object>> CheatMessage(long id, string text, List<string> images = null, List<long> clipSizes = null)
        { return Send(HttpMethod.Post, "/revival/cheat-report/message", new Dictionary<string, object>
            { { "id", id }, { "text", text }, { "images", (images ?? new List<string>()).Cast<object>().ToList() },
              { "clipSizes", Sizes(clipSizes) } }); }
        // one clip, under a ticket. returns the clip's id.
        public async Task<string> UploadClip(string ticket, string path, string endpoint = "/revival/cheat-report/clip")
        {
            // The extension is lowercased first, so "Clip.MKV" gives ".mkv" and maps to
            // "video/webm". Any other extension, or none at all, is labelled "video/mp4".
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            string type = ext == ".mov" ? "video/quicktime" :
                          (ext == ".webm" || ext == ".mkv") ? "video/webm" :
                          ext == ".avi" ? "video/x-msvideo" : "video/mp4";
            // The file is streamed, not read into memory. It stays open until the response is
            // handled, because its using block encloses the send.
            using (System.IO.FileStream file = System.IO.File.OpenRead(path))
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post,
                ApiBase + endpoint + "?ticket=" + Uri.EscapeDataString(ticket ?? "")))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                // UploadHttp has no default headers, so the user agent is added per request. The
                // X-Revival-Machine header is not sent on uploads.
                req.Headers.UserAgent.ParseAdd("EvreBexLauncher/" + Config.Version);
                var content = new StreamContent(file);
                req.Content = content;
                content.Headers.ContentType = new MediaTypeHeaderValue(type);
                // This uses UploadHttp's 10-minute timeout instead of 30 seconds. Unlike Send, it
                // never raises Banned or fills BannedUntil.
                using (HttpResponseMessage resp = await UploadHttp.SendAsync(req).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> obj = null;
                    try { obj = string.IsNullOrEmpty(text) ? null : Json.Parse(text) as Dictionary<string, object>; } catch { }
                    // Returns the "id" string on success, which is null if the reply has no id or
                    // is not a JSON object.
                    if (resp.IsSuccessStatusCode) return Json.Str(obj, "id");
                    throw new ApiException((int)resp.StatusCode, Json.Str(obj, "error") ?? ("server error " + (int)resp.StatusCode));
                }
            }
        }

        // any JSON request, for the endpoints without a method here. Behaves like Send.
        public Task<Dictionary<string, object>> Call(HttpMethod method, string path, object body)
        { return Send(method, path, body); }

        // suggestion images (alongside a video clip). raw bytes, sent on the upload client.
        public async Task<Dictionary<string, object>> UploadSuggestionImage(byte[] data, string type)
        {
            // Same structure as UploadClip, but the bytes are already in memory and the reply
            // object itself is returned.
            using (var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/revival/suggestion/image"))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                req.Headers.UserAgent.ParseAdd("EvreBexLauncher/" + Config.Version);
                // data must not be null, because ByteArrayContent rejects a null array.
                var content = new ByteArrayContent(data);
                req.Content = content;
                // A null type is labelled "image/jpeg".
                content.Headers.ContentType = new MediaTypeHeaderValue(type ?? "image/jpeg");
                using (HttpResponseMessage resp = await UploadHttp.SendAsync(req).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> obj = null;
                    try { obj = string.IsNullOrEmpty(text) ? null : Json.Parse(text) as Dictionary<string, object>; } catch { }
                    // Unlike Send, a 2xx reply that is empty or not a JSON object is also thrown.
                    // For example, a 200 with no body gives "server error 200".
                    if (resp.IsSuccessStatusCode && obj != null) return obj;
                    throw new ApiException((int)resp.StatusCode, Json.Str(obj, "error") ?? ("server error " + (int)resp.StatusCode));
                }
            }
        }

        // a profile image: a square picture, or a banner when kind is "banner".
        // x and y are where the banner is framed: 0..1, with 0.5 centred.
        public async Task<Dictionary<string, object>> UploadProfileImage(byte[] data, string type, string kind, double x, double y)
        {
            // Coordinates use the invariant culture with up to three decimals, so 0.5 gives "0.5",
            // 0.33333 gives "0.333" and 1 gives "1". kind is appended without escaping.
            string query = "/revival/social/image?kind=" + kind +
                           "&x=" + x.ToString("0.###", CultureInfo.InvariantCulture) +
                           "&y=" + y.ToString("0.###", CultureInfo.InvariantCulture);
            using (var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + query))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                req.Headers.UserAgent.ParseAdd("EvreBexLauncher/" + Config.Version);
                var content = new ByteArrayContent(data);
                req.Content = content;
                // A null type defaults to "image/png" here, not JPEG.
                content.Headers.ContentType = new MediaTypeHeaderValue(type ?? "image/png");
                using (HttpResponseMessage resp = await UploadHttp.SendAsync(req).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> obj = null;
                    try { obj = string.IsNullOrEmpty(text) ? null : Json.Parse(text) as Dictionary<string, object>; } catch { }
                    // As in UploadSuggestionImage, a 2xx reply without a JSON object throws.
                    if (resp.IsSuccessStatusCode && obj != null) return obj;
                    throw new ApiException((int)resp.StatusCode, Json.Str(obj, "error") ?? ("server error " + (int)resp.StatusCode));
                }
            }
        }

        /// <summary>
        /// A GET of the friends lists.
        /// </summary>
        public Task<Dictionary<string, object>> Friends() { return Send(HttpMethod.Get, "/revival/friends"); }
        // the profile pictures of up to 40 users
        public Task<Dictionary<string, object>> Avatars(IEnumerable<string> names)
        { return Send(HttpMethod.Get, "/revival/social/avatars?u=" + Uri.EscapeDataString(string.Join(",", names.Take(40)))); }
        // the games being hosted
        public Task<Dictionary<string, object>> Servers() { return Send(HttpMethod.Get, "/revival/servers"); }

        // a join check for the given port
        public Task<Dictionary<string, object>> JoinCheck(int port) { return Send(HttpMethod.Post, "/revival/join-check", new Dictionary<string, object> { { "port", port } }); }
        // long-poll until the social lists change from the given etag.
        public Task<Dictionary<string, object>> FriendsWait(string etag) { return Send(HttpMethod.Post, "/revival/friends/wait", new Dictionary<string, object> { { "etag", etag } }); }
        /// <summary>
        /// A friend request made by code rather than by username.
        /// </summary>
        public Task<Dictionary<string, object>> FriendRequest(string code) { return Send(HttpMethod.Post, "/revival/friends/request", new Dictionary<string, object> { { "code", code } }); }
        /// <summary>
        /// path is appended to the URL unescaped, so the caller supplies the whole sub-path,
        /// including any query string.
        /// </summary>
        public Task<Dictionary<string, object>> FriendsPost(string path) { return Send(HttpMethod.Post, "/revival/friends/" + path, new Dictionary<string, object>()); }
        /// <summary>
        /// action becomes the last path segment unescaped, and username is sent as given.
        /// </summary>
        public Task<Dictionary<string, object>> Friend(string action, string username) { return Send(HttpMethod.Post, "/revival/friends/" + action, new Dictionary<string, object> { { "username", username } }); }
        /// <summary>
        /// Like Friend, but a null username is sent as an empty string.
        /// </summary>
        public Task<Dictionary<string, object>> Squad(string action, string username) { return Send(HttpMethod.Post, "/revival/squad/" + action, new Dictionary<string, object> { { "username", username ?? "" } }); }
        /// <summary>
        /// summary is sent as the "watch" field without changes.
        /// </summary>
        public Task<Dictionary<string, object>> Watch(string summary) { return Send(HttpMethod.Post, "/revival/watch", new Dictionary<string, object> { { "watch", summary } }); }
        /// <summary>
        /// A GET with no parameters.
        /// </summary>
        public Task<Dictionary<string, object>> HostLeft() { return Send(HttpMethod.Get, "/revival/hostleft"); }

        // the host-left warning, if any
        public Task<Dictionary<string, object>> HostWarning() { return Send(HttpMethod.Get, "/revival/hostleft/warning"); }
        // the warning for this game was shown
        public Task<Dictionary<string, object>> HostWarned(string game) { return Send(HttpMethod.Post, "/revival/hostleft/warned", new Dictionary<string, object> { { "game", game } }); }
        // the host-left notice for this game was seen
        public Task<Dictionary<string, object>> HostLeftSeen(string game) { return Send(HttpMethod.Post, "/revival/hostleft/seen", new Dictionary<string, object> { { "game", game } }); }
        // tool names detected at a stage
        public Task<Dictionary<string, object>> Tool(List<string> tools, string stage) { return Send(HttpMethod.Post, "/revival/tool", new Dictionary<string, object> { { "tools", tools }, { "stage", stage } }); }

        // in-game verification: a ticket, its challenge and the answer.
        public Task<Dictionary<string, object>> ProofTicket(string build) { return Send(HttpMethod.Post, "/revival/proof/ticket", new Dictionary<string, object> { { "build", build ?? "" } }); }
        /// <summary>
        /// The ticket is sent as given, with no default for null.
        /// </summary>
        public Task<Dictionary<string, object>> ProofChallenge(string ticket) { return Send(HttpMethod.Post, "/revival/proof/challenge", new Dictionary<string, object> { { "ticket", ticket } }); }
        /// <summary>
        /// Copies answer into a new dictionary and then sets "ticket", so the caller's dictionary
        /// is left unchanged and any "ticket" key already in it is overwritten. answer must not be
        /// null, because the Dictionary constructor rejects it.
        /// </summary>
        public Task<Dictionary<string, object>> ProofAnswer(string ticket, Dictionary<string, object> answer)
        {
            var body = new Dictionary<string, object>(answer) { ["ticket"] = ticket };
            return Send(HttpMethod.Post, "/revival/proof/answer", body);
        }
        // the hashes of the game's files
        public Task<Dictionary<string, object>> ProofContent(string ticket, Dictionary<string, object> files) { return Send(HttpMethod.Post, "/revival/proof/content", new Dictionary<string, object> { { "ticket", ticket }, { "files", files } }); }
        // the channel token for a launch code
        public Task<Dictionary<string, object>> ChannelToken(string code) { return Send(HttpMethod.Post, "/revival/channel/token", new Dictionary<string, object> { { "code", code ?? "" } }); }
        // files found tampered with at a stage
        public Task<Dictionary<string, object>> Tamper(List<string> files, string stage) { return Send(HttpMethod.Post, "/revival/tamper", new Dictionary<string, object> { { "files", files }, { "stage", stage } }); }

        // what the launcher is up to, and in which lobby or match.
        public Task<Dictionary<string, object>> Presence(bool game, bool launched, string role, string server, string build, string channel, List<string> classicPacks, Dictionary<string, int> pings, bool away = false)
        { return Send(HttpMethod.Post, "/revival/presence", new Dictionary<string, object>
            { { "game", game }, { "launched", launched }, { "role", role },
              { "away", away },
              { "server", server }, { "build", build }, { "channel", channel },
              { "classicMaps", classicPacks.Count > 0 }, { "classicPacks", classicPacks }, { "pings", pings },
              { "features", new string[] { "qpoffer", "watch", "resume" } } }); }

        // join the quick play session that was offered, or keep hosting
        public Task<Dictionary<string, object>> QuickPlayChoice(string offer, bool join)
        { return Send(HttpMethod.Post, "/revival/quickplay/choice", new Dictionary<string, object>
            { { "offer", offer }, { "choice", join ? "join" : "host" } }); }

        /// <summary>
        /// The id is sent as a JSON number.
        /// </summary>
        public Task<Dictionary<string, object>> WarningSeen(long id) { return Send(HttpMethod.Post, "/revival/warning/seen", new Dictionary<string, object> { { "id", id } }); }
        /// <summary>
        /// The code is sent as given, including null.
        /// </summary>
        public Task<Dictionary<string, object>> Redeem(string code) { return Send(HttpMethod.Post, "/revival/redeem", new Dictionary<string, object> { { "code", code } }); }

        /// <summary>
        /// Both fields are sent as given, with no defaults.
        /// </summary>
        public Task<Dictionary<string, object>> ReportLeave(string reason, string role)
        { return Send(HttpMethod.Post, "/revival/leave", new Dictionary<string, object> { { "reason", reason }, { "role", role } }); }

        /// <summary>
        /// The save bytes are sent base64-encoded in a JSON body rather than as a raw upload, so
        /// they go through Send and the 30-second client. save must not be null, because
        /// Convert.ToBase64String rejects it.
        /// </summary>
        public Task<Dictionary<string, object>> PostProfile(byte[] save)
        { return Send(HttpMethod.Post, "/revival/profile", new Dictionary<string, object>
            { { "save", Convert.ToBase64String(save) } }); }
    }
}
