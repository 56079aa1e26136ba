using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json;

namespace Norvirex;

/// <summary>
/// Speaks to the server. Cookies are carried by hand: the native networking
/// stack keeps cookie jars per platform (CookieContainer on one, NSHTTPCookieStorage
/// on the other) which would make the two versions behave differently. Every call
/// moves the stored cookie in and out explicitly, so both versions hold the exact
/// same session state.
/// Every method is async end to end. The screens run on the UI thread, so nothing
/// here may block and nothing may run unsuspended — the request is handed to the
/// networking stack and the thread is free until the reply arrives.
/// </summary>
public sealed class Http
{
    // Report and export downloads can legitimately run well past the shared 60-second ceiling.
    // Those calls name their own ceiling at the call site; everything else keeps the default.
    private static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(60);
    private readonly SessionStore store;
    private readonly string userAgent;
    private readonly HttpClient client;

    private Action? unauthenticated, noBusiness, passwordSet;
    private readonly object gate = new object();

    // ──────────── Idempotent reads, shared while in flight ────────────
    // Two concurrent identical GETs are wasteful, so a GET already in flight on this client is
    // shared instead of repeated: the second caller awaits the first caller's result, success or
    // failure alike. Only when the leading call was cancelled does a caller that piggybacked
    // issue its own request. Only the idempotent reads go through here: never a POST, never
    // anything with a body.
    private readonly object inflightLock = new object();
    private readonly Dictionary<string, Pending> inflight = new Dictionary<string, Pending>();

    /// <summary>Joins an in-flight GET for <paramref name="path"/>, or makes this the one in flight.</summary>
    private (bool leader, Pending pending) joinInflight(string path)
    {
        lock (inflightLock)
        {
            if (inflight.TryGetValue(path, out var p)) return (false, p);
            var mine = new Pending();
            inflight[path] = mine;
            return (true, mine);
        }
    }

    /// <summary>One GET's shared result. The slot is freed when the leading call settles, so the
    /// very next GET for that path goes to the server for a fresh answer.</summary>
    private sealed class Pending
    {
        private readonly TaskCompletionSource<JObj> tcs =
            new TaskCompletionSource<JObj>(TaskCreationOptions.RunContinuationsAsynchronously);

        public void complete(JObj? o, Exception? e)
        {
            if (e != null) tcs.TrySetException(e); else tcs.TrySetResult(o!);
        }

        /// <summary>
        /// The shared result, but only for <i>this</i> caller's lifetime: if this caller cancels
        /// while the leader is still running, the cancel lands on this caller alone and the leader
        /// carries on to complete and remember for everyone else.
        /// </summary>
        public Task<JObj> value(System.Threading.CancellationToken ct) =>
            tcs.Task.WaitAsync(ct);
    }

    private readonly object recentLock = new object();
    private readonly Dictionary<string, JObj> recent = new Dictionary<string, JObj>();
    private readonly List<string> recentOrder = new List<string>();

    /// <summary>The moment nothing cached must be handed back — log-out and account switch bump it.</summary>
    private int generation;

    public Http(SessionStore store, string userAgent)
    {
        this.store = store;
        this.userAgent = userAgent;
        var handler = new SocketsHttpHandler
        {
            UseCookies = false,            // never touch any platform jar
            AllowAutoRedirect = false,      // keep platform parity
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        // Client-level timeout is disabled. Each call applies its own ceiling through a
        // CancellationTokenSource in request, so exports can go beyond the 60-second default.
        client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    // The server no longer knows the signed-in session; the UI wires this to a screen change.
    public Action? onUnauthenticated
    {
        get { lock (gate) return unauthenticated; }
        set { lock (gate) unauthenticated = value; }
    }

    // The server answered that the account has no business to work in.
    public Action? onNoBusiness
    {
        get { lock (gate) return noBusiness; }
        set { lock (gate) noBusiness = value; }
    }

    // The holder of a temporary password now has to choose their own; the UI forces the screen.
    public Action? onPasswordSet
    {
        get { lock (gate) return passwordSet; }
        set { lock (gate) passwordSet = value; }
    }

    /// <summary>While peeking, only remembered replies are served. Otherwise one GET
    /// already in flight on this client is joined rather than repeated.</summary>
    public async Task<JObj> get(string path)
    {
        if (Peek.active) return recalled(path) ?? throw new NotRecalled();

        // The generation is read before the request goes out, so a log-out or account switch
        // during the wait stops this reply from being remembered under the new session.
        var since = currentGeneration();
        var (leader, pending) = joinInflight(path);

        if (!leader)
        {
            // A follower waits on the leader's shared task with its own cancel token; a cancel
            // that is not this caller's own means the leader was cancelled, so the follower
            // retries and will likely become the new leader.
            try { return await pending.value(Cancel.token); }
            catch (OperationCanceledException) when (!Cancel.isCancelled)
            {
                // The leading call was cancelled, not this one: ask again.
                return await get(path);
            }
        }

        try
        {
            var response = await request("GET", path);
            var result = await json(response);
            remember(path, result, since);
            // The slot is completed before it is freed in the finally block, so every follower
            // that joined gets this result rather than starting a second request.
            pending.complete(result, null);
            return result;
        }
        catch (Exception ex)
        {
            // Followers get the same exception as the leader, including an ApiException raised by
            // json on a non-2xx status.
            pending.complete(null, ex);
            throw;
        }
        finally
        {
            leaveInflight(path, pending);
        }
    }

    /// <summary>Frees the in-flight slot once the leading call has settled.</summary>
    private void leaveInflight(string path, Pending p)
    {
        lock (inflightLock)
        {
            // The slot is removed only if it still holds this call's Pending. After forgetAll
            // clears the table, a newer leader may own the path, and that entry must stay.
            if (inflight.TryGetValue(path, out var current) && ReferenceEquals(current, p))
                inflight.Remove(path);
        }
    }

    public Task<JObj> post(string path, JObj? body = null) =>
        change(path, async () => await json(await request("POST", path, body != null ? jsonBody(body) : null)));

    /// <summary>A POST whose body is a plain JSON string (not an object wrapper) — e.g. the line taxonomy update.</summary>
    public Task<JObj> postText(string path, string text) =>
        change(path, async () => await json(await request("POST", path,
            new Body(Encoding.UTF8.GetBytes(text), "application/json; charset=utf-8"))));

    public Task<JObj> put(string path, JObj body) =>
        change(path, async () => await json(await request("PUT", path, jsonBody(body))));

    public Task<JObj> delete(string path, JObj? body = null) =>
        change(path, async () => await json(await request("DELETE", path, body != null ? jsonBody(body) : null)));

    public Task<JObj> postBytesRaw(string path, string contentType, byte[] bytes) =>
        change(path, async () => await json(await request("POST", path, new Body(bytes, contentType))));

    /// <summary>Sends one file as the raw request body (PUT) and returns the JSON reply.</summary>
    public Task<JObj> putBytes(string path, string contentType, byte[] bytes) =>
        change(path, async () => await json(await request("PUT", path, new Body(bytes, contentType))));

    /// <summary>POSTs a JSON body and returns the raw bytes of the response (for CSV/ZIP exports). Unlike post(), it does not parse the body as JSON when the status is a success.</summary>
    public async Task<byte[]> postBytes(string path, JObj body) =>
        (await postFile(path, body)).bytes;

    /// <summary>
    /// POSTs and keeps everything the server said with the download: the bytes, the filename,
    /// what it really was, how many emails it sent, whether a multi-return ZIP lost anything,
    /// and which servers it could not reach. Callers that only need bytes use postBytes.
    /// </summary>
    public async Task<HttpFile> postFile(string path, JObj body, TimeSpan? limit = null)
    {
        if (Peek.active) throw new NotRecalled();
        var response = await busy(path, () =>
            request("POST", path, jsonBody(body), limit: limit));

        if (response.status >= 200 && response.status <= 299)
            return new HttpFile(
                response.bytes,
                G.dispositionName(response.disposition),
                mime: response.type?.Split(';').FirstOrDefault()?.Trim(),
                emailed: response.emailed,
                failed: response.failed,
                zipLeft: response.zipLeft);

        // On a non-2xx status json always throws, so the return below is reached only if it does
        // not.
        await json(response);      // server's error JSON — throws with the proper message
        return new HttpFile(response.bytes, null);
    }

    /// <summary>GET without an account. A reply that is not a success ends in ApiException.</summary>
    public async Task<JObj> getPublic(string path)
    {
        var response = await request("GET", path, session: false);
        if (response.status < 200 || response.status > 299)
            throw new ApiException(response.status, "http_" + response.status, $"אירעה שגיאה בשרת ({response.status}). נסו שוב בעוד רגע.");
        return await json(response);
    }

    /// <summary>POST without an account, for forms on the website to use.</summary>
    public async Task<JObj> postPublic(string path, JObj body)
    {
        var response = await request("POST", path, jsonBody(body), session: false);
        if (response.status < 200 || response.status > 299)
            throw new ApiException(response.status, "http_" + response.status, $"אירעה שגיאה בשרת ({response.status}). נסו שוב בעוד רגע.");
        return await json(response);
    }

    public async Task<byte[]?> getBytes(string path) => (await getFile(path))?.bytes;

    /// <summary>
    /// Fetches a file together with what the server said about it. A 404 answers null; any
    /// other failure throws with the server's message.
    /// </summary>
    public async Task<HttpFile?> getFile(string path)
    {
        if (Peek.active) throw new NotRecalled();
        var r = await request("GET", path);
        if (r.status == 404) return null;
        // json throws on this non-2xx status, so the return below only runs for a success.
        if (r.status < 200 || r.status > 299) await json(r);       // server's error message
        return new HttpFile(r.bytes, G.dispositionName(r.disposition),
            cut: r.cut);
    }

    /// <summary>POSTs several ready-made files as multipart form fields named <paramref name="field"/>.</summary>
    public Task<JObj> postFiles(string path, string field, IReadOnlyList<(string name, byte[] bytes)> files,
                                IReadOnlyList<(string name, string value)>? fields = null)
    {
        // A fresh GUID in the boundary makes it unlikely to occur inside any file's bytes.
        var boundary = "----ixtelor" + Guid.NewGuid().ToString("N");
        return change(path, async () =>
        {
            var response = await request("POST", path,
                new Body(multipartBody(boundary, field, files, fields ?? Array.Empty<(string, string)>()),
                         "multipart/form-data; boundary=" + boundary));
            return await json(response);
        });
    }

    // ──────────── Recall ────────────
    // Replies are remembered exactly as parsed from the network, so a recalled screen cannot look different.
    private sealed record Body(byte[] bytes, string type);
    private sealed record Response(int status, byte[] bytes)
    {
        public string? disposition { get; init; }
        public string? type { get; init; }
        public int emailed { get; init; }
        public bool cut { get; init; }
        public IReadOnlyList<string> failed { get; init; } = Array.Empty<string>();
        public IReadOnlyList<(string file, string client)> zipLeft { get; init; } = Array.Empty<(string, string)>();
    }

    private const int RECENT_MAX = 80;

    private int currentGeneration()
    {
        lock (recentLock) return generation;
    }

    private void remember(string path, JObj o, int since)
    {
        lock (recentLock)
        {
            // Untouched once the account changed while this request was in flight.
            if (since != generation) return;
            // Removing first and appending keeps each path once in recentOrder, with the most
            // recently stored at the end.
            recentOrder.Remove(path);
            recent[path] = o;
            recentOrder.Add(path);
            // The cache holds at most RECENT_MAX (80) entries. The 81st insert evicts
            // recentOrder[0], the least recently stored or recalled path.
            if (recentOrder.Count > RECENT_MAX)
            {
                var oldest = recentOrder[0];
                recentOrder.RemoveAt(0);
                recent.Remove(oldest);
            }
        }
    }

    private JObj? recalled(string path)
    {
        lock (recentLock)
        {
            if (!recent.TryGetValue(path, out var o)) return null;
            // A recall counts as a use, so the path moves to the end and is evicted last.
            recentOrder.Remove(path);
            recentOrder.Add(path);
            return o;
        }
    }

    /// <summary>Every remembered reply whose path starts with <paramref name="prefix"/>, least recently used first.</summary>
    public List<JObj> recalledUnder(string prefix)
    {
        lock (recentLock)
        {
            return recentOrder
                .Where(p => p.hasPrefix(prefix))
                .Select(p => recent[p])
                .ToList();
        }
    }

    /// <summary>Log-out or an account switch. Everything in memory belonged
    /// to the old session and must never be handed out again.</summary>
    public void forgetAll()
    {
        // Clearing the in-flight table keeps new GETs from joining a request sent with the old
        // session's cookie. Leaders already running still complete their own followers.
        lock (inflightLock) inflight.Clear();
        // The generation bump is what stops requests started before this point from storing their
        // replies.
        lock (recentLock) { recent.Clear(); recentOrder.Clear(); generation++; }
    }

    /// <summary>Whatever a write changed, the cached pages describing it are
    /// stale. Deleting early costs one refetch; keeping them would mean showing
    /// an item the server no longer has.</summary>
    private void forgetUnder(string path)
    {
        lock (recentLock)
        {
            // ToList copies the matches first, because the loop body removes from recentOrder.
            foreach (var p in recentOrder.Where(k => G.staleAfter(path, k)).ToList())
            {
                recent.Remove(p);
                recentOrder.Remove(p);
            }
        }
    }

    /// <summary>Mutating calls cannot be recalled, and they invalidate what they touched.</summary>
    private async Task<T> change<T>(string path, Func<Task<T>> block)
    {
        if (Peek.active) throw new NotRecalled();
        // Invalidation runs in finally, so even a failed or cancelled write clears the cached
        // pages: the server may have applied it anyway.
        try { return await busy(path, block); }
        finally { forgetUnder(path); }
    }

    /// <summary>
    /// Shows the network activity at the call site: +1 as the request goes out,
    /// −1 when it settles — ok, error, or cancelled, whichever happens first.
    /// Calls that busyQuiet(path) names, and calls made while Quiet is active, show nothing.
    /// </summary>
    private static async Task<T> busy<T>(string path, Func<Task<T>> block)
    {
        // Quiet calls skip the counter entirely, so the UI thread is never involved in them.
        if (busyQuiet(path) || Quiet.active) return await block();
        await MainThread.run(() => NetBusy.shared.count++);
        // The decrement is not awaited, so a reply is not held back waiting for the UI thread. The
        // increment is awaited, so the count rises before the request goes out.
        try { return await block(); }
        finally { MainThread.run(() => NetBusy.shared.count--); }
    }

    /// <summary>Calls that never show network activity: recents, measuring, automatic import,
    /// alert seen/opened, shared, and the step-by-step import calls.</summary>
    public static bool busyQuiet(string path)
    {
        // The query string is cut off first, so a path like ".../recent?x=1" still matches on its
        // suffix.
        var p = path.Split('?')[0];
        if (p.hasSuffix("/recent")) return true;
        if (p.hasSuffix("/api/measure") || p.hasSuffix("/api/import/auto")
            || p.hasSuffix("/api/alerts/seen") || p.hasSuffix("/api/alerts/opened") || p.hasSuffix("/shared")) return true;
        if (!p.Contains("/api/import/")) return false;
        return p.hasSuffix("/commit/step") || p.hasSuffix("/upload/resume")
            || (p.hasSuffix("/step") && p.Split('/', StringSplitOptions.RemoveEmptyEntries).Length == 4);
    }

    private static Body jsonBody(JObj o) =>
        new Body(Encoding.UTF8.GetBytes(o.description), "application/json; charset=utf-8");

    /// <summary>Parses the JSON body and throws ApiException on non-2xx.</summary>
    private async Task<JObj> json(Response r)
    {
        var text = Encoding.UTF8.GetString(r.bytes);
        JObj? obj;
        // A body that is not a JSON object, or is not JSON at all, gives null. Success then
        // returns an empty JObj, and an error falls back to the generic http_<status> code and
        // message.
        try { obj = JsonParser.parse(text) as JObj; } catch { obj = null; }

        if (r.status >= 200 && r.status <= 299) return obj ?? new JObj();

        var err = obj?.obj("error");
        var code = err?.str("code") ?? "http_" + r.status;
        var message = err?.str("message") ?? $"אירעה שגיאה בשרת ({r.status}). נסו שוב בעוד רגע.";

        // The side effects below are tied to both the status and the server's code. A bare 401,
        // 409 or 403 with another code just throws.
        if (r.status == 401 && code == "unauthenticated")
        {
            // Their session is gone. The cookie is useless now; the UI moves them out.
            store.cookie = null;
            forgetAll();
            var cb = onUnauthenticated;
            if (cb != null) await MainThread.run(cb);
        }

        if (r.status == 409 && code == "no_business")
        {
            var cb = onNoBusiness;
            if (cb != null) await MainThread.run(cb);
        }

        if (r.status == 403 && code == "password_set_required")
        {
            var cb = onPasswordSet;
            if (cb != null) await MainThread.run(cb);
        }

        // Any missing data field becomes an empty string, never null.
        throw new ApiException(r.status, code, message)
        {
            dataBusinessId = err?.obj("data")?.text("businessId") ?? "",
            dataBusinessName = err?.obj("data")?.text("businessName") ?? "",
            dataId = err?.obj("data")?.text("id") ?? "",
            dataButton = err?.obj("data")?.text("button") ?? "",
        };
    }

    // ──────────── Transport ────────────

    /// <param name="limit">
    /// An opt-in ceiling for calls that can legitimately outrun the shared 60 seconds, such as
    /// reports and exports. Name it where the call is made; nothing else gets a larger ceiling.
    /// </param>
    private async Task<Response> request(string method, string path, Body? body = null, bool session = true,
        TimeSpan? limit = null)
    {
        // A cancelled action stops before the request goes out. Thrown here so no
        // rethrow below turns this into a generic network error.
        Cancel.check();
        // Only absolute http and https URLs are sent; any other result of joining serverUrl and
        // path throws bad_server without a network call.
        if (!Uri.TryCreate(store.serverUrl + path, UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https"))
            throw new ApiException(0, "bad_server", "כתובת השרת אינה תקינה");

        using var req = new HttpRequestMessage(new HttpMethod(method), uri);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        // These headers are read from static fields on every call, so a change applies to the very
        // next request.
        req.Headers.TryAddWithoutValidation("X-Norvirex-Theme", shownDark ? "dark" : "light");
        req.Headers.TryAddWithoutValidation("X-Norvirex-Lang", I18n.lang);
        if (asNew) req.Headers.TryAddWithoutValidation("X-Norvirex-As-New", "1");
        if (session)
        {
            var h = G.cookieHeader(store.cookie, store.trustCookie);
            if (h != null) req.Headers.TryAddWithoutValidation("Cookie", h);
        }
        if (body != null)
        {
            req.Content = new ByteArrayContent(body.bytes);
            req.Content.Headers.TryAddWithoutValidation("Content-Type", body.type);
        }

        try
        {
            // The ceiling covers the headers and the body read together, because one token is
            // passed to both.
            using var cts = new CancellationTokenSource(limit ?? TIMEOUT);
            // ResponseHeadersRead returns once the headers arrive; the body is read separately
            // below, so a failure mid-body is reported as "cut".
            using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);

            byte[] data;
            try
            {
                data = await resp.Content.ReadAsByteArrayAsync(cts.Token);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { throw new ApiException(0, "cut", "ההורדה נקטעה. נסו שוב."); }

            // Cookies are taken before the cancel check, so a rotated session cookie is kept even
            // when the reply itself is dropped.
            if (session) takeCookies(resp);
            // A cancelled action drops the reply even once it has arrived.
            Cancel.check();

            return new Response((int)resp.StatusCode, data)
            {
                disposition = header("Content-Disposition", resp),
                type = header("Content-Type", resp),
                emailed = int.TryParse(header("X-Report-Emailed", resp), out var n) ? n : 0,
                cut = header("X-Norvirex-Cut", resp) == "1",
                failed = (header("X-Report-Failed", resp) ?? "")
                    .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList(),
                zipLeft = G.zipLeftOf(header("X-Zip-Left-Out", resp)),
            };
        }
        catch (ApiException) { throw; }
        catch (OperationCanceledException) when (Cancel.isCancelled)
        {
            throw;   // the user left the action, not a network error
        }
        catch (TaskCanceledException)
        {
            throw new ApiException(0, "timeout", "השרת לא השיב בזמן. נסו שוב.");
        }
        catch (Exception)
        {
            throw new ApiException(0, "network", "אין חיבור לשרת. בדקו את חיבור האינטרנט ונסו שוב.");
        }
    }

    /// <summary>Whether the screen is shown dark; sent to the server with every call.</summary>
    public static bool shownDark;

    /// <summary>When set, every call tells the server so with X-Norvirex-As-New.</summary>
    public static bool asNew;

    private void takeCookies(HttpResponseMessage r)
    {
        if (!r.Headers.TryGetValues("Set-Cookie", out var values)) return;
        foreach (var header in values)
        {
            foreach (var piece in G.splitSetCookie(header))
            {
                var c = G.parseSetCookie(piece);
                if (c == null) continue;
                // The trust cookie is stored apart and never clears the cache. Any other cookie is
                // taken as the session cookie.
                if (G.isTrustCookie(c.Value.name)) store.trustCookie = c.Value.value;
                else
                {
                    // An identical value is not a change; a new one starts a new session.
                    if (c.Value.value != store.cookie) forgetAll();
                    store.cookie = c.Value.value;
                }
            }
        }
    }

    // ──────────── Multipart encoding ────────────

    private static byte[] multipartBody(string boundary, string field,
        IReadOnlyList<(string name, byte[] bytes)> files,
        IReadOnlyList<(string name, string value)> fields)
    {
        using var ms = new MemoryStream();
        void w(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }

        foreach (var (name, value) in fields)
            w($"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"\r\n\r\n{value}\r\n");

        foreach (var (fileName, bytes) in files)
        {
            // CR, LF and the double quote are stripped or escaped from the filename so it cannot
            // close the quoted value or start a new header line. The field and value strings above
            // are written as given.
            var safeName = fileName.Replace("\r", "").Replace("\n", "").Replace("\"", "%22");
            w($"--{boundary}\r\nContent-Disposition: form-data; name=\"{field}\"; filename=\"{safeName}\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            ms.Write(bytes, 0, bytes.Length);
            w("\r\n");
        }
        // The closing delimiter carries the trailing "--" and ends the body. Without it a
        // multipart parser would see the last part as unterminated.
        w("--" + boundary + "--\r\n");
        return ms.ToArray();
    }

    /// <summary>MIME type by extension — matches the server's accepted list.</summary>
    public static string mimeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".heic" => "image/heic",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".zip" => "application/zip",
        ".csv" => "text/csv",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".xls" => "application/vnd.ms-excel",
        ".txt" => "text/plain",
        _ => "application/octet-stream",
    };

    /// <summary>The first value of a response header, looking in both the response
    /// headers and the content headers: Content-Disposition and Content-Type are
    /// content headers.</summary>
    private static string? header(string name, HttpResponseMessage r)
    {
        if (r.Headers.TryGetValues(name, out var values)) return values.FirstOrDefault();
        return r.Content.Headers.TryGetValues(name, out var cv) ? cv.FirstOrDefault() : null;
    }
}
