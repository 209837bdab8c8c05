using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Serilog;

namespace ElsaNix.Windows.Services;

/// <summary>
/// HTTP client for the backend.
///
/// Design: three `HttpClient`s sharing one `CookieContainer` for the PHP session. The
/// user logs in, and the cookie stays until logout or process exit. If you need a
/// per-user isolated client, build a new instance.
///
/// All calls are async. Failures come back as result records or null/false; only a
/// caller's own cancellation is rethrown.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>15 s client for the small JSON calls and the status poll.</summary>
    private readonly HttpClient _httpQuick;
    /// <summary>No-deadline client for the transcribe upload (<see cref="TranscribeAsync"/>). Each
    /// attempt enforces its own size-based deadline through a linked CancellationTokenSource +
    /// CancelAfter, which HttpClient.Timeout's fixed cap would otherwise clobber if it fired first.</summary>
    private readonly HttpClient _httpUpload;

    /// <summary>
    /// Backoff before each retry, in order: the second attempt waits 2 s, the third 5 s, the fourth
    /// 10 s, so a transcribe that fails every time spends 17 s sleeping on top of the attempts
    /// themselves.
    /// </summary>
    private static readonly TimeSpan[] TranscribeRetryDelays =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
    };

    /// <summary>Attempts per transcribe call before giving up: the initial try plus 3 retries,
    /// one per backoff delay. A dropped connection would otherwise cost the whole dictation.</summary>
    private const int TranscribeAttempts = 1 + 3; // 1 + TranscribeRetryDelays.Length

    public CookieContainer Cookies { get; }

    /// <summary>Cookie container is shared between all inner HttpClients so the
    /// session token from /login is sent on /transcribe too.</summary>
    /// <param name="baseUrl">The backend's address (<see cref="AppSettings.ApiBaseUrl"/>).</param>
    public ApiClient(string baseUrl)
    {
        // One container passed to all three handlers: the session cookie set by /login on
        // _httpQuick is then sent on _http and _httpUpload too.
        Cookies = new CookieContainer();
        _http = BuildClient(baseUrl, TimeSpan.FromSeconds(60), Cookies);
        _httpQuick = BuildClient(baseUrl, TimeSpan.FromSeconds(15), Cookies);
        // Infinite Timeout is needed because TranscribeOnceAsync sets each attempt's deadline
        // itself, and it can exceed 60 s for large clips.
        _httpUpload = BuildClient(baseUrl, Timeout.InfiniteTimeSpan, Cookies);
    }

    private static HttpClient BuildClient(string baseUrl, TimeSpan timeout, CookieContainer cookies)
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = cookies,
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.All,
        };
        var client = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = timeout,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(AppConfig.UserAgent);
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Server locale follows the client's — without this the server defaults to en and the
        // web reset-mail lands English for a Hungarian Windows client.
        var al = BuildAcceptLanguage(System.Globalization.CultureInfo.CurrentUICulture);
        // An empty culture name still yields "en-US,en;q=0.9", so this guard skips only a null or
        // empty result.
        if (!string.IsNullOrEmpty(al)) client.DefaultRequestHeaders.AcceptLanguage.ParseAdd(al);
        return client;
    }

    /// <summary>UI culture as an Accept-Language value: "hu-HU" → "hu-HU,hu;q=0.9,en;q=0.8".</summary>
    private static string BuildAcceptLanguage(System.Globalization.CultureInfo culture)
    {
        var name = culture.Name;
        // The invariant culture has an empty Name; it is sent as en-US.
        if (string.IsNullOrEmpty(name)) return "en-US,en;q=0.9";
        var dash = name.IndexOf('-');
        var lang = dash > 0 ? name[..dash] : name;
        // English cultures skip the base-language entry, e.g. "en-GB" → "en-GB,en;q=0.9", so "en"
        // isn't listed twice.
        if (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase))
            return name + ",en;q=0.9";
        // A neutral culture with no region, e.g. "hu", becomes "hu,en;q=0.8", since there is no
        // separate base language to add.
        if (lang == name) return name + ",en;q=0.8";
        return name + "," + lang + ";q=0.9,en;q=0.8";
    }

    /// <summary>True when the API answered `{"ok":true, …}` — shared predicate for the
    /// small JSON POST endpoints below.</summary>
    private static bool ParseOkResponse(string json)
    {
        try
        {
            // A blank body is parsed as {} and so reads as false rather than throwing; only a root
            // with "ok": true passes, not "ok": 1 or "ok": "true".
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            return doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    public Task<AuthResult> LoginAsync(string email, string password, CancellationToken ct = default)
        => PostAuthAsync("login", email, password, ct);

    public Task<AuthResult> RegisterAsync(string email, string password, CancellationToken ct = default)
        => PostAuthAsync("register", email, password, ct);

    private async Task<AuthResult> PostAuthAsync(string action, string email, string password, CancellationToken ct)
    {
        try
        {
            var payload = new { email, password };
            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _httpQuick.PostAsync($"/api?action={action}", content, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = TryParse(body);
            var root = doc?.RootElement;
            // ok needs a JSON true; any other answer falls through to an error built from the
            // server's `error` field or the HTTP code.
            var ok = root.HasValue && root.Value.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            bool requiresVerification = root.HasValue
                && root.Value.TryGetProperty("requires_verification", out var rv)
                && rv.ValueKind == JsonValueKind.True;
            string? echoedEmail = GetString(root, "email");
            if (ok) return new AuthResult(true, null, requiresVerification, echoedEmail);
            // requiresVerification and the echoed email pass through on failure too, so the caller
            // can show a verify-your-email path when login is refused.
            var err = GetString(root, "error") ?? $"HTTP {(int)resp.StatusCode}";
            return new AuthResult(false, err, requiresVerification, echoedEmail);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.{Action} failed", action);
            // A thrown exception, including the caller's cancel, ends up here as Ok false with the
            // exception message; nothing is rethrown.
            return new AuthResult(false, ex.Message);
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            // The response is disposed unread; logout returns nothing and a failed HTTP status is
            // not reported to the caller.
            using var resp = await _httpQuick.PostAsync("/api?action=logout", content, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Warning(ex, "ApiClient.logout failed"); }
    }

    /// <summary>Asks the server to mail a password reset for this address. True only on an
    /// HTTP 2xx with `{"ok":true}`.</summary>
    public async Task<bool> RequestPasswordResetAsync(string email, CancellationToken ct = default)
    {
        try
        {
            // Serializing the string escapes quotes and backslashes, so the address cannot break
            // out of the JSON body.
            var json = "{\"email\":" + JsonSerializer.Serialize(email) + "}";
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _httpQuick.PostAsync("/api?action=request_password_reset", content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseOkResponse(body);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.request_password_reset failed");
            return false;
        }
    }

    /// <summary>Deletes the account server-side. The caller confirms with the human first;
    /// nothing is deleted locally here.</summary>
    public async Task<bool> DeleteAccountAsync(CancellationToken ct = default)
    {
        try
        {
            // The server expects the literal form field confirm=DELETE; this call sends form
            // encoding, not JSON like the other account calls.
            using var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("confirm", "DELETE") });
            using var resp = await _httpQuick.PostAsync("/api?action=delete_account", content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseOkResponse(body);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.delete_account failed");
            return false;
        }
    }

    /// <summary>Posts user feedback with the app version and diagnostics.
    /// Failures surface as false — the caller tells the user to retry rather than losing silently.</summary>
    public async Task<bool> SubmitFeedbackAsync(string body, string diagnostics, CancellationToken ct = default)
    {
        try
        {
            var json = "{\"body\":" + JsonSerializer.Serialize(body)
                     + ",\"app_version\":" + JsonSerializer.Serialize(AppConfig.Version)
                     + ",\"diagnostics\":" + JsonSerializer.Serialize(diagnostics) + "}";
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _httpQuick.PostAsync("/api?action=submit_feedback", content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseOkResponse(text);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.submit_feedback failed");
            return false;
        }
    }

    /// <summary>Exchanges a one-time login token for a web session. The token travels in the
    /// JSON body, never in the URL or a log line. Failure is soft: false.</summary>
    public async Task<bool> ExchangeTokenAsync(string token, CancellationToken ct = default)
    {
        try
        {
            var json = "{\"token\":" + JsonSerializer.Serialize(token) + "}";
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _httpQuick.PostAsync("/api?action=mobile_exchange", content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseOkResponse(body);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.mobile_exchange failed");
            return false;
        }
    }

    public async Task<bool> ResendVerificationAsync(string email, CancellationToken ct = default)
    {
        try
        {
            var json = "{\"email\":" + JsonSerializer.Serialize(email) + "}";
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _httpQuick.PostAsync("/api?action=resend_verification", content, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseOkResponse(body);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.resend_verification failed");
            return false;
        }
    }

    public async Task<AccountState?> GetMeAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _httpQuick.GetAsync("/api?action=me", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = TryParse(body);
            var root = doc?.RootElement;
            if (root is null) return null;
            // Any answer without ok true, a user object and a non-empty email reads as signed out
            // (null), not as a partial state.
            if (!root.Value.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
            if (!root.Value.TryGetProperty("user", out var user) || user.ValueKind != JsonValueKind.Object) return null;
            var email = GetString(user, "email");
            if (string.IsNullOrEmpty(email)) return null;
            var (usedMin, capMin) = ReadQuota(user, "transcribe_quota", "used_min", "cap_min");
            var (usedCmd, capCmd) = ReadQuota(user, "command_quota", "used", "cap");
            return new AccountState
            {
                SignedIn = true,
                Email = email,
                Plan = GetString(user, "plan") ?? "free",
                PlanLabel = GetString(user, "plan_label") ?? "Free",
                UsedMin = usedMin,
                CapMin = capMin,
                CommandUsed = usedCmd,
                CommandCap = capCmd,
                InTrial = GetBool(user, "in_trial"),
                TrialEndsAt = GetString(user, "trial_ends_at"),
                IsAdmin = GetBool(user, "is_admin"),
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.me failed");
            return null;
        }
    }

    /// <summary>Server-side document text extraction (the /api?action=extract_document endpoint).
    /// On failure the result carries the server's `error` field, or "HTTP code" when there is none.</summary>
    public async Task<ExtractDocumentResult> ExtractDocumentAsync(
        byte[] data, string mime, string filename, CancellationToken ct = default)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(data);
            file.Headers.ContentType = new MediaTypeHeaderValue(mime);
            form.Add(file, "document", filename);
            using var resp = await _http.PostAsync("/api?action=extract_document", form, ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = TryParse(body);
            var root = doc?.RootElement;
            // Success needs "ok": true regardless of HTTP code; code is still carried into the
            // result both ways.
            if (root.HasValue && root.Value.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
            {
                return new ExtractDocumentResult(true, GetString(root, "text") ?? "", GetBool(root, "truncated"),
                                                 GetString(root, "mime"), GetString(root, "extractor"), null, code);
            }
            var err = GetString(root, "error") ?? $"HTTP {code}";
            return new ExtractDocumentResult(false, "", false, null, null, err, code);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.extract_document failed");
            return new ExtractDocumentResult(false, "", false, null, null, ex.Message, -1);
        }
    }

    /// <summary>Per-attempt deadline for a clip of this size: 60 s plus one second per
    /// 32,000 bytes.</summary>
    internal static TimeSpan TranscribeAttemptTimeout(int bytes)
    {
        // Floating-point division so small clips still add a fraction of a second. Example: a
        // 960,000-byte clip gets 60 + 30 = 90 s per attempt; an empty clip gets the 60 s floor.
        return TimeSpan.FromSeconds(60d + bytes / 32000d);
    }

    /// <summary>Sends a recorded clip for transcription. Returns the transcript on success or a
    /// result with the error message field filled.
    ///
    /// Transient failures (no answer within the attempt's deadline, a broken connection, an
    /// HTTP 5xx) are retried with backoff, up to <see cref="TranscribeAttempts"/> attempts in
    /// total. The caller's own cancellation is never retried.</summary>
    public async Task<TranscribeResult> TranscribeAsync(AudioRecorder.Capture cap, string language = "auto",
                                                        CancellationToken ct = default)
    {
        TranscribeResult? last = null;
        for (int attempt = 1; attempt <= TranscribeAttempts; attempt++)
        {
            if (attempt > 1)
            {
                // The index is attempt - 2 because attempt 2 is the first retry and uses the 2 s
                // delay; attempt 4 uses 10 s. The Min clamp keeps the index in range if
                // TranscribeAttempts is raised without adding delays, reusing the last delay. The
                // delay honours the caller's token, so a cancel during backoff throws instead of
                // retrying.
                await Task.Delay(TranscribeRetryDelays[Math.Min(attempt - 2, TranscribeRetryDelays.Length - 1)], ct)
                    .ConfigureAwait(false);
                Log.Information("ApiClient.transcribe: attempt {Attempt}/{Max}",
                                attempt, TranscribeAttempts);
            }
            var (result, retry, why) = await TranscribeOnceAsync(cap, language, ct).ConfigureAwait(false);
            if (result.Ok)
            {
                if (attempt > 1)
                    Log.Information("ApiClient.transcribe: succeeded on attempt {Attempt}/{Max}",
                                    attempt, TranscribeAttempts);
                return result;
            }
            last = result;
            // A 4xx answer or an unexpected exception ends the loop at once, with no backoff and
            // no further attempts.
            if (!retry) return result;
            Log.Warning("ApiClient.transcribe: attempt {Attempt}/{Max} failed — {Why}{Next}",
                        attempt, TranscribeAttempts, why, attempt < TranscribeAttempts ? ", will retry" : ", giving up");
        }
        // Reached only after every attempt failed and asked for a retry; last was set on the first
        // failed attempt, so it is not null here.
        return last!;
    }

    private async Task<(TranscribeResult, bool retry, string why)> TranscribeOnceAsync(
        AudioRecorder.Capture cap, string language, CancellationToken ct)
    {
        // Each attempt gets a FRESH deadline sized to the clip, so a transient stall on
        // attempt 1 can't doom attempts 2-4.
        var deadline = TranscribeAttemptTimeout(cap.Data.Length);
        // Linked to the caller's token so a user cancel still stops the upload, while CancelAfter
        // adds the per-attempt deadline on the same token; disposing it at the end of the attempt
        // drops its timer.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attemptCts.CancelAfter(deadline);
        try
        {
            using var form = new MultipartFormDataContent();
            // The form and this content are rebuilt on each attempt, since disposing the form
            // after one send disposes the content inside it.
            var bin = new ByteArrayContent(cap.Data);
            bin.Headers.ContentType = new MediaTypeHeaderValue(cap.Mime);
            form.Add(bin, "audio", cap.FileName);
            // Sent as a plain form field; "auto" is the default.
            form.Add(new StringContent(language), "language");

            using var resp = await _httpUpload.PostAsync("/api?action=transcribe", form, attemptCts.Token).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(attemptCts.Token).ConfigureAwait(false);
            using var doc = TryParse(body);
            var root = doc?.RootElement;
            if (root.HasValue
                && root.Value.TryGetProperty("ok", out var okEl)
                && okEl.ValueKind == JsonValueKind.True)
            {
                return (new TranscribeResult(
                    true,
                    GetString(root, "text") ?? "",
                    GetString(root, "language"),
                    GetDouble(root, "duration_sec"),
                    GetBool(root, "cleanup_applied"),
                    null,
                    code), false, "");
            }
            var err = GetString(root, "error") ?? $"HTTP {code}";
            // Only 5xx is treated as transient and retried; any other failed answer is final.
            return (new TranscribeResult(false, "", null, 0, false, err, code), code >= 500,
                    $"HTTP {code}: {err}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // the user's own stop, not the link's fault — never retried
        }
        catch (OperationCanceledException)
        {
            // Our own deadline: the request was cut, not refused. Log the deadline together
            // with the byte count.
            return (new TranscribeResult(false, "", null, 0, false, null, -1), true,
                    $"no answer within {deadline.TotalSeconds:F0} s ({cap.Data.Length} B)");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // The link itself: DNS flap, reset, TLS hiccup — exactly what a second attempt a
            // few seconds later tends to get through.
            return (new TranscribeResult(false, "", null, 0, false, ex.Message, -1), true,
                    $"{ex.GetType().Name}: {ex.Message}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.transcribe failed");
            return (new TranscribeResult(false, "", null, 0, false, ex.Message, -1), false, ex.Message);
        }
    }

    /// <summary>Voice command — posts the recorded instruction together with the current
    /// buffer, selection and clipboard in one call. The reply tells the client what the result
    /// was and what to do with it. Sent on _http (60 s deadline); the caller's cancellation is
    /// rethrown, a timeout comes back as a failed result.</summary>
    public async Task<CommandResult> CommandAsync(AudioRecorder.Capture cap, string buffer,
                                                  string selection, string clipboard,
                                                  CancellationToken ct = default)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            var bin = new ByteArrayContent(cap.Data);
            bin.Headers.ContentType = new MediaTypeHeaderValue(cap.Mime);
            form.Add(bin, "audio", cap.FileName);
            AddTextField(form, "buffer", buffer);
            AddTextField(form, "selection", selection);
            AddTextField(form, "clipboard", clipboard);
            // Back-compat for a server built before the three-field contract — it reads `text`
            // as the buffer. A post-contract server ignores it.
            AddTextField(form, "text", buffer);

            using var resp = await _http.PostAsync("/api?action=command", form, ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = TryParse(body);
            var root = doc?.RootElement;
            if (root.HasValue
                && root.Value.TryGetProperty("ok", out var okEl)
                && okEl.ValueKind == JsonValueKind.True)
            {
                return new CommandResult(
                    true,
                    GetString(root, "text") ?? "",
                    GetString(root, "language"),
                    GetDouble(root, "duration_sec"),
                    GetString(root, "action"),
                    GetString(root, "output"),
                    GetString(root, "source_name"),
                    (int)GetDouble(root, "delay_sec"),
                    null,
                    code,
                    GetString(root, "message"),
                    GetString(root, "vocab_status"));
            }
            var err = GetString(root, "error") ?? $"HTTP {code}";
            return new CommandResult(false, "", null, 0, null, null, null, 0, err, code, null, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // the user's own stop, not the link's fault
        }
        catch (OperationCanceledException)
        {
            Log.Warning("ApiClient.command: no answer within {Sec:F0} s", _http.Timeout.TotalSeconds);
            return new CommandResult(false, "", null, 0, null, null, null, 0, null, -1, null, null);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.command failed");
            return new CommandResult(false, "", null, 0, null, null, null, 0, ex.Message, -1, null, null);
        }
    }

    private static void AddTextField(MultipartFormDataContent form, string name, string value)
    {
        // Null becomes an empty field, so every named field is always present in the form.
        var content = new StringContent(value ?? "", Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
        form.Add(content, name);
    }

    /// <summary>
    /// Blank input parses as an empty object instead of throwing; malformed JSON yields null, which
    /// callers must check before reading RootElement.
    /// </summary>
    private static JsonDocument? TryParse(string json)
    {
        try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json); }
        catch { return null; }
    }

    /// <summary>
    /// A JSON string that is empty or is literally "null" reads as absent, so callers' ?? defaults
    /// apply to it as well as to a missing field or a non-string value.
    /// </summary>
    private static string? GetString(JsonElement? el, string name)
        => el is { } v && v.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? (p.GetString() is { Length: > 0 } s && s != "null" ? s : null)
            : null;
    /// <summary>
    /// Only a JSON true counts; "true" as a string, 1, null or a missing field all read as false.
    /// </summary>
    private static bool GetBool(JsonElement? el, string name)
        => el is { } v && v.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing, non-number or out-of-range value reads as 0; callers cannot tell that apart from
    /// a real 0.
    /// </summary>
    private static double GetDouble(JsonElement? el, string name)
        => el is { } v && v.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            && p.TryGetDouble(out var d) ? d : 0;

    /// <summary>Reads (used, cap) pair from the /me user object. cap is null when the user is
    /// uncapped (unlimited tier) — JSON null OR missing-field both collapse to null; any other
    /// non-number cap reads as 0. A missing quota object reads as (0, 0).</summary>
    private static (int used, int? cap) ReadQuota(JsonElement user, string obj, string usedKey, string capKey)
    {
        // A missing or non-object quota block gives cap 0, not null, so a user without the block
        // reads as capped at zero rather than unlimited.
        if (!user.TryGetProperty(obj, out var node) || node.ValueKind != JsonValueKind.Object)
            return (0, 0);
        // GetInt32 throws for numbers that aren't whole or don't fit in int; that exception
        // reaches GetMeAsync's catch and the whole call returns null.
        int used = node.TryGetProperty(usedKey, out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt32() : 0;
        int? cap = null;
        if (node.TryGetProperty(capKey, out var c))
        {
            // Three outcomes for a present cap: number → that value, JSON null → uncapped, any
            // other kind (string, bool) → 0.
            cap = c.ValueKind == JsonValueKind.Number ? c.GetInt32()
                : c.ValueKind == JsonValueKind.Null ? (int?)null : 0;
        }
        return (used, cap);
    }

    public async Task<SettingsResult?> GetSettingsAsync(CancellationToken ct = default)
    {
        try
        {
            // Short deadline like GetMeAsync: a stalled connection must not stall the caller.
            using var resp = await _httpQuick.GetAsync("/api?action=settings", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = TryParse(body);
            if (doc == null) return null;
            var root = doc.RootElement;
            // User cap from the top-level settings block.
            int? maxSec = null;
            // Only a positive whole number is accepted; zero, negatives, fractions or a missing
            // block leave maxSec null.
            if (root.TryGetProperty("settings", out var settings)
                && settings.ValueKind == JsonValueKind.Object
                && settings.TryGetProperty("max_record_sec", out var m)
                && m.ValueKind == JsonValueKind.Number
                && m.TryGetInt32(out var v)
                && v > 0)
            {
                maxSec = v;
            }
            // TTS block: a missing or non-object `session.tts` means no TTS settings.
            if (!root.TryGetProperty("session", out var sess)
                || sess.ValueKind != JsonValueKind.Object
                || !sess.TryGetProperty("tts", out var tts)
                || tts.ValueKind != JsonValueKind.Object)
            {
                return new SettingsResult(maxSec, null);
            }
            var engines = new List<string>();
            if (tts.TryGetProperty("available_engines", out var ae) && ae.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in ae.EnumerateArray())
                {
                    // Non-string array entries are dropped, so the list may be shorter than the
                    // server's array.
                    if (e.ValueKind == JsonValueKind.String) engines.Add(e.GetString() ?? "");
                }
            }
            var settingsTts = new SettingsTts(
                Visible: GetBool(tts, "visible"),
                Enabled: GetBool(tts, "enabled"),
                Rate:    GetDouble(tts, "rate"),
                Engine:  GetString(tts, "engine") ?? "local",
                AvailableEngines: engines);
            return new SettingsResult(maxSec, settingsTts);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.GetSettings failed");
            return null;
        }
    }

    /// <summary>
    /// Writes the TTS toggle and rate (clamped to 0.5–2.0) to the server.
    /// Returns true when the answer is `{"ok":true}`.
    /// </summary>
    public async Task<bool> UpdateUserSettingsAsync(bool ttsEnabled, double ttsRate, CancellationToken ct = default)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            // The rate is clamped to 0.5–2.0 and sent with two decimals in invariant culture, e.g.
            // 2.345 → "2.00".
            var clampedRate = Math.Clamp(ttsRate, 0.5, 2.0);
            AddTextField(form, "tts_enabled", ttsEnabled ? "1" : "0");
            AddTextField(form, "tts_rate", clampedRate.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

            using var resp = await _httpQuick.PostAsync("/api?action=user_settings", form, ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = TryParse(body);
            // The HTTP status is only logged here; success depends on "ok": true alone.
            var ok = doc is not null
                && doc.RootElement.TryGetProperty("ok", out var okEl)
                && okEl.ValueKind == JsonValueKind.True;
            Log.Information("ApiClient.UpdateUserSettings: tts_enabled={Enabled} rate={Rate} → ok={Ok} code={Code}",
                ttsEnabled, clampedRate, ok, code);
            return ok;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.UpdateUserSettings failed");
            return false;
        }
    }

    /// <summary>The two account style switches.</summary>
    public sealed record StyleFlags(bool OneParagraph, bool NoConjStop);

    /// <summary>Fetches the account's stored dictation style (GET ?action=style_get). Null on
    /// any failure or when the answer is not for the `windows` platform or lacks the `other`
    /// block — the caller keeps its last known style.</summary>
    public async Task<StyleState?> GetStyleAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _httpQuick.GetAsync("/api?action=style_get", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Log.Warning("ApiClient.GetStyle: HTTP {Code}", (int)resp.StatusCode);
                return null;
            }
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = TryParse(body);
            if (doc == null) return null;
            var root = doc.RootElement;
            // A missing platform reads as null and fails this check too, so a server that doesn't
            // send the field yields null.
            if (GetString(root, "platform") != "windows"
                || !root.TryGetProperty("other", out var other)
                || other.ValueKind != JsonValueKind.Object)
            {
                Log.Warning("ApiClient.GetStyle: no Windows style in the answer (older server?)");
                return null;
            }
            // Absent, non-positive or non-integer max falls back to 4000; vocab_max likewise falls
            // back to 1000.
            var max = root.TryGetProperty("max", out var mx) && mx.ValueKind == JsonValueKind.Number
                      && mx.TryGetInt32(out var m) && m > 0 ? m : 4000;
            // Flags only when the server sends both fields; otherwise null.
            var flags = root.TryGetProperty("one_paragraph", out _) && root.TryGetProperty("no_full_stop_before_conj", out _)
                ? new StyleFlags(
                    GetBool(root, "one_paragraph"),
                    GetBool(root, "no_full_stop_before_conj"))
                : null;
            string? vocabulary = null;
            if (root.TryGetProperty("vocabulary", out var vocabNode) && vocabNode.ValueKind == JsonValueKind.Object)
            {
                // A vocabulary object without a string `text` gives "", while a missing object
                // leaves null; the caller can tell "empty" from "not sent".
                vocabulary = vocabNode.TryGetProperty("text", out var vt) && vt.ValueKind == JsonValueKind.String
                    ? vt.GetString() ?? "" : "";
            }
            var vocabMax = root.TryGetProperty("vocab_max", out var vx) && vx.ValueKind == JsonValueKind.Number
                           && vx.TryGetInt32(out var vm) && vm > 0 ? vm : 1000;
            return new StyleState(
                Available: GetBool(root, "available"),
                Max: max,
                Dictation: ReadStylePart(root, "dictation"),
                Commands: ReadStylePart(root, "commands"),
                PhoneDictation: ReadStylePart(other, "dictation"),
                PhoneCommands: ReadStylePart(other, "commands"),
                Flags: flags,
                Vocabulary: vocabulary,
                VocabMax: vocabMax);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.GetStyle failed");
            return null;
        }
    }

    private static StylePart ReadStylePart(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var part) || part.ValueKind != JsonValueKind.Object)
            return new StylePart("", true);
        var text = part.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() ?? "" : "";
        // Default ON for a part without the `on` field.
        var on = !part.TryGetProperty("on", out var onEl) || onEl.ValueKind != JsonValueKind.False;
        return new StylePart(text, on);
    }

    /// <summary>Saves both parts (POST ?action=style_set). `ok` is false on a refused save or
    /// any transport error — the popup then keeps its fields and says the save didn't take.</summary>
    public async Task<StyleSaveResult> SetStyleAsync(StylePart dictation, StylePart commands,
                                   StyleFlags? flags = null, string? vocabulary = null,
                                   CancellationToken ct = default)
    {
        try
        {
            // `on` rides with each part, plus the two flags when the caller sent them.
            var body = new Dictionary<string, object?>
            {
                ["dictation"] = new { text = dictation.Text.Trim(), on = dictation.On },
                ["commands"] = new { text = commands.Text.Trim(), on = commands.On },
            };
            if (flags != null)
            {
                body["one_paragraph"] = flags.OneParagraph;
                body["no_full_stop_before_conj"] = flags.NoConjStop;
            }
            // The vocabulary rides the same call when given (omitted → unchanged).
            if (vocabulary != null) body["vocabulary"] = new { text = vocabulary.Trim() };
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _httpQuick.PostAsync("/api?action=style_set", content, ct).ConfigureAwait(false);
            var responseBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // `{"ok":true}` with an HTTP 2xx.
            var ok = resp.IsSuccessStatusCode && ParseOkResponse(responseBody);
            // Line count skips blank lines after trimming, e.g. "a\n\n b \n" → 2 lines.
            var vocabLog = vocabulary == null ? "-" : $"{vocabulary.Trim().Length} chars/{vocabulary.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length} lines";
            Log.Information("ApiClient.SetStyle: dictation {DLen} chars on={DOn}, commands {CLen} chars on={COn}, switches {Flags}, vocabulary {Vocab} → ok={Ok} code={Code}",
                dictation.Text.Trim().Length, dictation.On, commands.Text.Trim().Length, commands.On,
                flags == null ? "-" : $"{(flags.OneParagraph ? 1 : 0)}{(flags.NoConjStop ? 1 : 0)}",
                vocabLog, ok, (int)resp.StatusCode);
            // On success the server may echo the stored vocabulary; the popup adopts that form.
            string? processed = null;
            if (ok)
            {
                try
                {
                    // Parsed again rather than reusing ParseOkResponse, because that call only
                    // returns a bool; ok being true means this body already parsed once.
                    using var answer = JsonDocument.Parse(responseBody);
                    if (answer.RootElement.TryGetProperty("vocabulary", out var vocab)
                        && vocab.ValueKind == JsonValueKind.Object
                        && vocab.TryGetProperty("text", out var vt)
                        && vt.ValueKind == JsonValueKind.String)
                        processed = vt.GetString();
                }
                catch (JsonException) { /* parse mismatch: the echo stays unknown, the save itself stands */ }
            }
            return new StyleSaveResult(ok, processed);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.SetStyle failed");
            return new StyleSaveResult(false, null);
        }
    }

    /// <summary>
    /// Server-side text-to-speech. Returns the audio bytes on success or null on any failure
    /// (network, any non-2xx status, including 422 when the account is on the local engine).
    /// The caller falls back to a local voice when null comes back.
    ///
    /// API contract: POST multipart/form-data — text + rate (+ optional voice_hint) form
    /// fields. The X-Tts-Engine response header names the engine used.
    /// </summary>
    public async Task<byte[]?> SynthesizeTtsAsync(string text, double rate, string? voiceHint = null,
                                                  CancellationToken ct = default)
    {
        try
        {
            // CultureInfo-pinned: "0,85" on a Hungarian Windows would post an invalid
            // multipart field.
            var clampedRate = Math.Clamp(rate, 0.5, 2.0);
            using var form = new MultipartFormDataContent();
            AddTextField(form, "text", text);
            AddTextField(form, "rate", clampedRate.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(voiceHint)) AddTextField(form, "voice_hint", voiceHint);

            using var resp = await _http.PostAsync("/api?action=tts_synthesize", form, ct).ConfigureAwait(false);
            // Multiple header values are joined with commas; a missing header logs as "?".
            var engine = resp.Headers.TryGetValues("X-Tts-Engine", out var eVals) ? string.Join(",", eVals) : "?";
            Log.Information(
                "ApiClient.SynthesizeTts: chars={Chars} rate={Rate} → code={Code} engine={Engine} ctype={Ctype}",
                text.Length, clampedRate, (int)resp.StatusCode, engine,
                resp.Content.Headers.ContentType?.MediaType ?? "?");
            // 422 = the account is on the local engine — an expected answer, not an error.
            // The caller reads this null back as "use the WinRT voice".
            if (resp.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                Log.Information("ApiClient.SynthesizeTts: HTTP 422 — account is on local engine, caller falls back to WinRT");
                return null;
            }
            // Any other non-2xx also returns null, so the caller cannot tell a server error from
            // the local-engine 422.
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ApiClient.SynthesizeTts failed");
            return null;
        }
    }

    public void Dispose()
    {
        // Each client is disposed in its own try so one failure doesn't leave the others open; the
        // shared CookieContainer needs no disposal.
        try { _http.Dispose(); } catch { }
        try { _httpQuick.Dispose(); } catch { }
        try { _httpUpload.Dispose(); } catch { }
    }

    public sealed record AuthResult(bool Ok, string? Error,
                                    bool RequiresVerification = false,
                                    string? Email = null);

    public sealed record ExtractDocumentResult(
        bool Ok,
        string Text,
        bool Truncated,
        string? Mime,
        string? Extractor,
        string? ErrorMessage,
        int ErrorCode);

    public sealed record TranscribeResult(
        bool Ok,
        string Text,
        string? Language,
        double DurationSec,
        bool CleanupApplied,
        string? ErrorMessage,
        int ErrorCode);

    /// <summary><paramref name="Message"/> and <paramref name="VocabStatus"/> default to null
    /// and stay null when the server doesn't send them.</summary>
    public sealed record CommandResult(
        bool Ok,
        string Text,
        string? Language,
        double DurationSec,
        string? Action,
        string? Output,
        string? SourceName,
        int DelaySec,
        string? ErrorMessage,
        int ErrorCode,
        string? Message = null,
        string? VocabStatus = null);

    public sealed record SettingsTts(
        bool Visible,
        bool Enabled,
        double Rate,
        string Engine,
        List<string> AvailableEngines);

    public sealed record SettingsResult(
        int? MaxRecordSec,
        SettingsTts? Tts);

    /// <summary>One part of a style as the server stores it — `text` is what gets sent on Save,
    /// `on` whether it is active.</summary>
    public sealed record StylePart(string Text, bool On);

    /// <summary>Outcome of a style save. `Ok` is false on a refused save or any transport error;
    /// `Vocabulary` is the stored form the server echoed back — or null on failure or when the
    /// server doesn't echo it.</summary>
    public sealed record StyleSaveResult(bool Ok, string? Vocabulary);

    /// <summary>The account's stored styles: availability, the length cap, the Windows parts
    /// (`dictation`/`commands`) plus the phone pair from the `other` block, the two account
    /// switches, and the vocabulary with its cap.</summary>
    public sealed record StyleState(
        bool Available,
        int Max,
        StylePart Dictation,
        StylePart Commands,
        StylePart PhoneDictation,
        StylePart PhoneCommands,
        StyleFlags? Flags,
        string? Vocabulary = null,
        int VocabMax = 1000);
}
