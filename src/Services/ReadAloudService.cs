using Serilog;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Text-to-Speech playback. Uses the local Windows.Media.SpeechSynthesis engine,
/// or an optional server engine, and plays the audio through
/// Windows.Media.Playback.MediaPlayer. Voice picked from text language so a Russian sentence
/// doesn't go to an English synthesiser.
/// </summary>
public sealed class ReadAloudService : IDisposable
{
    /// <summary>
    /// Only one player is tracked at a time; Stop() pauses and disposes whatever this points at,
    /// and each new speak replaces it.
    /// </summary>
    private global::Windows.Media.Playback.MediaPlayer? _player;
    /// <summary>Completes the awaiting local SpeakAsync; Stop() completes it too.</summary>
    private TaskCompletionSource<bool>? _playback;
    /// <summary>Bumped by every Stop(); a playback prepared under an older number is dropped.</summary>
    private int _generation;
    private bool _disposed;


    /// <summary>Where the current playback came from.</summary>
    public enum Source
    {
        None,
        Clipboard,
        Field
    }

    public Source LastSource { get; private set; }

    public event Action<bool>? SpeakingChanged;

    public bool IsSpeaking { get; private set; }

    /// <summary>Playback rate multiplier. 1.0 = normal; below 1 = slower; above 1 = faster.</summary>
    public double Rate { get; set; } = 1.0;

    /// <summary>
    /// Speak text. Routes to the server-side <see cref="ServerSynthesize"/> delegate
    /// when <paramref name="engine"/> is anything other than "local" and the delegate
    /// is set; otherwise (or when the server returns no audio) uses the local
    /// Windows.Media.SpeechSynthesis engine.
    /// </summary>
    public async Task SpeakAsync(string text, Source source = Source.None, string engine = "local", string? voiceHint = null)
    {
        // Empty or whitespace-only text returns before Stop(), so whatever is already playing
        // keeps going.
        if (_disposed || string.IsNullOrWhiteSpace(text)) return;

        // Stop the previous playback first so switching from a long clipboard read-back
        // to a fresh card TTS cuts over instantly instead of waiting for the tail.
        Stop();
        int generation = _generation;
        // LastSource is set even when synthesis fails later, so it records the last request, not
        // the last successful playback.
        LastSource = source;

        // Clamp the user-facing rate to a sane range.
        var clampedRate = Math.Clamp(Rate, 0.5, 2.0);

        // Server engine: hand the text to ServerSynthesize and play the resulting
        // audio bytes. If the call returns no audio (or the delegate isn't wired yet),
        // fall through to the local synthesiser rather than going silent.
        if (!string.IsNullOrEmpty(engine) && engine != "local" && ServerSynthesize != null)
        {
            Log.Information("ReadAloud: routing to server engine {Engine}", engine);
            // The awaited server call can be slow; a Stop() or another SpeakAsync meanwhile bumps
            // the generation, and PlayBytes then drops this audio instead of playing it.
            var bytes = await ServerSynthesize(text, clampedRate, voiceHint).ConfigureAwait(false);
            if (bytes is { Length: > 0 })
            {
                // PlayBytes is async void, so this returns as soon as Play() is scheduled, not
                // when the audio ends, unlike the local path which awaits the end.
                PlayBytes(bytes, engine, text.Length, clampedRate, generation);
                return;
            }
            Log.Information("ReadAloud: server engine {Engine} returned no audio, falling back to local", engine);
        }

        var voice = PickVoice(text);
        global::Windows.Media.SpeechSynthesis.SpeechSynthesisStream stream;
        try {
            // The synthesizer is disposed when this block exits; the returned stream is used after
            // that.
            using var synth = new global::Windows.Media.SpeechSynthesis.SpeechSynthesizer();
            if (voice != null) synth.Voice = voice;
            synth.Options.SpeakingRate = clampedRate;
            stream = await synth.SynthesizeTextToStreamAsync(text);
        }
        catch (Exception ex) {
            Log.Warning(ex, "ReadAloud: SynthesizeTextToStreamAsync failed");
            // A synthesis failure leaves IsSpeaking false and raises no SpeakingChanged, because
            // Stop() already cleared it.
            return;
        }
        // Stopped or superseded while synthesising: nothing is played.
        if (generation != _generation) { stream.Dispose(); return; }

        var player = new global::Windows.Media.Playback.MediaPlayer();
        // Pass the synth's ContentType so the player knows the format rather than guessing.
        try {
            player.Source = global::Windows.Media.Core.MediaSource.CreateFromStream(stream, stream.ContentType);
        } catch (Exception sourceEx) {
            Log.Warning(sourceEx, "ReadAloud: MediaSource.CreateFromStream failed");
            // The player is disposed here because it was never stored in _player, so Stop() could
            // not reach it.
            try { player.Dispose(); } catch { }
            return;
        }
        _player = player;

        // Hook the end events *before* Play() so a sub-second utterance can't race us.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _playback = tcs;
        void OnEnd(global::Windows.Media.Playback.MediaPlayer s, object e)
        {
            Log.Information("ReadAloud: media ended");
            // Stop() disposing the player does not raise MediaEnded, so Stop() completes tcs
            // itself through _playback.
            Cleanup();
        }
        void OnFail(global::Windows.Media.Playback.MediaPlayer s, global::Windows.Media.Playback.MediaPlayerFailedEventArgs e)
        {
            Log.Warning("ReadAloud: media failed: {Error} ({Code})", e.ErrorMessage, e.Error);
            Cleanup();
        }
        void Cleanup()
        {
            player.MediaEnded -= OnEnd;
            player.MediaFailed -= OnFail;
            IsSpeaking = false;
            SpeakingChanged?.Invoke(false);
            // TrySetResult tolerates both end and fail firing; continuations run asynchronously so
            // Cleanup's caller on the media thread is not blocked by the awaiting code.
            tcs.TrySetResult(true);
        }
        player.MediaEnded += OnEnd;
        player.MediaFailed += OnFail;

        Log.Information("ReadAloud: speak started (voice={Voice}, lang={Lang}, chars={Chars}, rate={Rate}×)",
            voice?.DisplayName ?? "(default)", voice?.Language ?? "?", text.Length, clampedRate);
        IsSpeaking = true;
        SpeakingChanged?.Invoke(true);
        player.Play();
        // Completes on MediaEnded, MediaFailed or Stop().
        await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Play a buffered MP3 blob from the server engine using
    /// Windows.Media.Playback.MediaPlayer. Hooks the end events
    /// before Play() for the same race-free reason as the local path above.
    /// </summary>
    private async void PlayBytes(byte[] bytes, string engine, int chars, double rate, int generation)
    {
        try
        {
            var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var writer = new global::Windows.Storage.Streams.DataWriter(stream))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // DetachStream keeps the in-memory stream open when the writer is disposed;
                // without it disposing the writer would close the stream the player reads.
                writer.DetachStream();
            }
            // The writer leaves the position at the end; without rewinding the player would see no
            // data.
            stream.Seek(0);
            // Stopped or superseded while buffering: this audio is dropped.
            if (generation != _generation) { stream.Dispose(); return; }

            var player = new global::Windows.Media.Playback.MediaPlayer();
            // The content type is fixed, so the server must return MP3.
            player.Source = global::Windows.Media.Core.MediaSource.CreateFromStream(stream, "audio/mpeg");
            _player = player;

            void OnEnd(global::Windows.Media.Playback.MediaPlayer s, object e)
            {
                Log.Information("ReadAloud: media ended (server engine)");
                player.MediaEnded -= OnEnd;
                player.MediaFailed -= OnFail;
                IsSpeaking = false;
                SpeakingChanged?.Invoke(false);
            }
            void OnFail(global::Windows.Media.Playback.MediaPlayer s, global::Windows.Media.Playback.MediaPlayerFailedEventArgs e)
            {
                Log.Warning("ReadAloud: server-engine media failed: {Error}", e.ErrorMessage);
                player.MediaEnded -= OnEnd;
                player.MediaFailed -= OnFail;
                IsSpeaking = false;
                SpeakingChanged?.Invoke(false);
            }
            player.MediaEnded += OnEnd;
            player.MediaFailed += OnFail;

            Log.Information("ReadAloud: speak started (engine={Engine}, bytes={Bytes}, chars={Chars}, rate={Rate}×)",
                engine, bytes.Length, chars, rate);
            IsSpeaking = true;
            SpeakingChanged?.Invoke(true);
            player.Play();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "ReadAloud: PlayBytes failed");
            IsSpeaking = false;
            SpeakingChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Server-engine hook: takes text, rate and an optional voice hint and returns
    /// audio bytes. Default null keeps playback local-only.
    /// </summary>
    public Func<string, double, string?, Task<byte[]>>? ServerSynthesize { get; set; }

    /// <summary>Stop current playback (if any).</summary>
    public void Stop()
    {
        if (_disposed) return;
        _generation++;
        _playback?.TrySetResult(true);
        _playback = null;
        var player = _player;
        if (player == null) return;
        try { player.Pause(); }
        catch (Exception ex) { Log.Warning(ex, "ReadAloud: Stop Pause failed"); }
        try { player.Dispose(); }
        catch (Exception ex) { Log.Warning(ex, "ReadAloud: Stop Dispose failed"); }
        _player = null;
        // The event fires only on a real true→false change, so repeated Stop() calls do not spam
        // listeners.
        if (IsSpeaking)
        {
            IsSpeaking = false;
            SpeakingChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Pick the system voice whose Language best matches the first chunk of
    /// <paramref name="text"/>. Falls back to the OS UI culture, then the
    /// voice list's first voice.
    /// </summary>
    private static global::Windows.Media.SpeechSynthesis.VoiceInformation? PickVoice(string text)
    {
        var voices = global::Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices;
        if (voices.Count == 0) return null;

        var wantedLang = DetectLanguage(text);

        // Prefix match on the detected language code first ("ru" matches "ru-RU").
        var hit = voices.FirstOrDefault(v => v.Language != null &&
            v.Language.StartsWith(wantedLang, StringComparison.OrdinalIgnoreCase));
        if (hit != null) return hit;

        // Fall back to the host UI culture so a fresh user gets their local voice.
        var ui = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        hit = voices.FirstOrDefault(v => v.Language != null &&
            v.Language.StartsWith(ui, StringComparison.OrdinalIgnoreCase));
        if (hit != null) return hit;

        return voices.FirstOrDefault();
    }

    /// <summary>
    /// Cheap detector over the first 200 chars: mostly Cyrillic → "ru", any Kana → "ja",
    /// any CJK → "zh", otherwise "en".
    /// </summary>
    private static string DetectLanguage(string text)
    {
        var ru = 0; var zh = 0; var ja = 0; var en = 0;
        // Only the first 200 UTF-16 units are scanned, so a long English text opening with a
        // Russian quote can be classed as Russian.
        var slice = text.Length > 200 ? text.AsSpan(0, 200) : text.AsSpan();
        foreach (var c in slice)
        {
            if (c >= 0x0400 && c <= 0x04FF) ru++;
            else if (c >= 0x4E00 && c <= 0x9FFF) zh++;
            else if (c >= 0x3040 && c <= 0x309F || c >= 0x30A0 && c <= 0x30FF) ja++;
            else if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') en++;
        }
        // Russian needs a strict majority over Latin and CJK counts; ties fall through to the
        // other checks.
        if (ru > en && ru > zh) return "ru";
        // Kana wins over Han characters because Japanese text mixes both; any single kana is
        // enough.
        if (ja > 0) return "ja";
        if (zh > 0) return "zh";
        return "en";
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Stop() runs before the flag is set, since it returns early once _disposed is true.
        Stop();
        _disposed = true;
    }
}
