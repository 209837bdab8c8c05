// Stand-in for the hosted ElsaNix backend, which can't be had here. It answers what ApiClient
// and Updater call (/api?action=…, the update feed) in the shapes they parse. Accounts,
// sessions, quotas, settings, styles and feedback are kept for real, in memory; transcription,
// commands, document extraction and speech are plain stand-ins computed from the input.
// Mails (verification and reset links) go to the console.
//
//   dotnet run --project stubs/backend -- --urls http://127.0.0.1:5080 [--Releases <folder>]
//     [--TranscribeCapMin 30] [--CommandCap 100] [--MaxRecordSec 300] [--ExtractMaxChars 100000]
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using static ElsaNix.Backend.Store;

namespace ElsaNix.Backend;

public static class Backend
{
    private const string SessionCookie = "elsanix_session";
    private const string CursorMarker = "<<<CURSOR>>>";
    private const string FrozenBelowMarker = "<<<FROZEN-BELOW>>>";

    private sealed record Limits(int TranscribeCapMin, int CommandCap, int MaxRecordSec, int ExtractMaxChars, int StyleMax, int VocabMax);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Store>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<Store>();
        var cfg = app.Configuration;
        var limits = new Limits(cfg.GetValue("TranscribeCapMin", 30), cfg.GetValue("CommandCap", 100),
            cfg.GetValue("MaxRecordSec", 300), cfg.GetValue("ExtractMaxChars", 100_000), 4000, 1000);
        var releases = cfg["Releases"];

        app.Map("/api", async ctx => await (await DispatchAsync(ctx, store, limits)).ExecuteAsync(ctx));
        app.MapGet("/verify", (string token) =>
        {
            lock (store.Gate)
            {
                if (store.Redeem(token, "verify") is not { } email || !store.Accounts.TryGetValue(email, out var a))
                    return Results.BadRequest("This link is invalid or was used already.");
                a.Verified = true;
                return Results.Text($"{email} is verified. You can sign in now.");
            }
        });
        app.MapPost("/reset", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string password = form["password"].ToString();
            lock (store.Gate)
            {
                if (password.Length < 8 || store.Redeem(form["token"].ToString(), "reset") is not { } email
                    || !store.Accounts.TryGetValue(email, out var a))
                    return Results.BadRequest("Invalid link or a password under 8 characters.");
                a.Salt = RandomNumberGenerator.GetBytes(16);
                a.Hash = HashPassword(password, a.Salt);
                return Results.Text("Your password was changed.");
            }
        });
        // Stands in for the web page that mints one-time sign-in tokens for the apps.
        app.MapPost("/stub/login_token", (HttpContext ctx) =>
        {
            lock (store.Gate)
                return Current(ctx, store) is { } a
                    ? Results.Json(new { ok = true, token = store.Mint(a.Email, "login") })
                    : Fail(401, "Not signed in");
        });
        app.MapGet("/releases/windows/manifest.json", (HttpRequest req) => Manifest(req, releases));
        app.MapGet("/releases/windows/{file}", (string file) =>
            releases != null && Path.GetFileName(file) == file && File.Exists(Path.Combine(releases, file))
                ? Results.File(Path.GetFullPath(Path.Combine(releases, file)), "application/octet-stream")
                : Results.NotFound());
        return app;
    }

    private static async Task<IResult> DispatchAsync(HttpContext ctx, Store store, Limits limits)
    {
        string action = ctx.Request.Query["action"].ToString();
        JsonElement json = default;
        IFormCollection? form = null;
        if (ctx.Request.HasJsonContentType())
            json = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
        else if (ctx.Request.HasFormContentType)
            form = await ctx.Request.ReadFormAsync();
        string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        string email = Str(json, "email").Trim();

        lock (store.Gate)
        {
            switch (action)
            {
                case "register": return Register(store, email, Str(json, "password"), baseUrl);
                case "login": return Login(ctx, store, email, Str(json, "password"));
                case "request_password_reset":
                    if (store.Accounts.ContainsKey(email)) store.SendLink(email, "reset", baseUrl, "/reset");
                    return Ok();
                case "resend_verification":
                    if (store.Accounts.TryGetValue(email, out var unverified) && !unverified.Verified)
                        store.SendLink(unverified.Email, "verify", baseUrl, "/verify");
                    return Ok();
                case "mobile_exchange":
                    if (store.Redeem(Str(json, "token"), "login") is not { } exchanged || !store.Accounts.ContainsKey(exchanged))
                        return Fail(401, "Invalid or expired token");
                    SetSession(ctx, store.NewSession(exchanged));
                    return Ok();
                case "submit_feedback":
                    if (Str(json, "body").Trim().Length == 0) return Fail(400, "Feedback is empty");
                    store.Feedback.Add(new FeedbackEntry(Current(ctx, store)?.Email, Str(json, "body").Trim(),
                        Str(json, "app_version"), Str(json, "diagnostics")));
                    return Ok();
            }

            if (Current(ctx, store) is not { } account) return Fail(401, "Not signed in");
            switch (action)
            {
                case "me": return Me(account, limits);
                case "logout":
                    store.Sessions.Remove(ctx.Request.Cookies[SessionCookie]!);
                    ctx.Response.Cookies.Delete(SessionCookie);
                    return Ok();
                case "delete_account":
                    if (form?["confirm"].ToString() != "DELETE") return Fail(400, "Confirm with DELETE");
                    store.Delete(account.Email);
                    return Ok();
                case "settings": return Settings(account, limits);
                case "user_settings": return UserSettings(account, form);
                case "style_get": return StyleGet(account, limits);
                case "style_set": return StyleSet(account, json, limits);
                case "transcribe": return Transcribe(account, form, limits);
                case "command": return Command(account, form, limits);
                case "extract_document": return ExtractDocument(form, limits);
                case "tts_synthesize": return Synthesize(ctx, account, form);
                default: return Fail(400, $"Unknown action '{action}'");
            }
        }
    }

    // ===== Accounts =====

    private static IResult Register(Store store, string email, string password, string baseUrl)
    {
        if (!email.Contains('@') || password.Length < 8)
            return Fail(400, "Enter a valid email and a password of at least 8 characters");
        if (store.Accounts.ContainsKey(email)) return Fail(409, "An account with this email already exists");
        var salt = RandomNumberGenerator.GetBytes(16);
        store.Accounts[email] = new Account { Email = email, Salt = salt, Hash = HashPassword(password, salt) };
        store.SendLink(email, "verify", baseUrl, "/verify");
        return Results.Json(new { ok = true, requires_verification = true, email });
    }

    private static IResult Login(HttpContext ctx, Store store, string email, string password)
    {
        if (!store.Accounts.TryGetValue(email, out var a) || !a.PasswordMatches(password))
            return Fail(401, "Wrong email or password");
        if (!a.Verified)
            return Results.Json(new { ok = false, error = "Please verify your email first", requires_verification = true, email = a.Email }, statusCode: 403);
        SetSession(ctx, store.NewSession(a.Email));
        return Results.Json(new { ok = true, email = a.Email });
    }

    private static IResult Me(Account a, Limits limits) => Results.Json(new
    {
        ok = true,
        user = new
        {
            email = a.Email,
            plan = "free",
            plan_label = "Free",
            transcribe_quota = new { used_min = (int)Math.Ceiling(a.TranscribedSec / 60), cap_min = limits.TranscribeCapMin },
            command_quota = new { used = a.CommandsUsed, cap = limits.CommandCap },
            in_trial = false,
            is_admin = false,
        },
    });

    private static IResult Settings(Account a, Limits limits) => Results.Json(new
    {
        ok = true,
        settings = new { max_record_sec = limits.MaxRecordSec },
        session = new
        {
            tts = new { visible = true, enabled = a.TtsEnabled, rate = a.TtsRate, engine = a.TtsEngine, available_engines = TtsEngines },
        },
    });

    /// tts_enabled and tts_rate from the apps; tts_engine from the web settings page.
    private static IResult UserSettings(Account a, IFormCollection? form)
    {
        if (form == null) return Fail(400, "Form expected");
        string engine = form["tts_engine"].ToString();
        if (engine.Length > 0 && !TtsEngines.Contains(engine)) return Fail(400, $"Unknown engine '{engine}'");
        if (form.ContainsKey("tts_enabled")) a.TtsEnabled = form["tts_enabled"] == "1";
        if (double.TryParse(form["tts_rate"], NumberStyles.Float, CultureInfo.InvariantCulture, out var rate))
            a.TtsRate = Math.Clamp(rate, 0.5, 2.0);
        if (engine.Length > 0) a.TtsEngine = engine;
        return Ok();
    }

    private static IResult StyleGet(Account a, Limits limits)
    {
        object Part(string key) => new { text = a.Style[key].Text, on = a.Style[key].On };
        return Results.Json(new
        {
            ok = true,
            platform = "windows",
            available = true,
            max = limits.StyleMax,
            dictation = Part("dictation"),
            commands = Part("commands"),
            other = new { dictation = Part("phone_dictation"), commands = Part("phone_commands") },
            one_paragraph = a.OneParagraph,
            no_full_stop_before_conj = a.NoConjStop,
            vocabulary = new { text = a.Vocabulary },
            vocab_max = limits.VocabMax,
        });
    }

    private static IResult StyleSet(Account a, JsonElement json, Limits limits)
    {
        if (json.ValueKind != JsonValueKind.Object) return Fail(400, "JSON expected");
        var parts = new Dictionary<string, (string Text, bool On)>();
        foreach (var key in new[] { "dictation", "commands" })
        {
            if (!json.TryGetProperty(key, out var p)) continue;
            var text = Str(p, "text").Trim();
            if (text.Length > limits.StyleMax) return Fail(400, $"The {key} style is over {limits.StyleMax} characters");
            parts[key] = (text, !(p.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.False));
        }
        string? vocabulary = null;
        if (json.TryGetProperty("vocabulary", out var v))
        {
            vocabulary = string.Join("\n", Str(v, "text").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            if (vocabulary.Length > limits.VocabMax) return Fail(400, $"The vocabulary is over {limits.VocabMax} characters");
        }
        foreach (var (key, part) in parts) a.Style[key] = part;
        if (json.TryGetProperty("one_paragraph", out var op)) a.OneParagraph = op.ValueKind == JsonValueKind.True;
        if (json.TryGetProperty("no_full_stop_before_conj", out var nc)) a.NoConjStop = nc.ValueKind == JsonValueKind.True;
        if (vocabulary != null) a.Vocabulary = vocabulary;
        return Results.Json(new { ok = true, vocabulary = new { text = a.Vocabulary } });
    }

    // ===== Speech and text stand-ins =====

    private static IResult Transcribe(Account a, IFormCollection? form, Limits limits)
    {
        if (a.TranscribedSec >= limits.TranscribeCapMin * 60.0)
            return Fail(403, $"You have used your {limits.TranscribeCapMin} minutes of transcription");
        if (ReadUpload(form, "audio") is not { } audio) return Fail(400, "No audio uploaded");
        if (Media.ReadAudio(audio) is not { } info) return Fail(415, "Unreadable audio format");
        a.TranscribedSec += info.DurationSec;
        string language = form!["language"].ToString() is { Length: > 0 } l && l != "auto" ? l : "en";
        string text = info.HasSound == false ? "" : $"Recording of {Media.Seconds(info.DurationSec)} seconds.";
        return Results.Json(new { ok = true, text, duration_sec = info.DurationSec, language, cleanup_applied = false });
    }

    /// The source is the selection, else the buffer; a buffer carrying the email-quote markers
    /// gives only its text above FROZEN-BELOW, inserted at the cursor.
    private static IResult Command(Account a, IFormCollection? form, Limits limits)
    {
        if (a.CommandsUsed >= limits.CommandCap) return Fail(402, $"You have used your {limits.CommandCap} commands");
        if (ReadUpload(form, "audio") is not { } audio) return Fail(400, "No audio uploaded");
        a.CommandsUsed++;
        double duration = Media.ReadAudio(audio)?.DurationSec ?? 0;
        string selection = form!["selection"].ToString(), buffer = form["buffer"].ToString();
        if (buffer.Length == 0) buffer = form["text"].ToString();

        string source, sourceName, output;
        int frozen = buffer.IndexOf(FrozenBelowMarker, StringComparison.Ordinal);
        if (selection.Length > 0) (source, sourceName, output) = (selection, "selection", "insert_at_cursor");
        else if (frozen >= 0) (source, sourceName, output) = (buffer[..frozen].Replace(CursorMarker, ""), "buffer", "insert_at_cursor");
        else (source, sourceName, output) = (buffer, "buffer", "replace");

        if (source.Trim().Length == 0)
            return Results.Json(new { ok = true, action = "no_source", output = (string?)null, text = "", source_name = (string?)null, duration_sec = duration, language = "en" });
        return Results.Json(new { ok = true, action = "replace", output, text = Media.Tidy(source), source_name = sourceName, duration_sec = duration, language = "en" });
    }

    private static IResult ExtractDocument(IFormCollection? form, Limits limits)
    {
        var file = form?.Files["document"];
        if (file == null || ReadUpload(form, "document") is not { } data) return Fail(400, "No document uploaded");
        string mime = file.ContentType;
        string text, extractor;
        try
        {
            (text, extractor) = mime switch
            {
                "text/plain" or "text/markdown" or "text/csv" => (new StreamReader(new MemoryStream(data), detectEncodingFromByteOrderMarks: true).ReadToEnd(), "text"),
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => (Media.DocxText(data), "docx"),
                _ => throw new NotSupportedException(),
            };
        }
        catch (NotSupportedException) { return Fail(415, $"Can't extract text from {mime}"); }
        catch (Exception) { return Fail(422, "The document could not be read"); }
        bool truncated = text.Length > limits.ExtractMaxChars;
        return Results.Json(new { ok = true, text = truncated ? text[..limits.ExtractMaxChars] : text, truncated, mime, extractor });
    }

    private static IResult Synthesize(HttpContext ctx, Account a, IFormCollection? form)
    {
        if (a.TtsEngine == "local") return Fail(422, "The account reads aloud with the local voice");
        string text = form?["text"].ToString() ?? "";
        if (text.Trim().Length == 0) return Fail(400, "No text");
        double rate = double.TryParse(form!["rate"], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? Math.Clamp(r, 0.5, 2.0) : 1.0;
        ctx.Response.Headers["X-Tts-Engine"] = a.TtsEngine;
        // About 15 characters a second of speech at rate 1.
        return Results.Bytes(Media.SilentMp3(Math.Max(0.5, text.Length / 15.0 / rate)), "audio/mpeg");
    }

    // ===== Update feed =====

    /// The newest file in the releases folder by the version in its name, with size and SHA-256.
    private static IResult Manifest(HttpRequest req, string? folder)
    {
        var latest = (folder != null && Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>())
            .Select(f => (File: f, Match: Regex.Match(Path.GetFileName(f), @"(\d+\.\d+\.\d+)")))
            .Where(x => x.Match.Success)
            .OrderByDescending(x => Version.Parse(x.Match.Value))
            .FirstOrDefault();
        if (latest.File == null) return Results.NotFound();
        using var stream = File.OpenRead(latest.File);
        return Results.Json(new
        {
            latest = latest.Match.Value,
            released = File.GetLastWriteTimeUtc(latest.File).ToString("yyyy-MM-dd"),
            downloadUrl = $"{req.Scheme}://{req.Host}/releases/windows/{Uri.EscapeDataString(Path.GetFileName(latest.File))}",
            sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
            size = new FileInfo(latest.File).Length,
        });
    }

    // ===== Helpers =====

    private static Account? Current(HttpContext ctx, Store store) =>
        ctx.Request.Cookies[SessionCookie] is { } id && store.Sessions.TryGetValue(id, out var email)
            && store.Accounts.TryGetValue(email, out var a) ? a : null;

    private static void SetSession(HttpContext ctx, string id) =>
        ctx.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true, Path = "/", SameSite = SameSiteMode.Lax });

    private static byte[]? ReadUpload(IFormCollection? form, string name)
    {
        if (form?.Files[name] is not { Length: > 0 } file) return null;
        using var ms = new MemoryStream();
        file.CopyTo(ms);
        return ms.ToArray();
    }

    private static string Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";

    private static IResult Ok() => Results.Json(new { ok = true });

    private static IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);
}
