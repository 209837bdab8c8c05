using System.IO;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;
using Timer = System.Threading.Timer;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Microphone capture. Records mono 44.1 kHz PCM, then on Stop encodes AAC/m4a
/// (same compressed format the macOS app uploads).
/// </summary>
///
/// <remarks>
/// <b>Pre-warm.</b> Opening a capture handle is expensive on Windows — on
/// BT HFP hands it is the entire cost of focusing the mic, and that cost
/// sits in the user's release→text latency. When pre-warm is on we keep
/// this device open and reading continuously, discarding the samples, so
/// Start() just starts writing into the PCM buffer. Result: the first word
/// after the hotkey lands in the buffer and the transcript contains it.
///
/// Device selection is WaveInEvent's default (DeviceNumber == -1 →
/// waveInOpen(WAVE_MAPPER)), i.e. exactly what the non-pre-warm path
/// already used — so pre-warm changes *when* the handle is opened, not
/// *which* device it opens.
///
/// Pre-warm cost: with a BT HFP endpoint as the default input this forces
/// it into hands-free for as long as it's enabled. <see cref="SetPrewarmEnabled"/>
/// exists so the app can drop the handle while idle.
/// </remarks>
public sealed class AudioRecorder : IDisposable
{
    /// <summary>
    /// Hard cap on a single recording, matching the macOS build. Without it
    /// an accidental keyboard shortcut leaves the mic hot and uploads every
    /// fan/breath the OS can pick up. Reached ⇒ warning + listener notified.
    /// </summary>
    public static readonly TimeSpan DefaultMaxDuration = TimeSpan.FromMinutes(3);

    /// <summary>Age of the newest captured buffer past which the pre-warmed
    /// device is deemed dead (unplugged/locked). Generous on purpose: buffers
    /// arrive every ~50 ms, so this tolerates long scheduling stalls.</summary>
    private static readonly TimeSpan PrewarmStaleAfter = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan WatchdogPeriod = TimeSpan.FromSeconds(2);

    /// <summary>WaveInEvent's default device number (WAVE_MAPPER).</summary>
    private const int DefaultDeviceNumber = -1;

    /// <summary>Effective cap for the recording in flight — <see cref="Start"/>
    /// latches it so both ends of that session agree; the next Start
    /// re-reads the caller's value (macOS pattern).</summary>
    public TimeSpan CurrentMaxDuration { get; private set; } = DefaultMaxDuration;

    /// <summary>Fired (best-effort) when the cap is hit. The listener still
    /// has to call StopAsync() to collect the audio as usual.</summary>
    public event Action? MaxDurationReached;

    /// <summary>Native capture format: 44.1 kHz, 16-bit, mono.</summary>
    private static readonly WaveFormat Format = new(44100, 16, 1);

    private readonly object _gate = new();
    private WaveInEvent? _waveIn;
    private MemoryStream? _pcm;
    private TaskCompletionSource<bool>? _stopped;
    private Timer? _autoStop;
    private bool _recording;

    // Pre-warm state. _prewarmed is the user's intent; _waveIn being null
    // under _prewarmed means "device lost, watchdog retrying" — Start then
    // tries one reopen and otherwise returns false rather than starting an
    // unwarmed capture.
    private bool _prewarmed;
    private long _lastDataTicks;
    private Timer? _watchdog;

    public bool IsRecording { get { lock (_gate) return _recording; } }

    /// <summary>
    /// Begin capturing. <paramref name="maxDuration"/> overrides
    /// <see cref="DefaultMaxDuration"/> for this recording only (latched).
    /// </summary>
    public bool Start(TimeSpan? maxDuration = null)
    {
        lock (_gate)
        {
            if (_recording) return false;
            CurrentMaxDuration = maxDuration ?? DefaultMaxDuration;
            try
            {
                _pcm = new MemoryStream();
                _stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                if (_prewarmed)
                {
                    // Device is (or should be) already running — Start()
                    // only flips the sink on, which is what puts the
                    // first word into the buffer instead of losing it
                    // to device open.
                    if (_waveIn == null || IsPrewarmStaleNoLock())
                        ReopenPrewarmNoLock("stale device at recording start");
                    // Reopen failures are swallowed inside ReopenPrewarmNoLock, so a null handle
                    // here is the only sign that the reopen did not work.
                    if (_waveIn == null)
                    {
                        Log.Warning("AudioRecorder: pre-warm device unavailable, cannot start");
                        // Cleanup also disposes the just-created _pcm and _stopped so a failed
                        // Start leaves no half-built session.
                        Cleanup();
                        return false;
                    }
                    _recording = true;
                    // Each Start creates a new one-shot timer; StopAsync, Cancel and Cleanup
                    // dispose it, so a cap from an earlier recording never fires into a later one.
                    _autoStop = new Timer(_ => OnAutoStop(), null, CurrentMaxDuration, Timeout.InfiniteTimeSpan);
                    Log.Information("AudioRecorder: recording started (pre-warm)");
                    return true;
                }

                _waveIn = OpenDeviceNoLock();
                _recording = true;
                _autoStop = new Timer(_ => OnAutoStop(), null, CurrentMaxDuration, Timeout.InfiniteTimeSpan);
                Log.Information("AudioRecorder: recording started");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AudioRecorder: start failed");
                Cleanup();
                return false;
            }
        }
    }

    /// <summary>Open + start a capture device on the default endpoint
    /// (WaveInEvent's default = WAVE_MAPPER). Caller holds <c>_gate</c>.</summary>
    private WaveInEvent OpenDeviceNoLock()
    {
        var device = new WaveInEvent
        {
            DeviceNumber = DefaultDeviceNumber,
            WaveFormat = Format,
            BufferMilliseconds = 50,
        };
        device.DataAvailable += OnDataAvailable;
        device.RecordingStopped += OnRecordingStopped;
        // A device that fails to start is released here, so a failed open leaves no handle behind.
        try { device.StartRecording(); }
        catch { CloseDevice(device); throw; }
        // Seeding the timestamp here means a freshly opened device is not judged stale before its
        // first 50 ms buffer arrives.
        Interlocked.Exchange(ref _lastDataTicks, DateTime.UtcNow.Ticks);
        return device;
    }

    private bool IsPrewarmStaleNoLock()
    {
        var last = new DateTime(Interlocked.Read(ref _lastDataTicks), DateTimeKind.Utc);
        return DateTime.UtcNow - last > PrewarmStaleAfter;
    }

    /// <summary>Drop the current pre-warm handle (if any) and open a fresh
    /// one. Recovery is a reopen, not a restart of the same object.
    /// Caller holds <c>_gate</c>.</summary>
    private void ReopenPrewarmNoLock(string reason)
    {
        if (_waveIn != null) { CloseDevice(_waveIn); _waveIn = null; }
        try
        {
            _waveIn = OpenDeviceNoLock();
            Log.Information("AudioRecorder: pre-warm device reopened ({Reason}) -> {Device}",
                reason, DescribeDefaultCaptureDevice());
        }
        catch (Exception ex)
        {
            _waveIn = null; // watchdog retries
            Log.Warning(ex, "AudioRecorder: pre-warm device reopen failed ({Reason})", reason);
        }
    }

    private void CloseDevice(WaveInEvent device)
    {
        device.DataAvailable -= OnDataAvailable;
        device.RecordingStopped -= OnRecordingStopped;
        try { device.StopRecording(); } catch { }
        try { device.Dispose(); } catch { }
    }

    private void StartWatchdogNoLock()
    {
        if (_watchdog != null) return;
        _watchdog = new Timer(_ => OnWatchdogTick(), null, WatchdogPeriod, WatchdogPeriod);
    }

    private void StopWatchdogNoLock()
    {
        _watchdog?.Dispose();
        _watchdog = null;
    }

    /// <summary>Runs on the watchdog's thread-pool callback. Reopens when
    /// pre-warm is on but the device is gone (default endpoint switched or
    /// removed → MME stops firing, _lastDataTicks goes stale) or absent
    /// (disabled at startup / after a failed open). The CloseDevice +
    /// OpenDeviceNoLock round-trip runs off the lock so Start()/StopAsync()
    /// aren't stalled behind it; _recording is re-checked on re-take, because a
    /// Start() may have begun while the device was closed — any superseded
    /// handle is closed instead of installed.</summary>
    private void OnWatchdogTick()
    {
        WaveInEvent? victim;
        string reason;
        lock (_gate)
        {
            // A running recording is never reopened under the caller; staleness is only acted on
            // while idle.
            if (!_prewarmed || _recording) return;
            if (_waveIn != null && !IsPrewarmStaleNoLock()) return;
            // The handle is detached under the lock so no other path can close or reuse it while
            // this tick tears it down.
            victim = _waveIn;
            reason = victim == null ? "no device held" : $"no buffers for {PrewarmStaleAfter.TotalSeconds:F0} s";
            _waveIn = null;
        }
        // Closing outside the lock keeps a slow StopRecording/Dispose from blocking Start() or
        // StopAsync() for its duration.
        if (victim != null) CloseDevice(victim);
        WaveInEvent? fresh = null;
        // Opened outside the lock, so the returned handle is already recording and firing
        // OnDataAvailable into the shared sink before it is installed; that sink write is still
        // gated by _pcm.
        try { fresh = OpenDeviceNoLock(); }
        catch (Exception ex)
        {
            Log.Warning(ex, "AudioRecorder: pre-warm device reopen failed ({Reason})", reason);
            return;
        }
        bool installed;
        lock (_gate)
        {
            // Start() may have begun while the device was closed; a
            // superseded handle is closed instead of installed.
            installed = _prewarmed && !_recording && _waveIn == null;
            if (installed) _waveIn = fresh;
        }
        if (installed)
        {
            Log.Information("AudioRecorder: pre-warm device reopened ({Reason}) -> {Device}",
                reason, DescribeDefaultCaptureDevice());
        }
        else CloseDevice(fresh!);
    }

    /// <summary>
    /// Turn pre-warm (keep the capture device open and warm) on or off.
    /// On: a device is opened immediately — first Start() is then ~free.
    /// Off: the device is released, nothing watches it, Start() is a single
    /// waveInOpen again. Off also closes the no-device recovery window the
    /// watchdog opens after a device loss (intentional: OFF means the app
    /// will no longer touch the microphone).
    /// Takes effect once any in-flight recording has stopped.
    /// </summary>
    public void SetPrewarmEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (enabled == _prewarmed) return;
            if (enabled)
            {
                if (_recording)
                {
                    // A capture is open on the non-warmed path. Don't tear
                    // the capture down under it — let the recording finish
                    // and warm up after. Effect lands on the next Start().
                    _prewarmed = true;
                    // The watchdog skips ticks while _recording is true, so it first acts after
                    // this recording ends.
                    StartWatchdogNoLock();
                    Log.Information("AudioRecorder: pre-warm enabled (will engage after current capture)");
                    return;
                }
                try
                {
                    _waveIn = OpenDeviceNoLock();
                    _prewarmed = true;
                    StartWatchdogNoLock();
                    Log.Information("AudioRecorder: pre-warm engaged ({Device})", DescribeDefaultCaptureDevice());
                }
                catch (Exception ex)
                {
                    // Device unavailable right now — watchdog keeps
                    // _prewarmed=true and retries, so a transient failure
                    // (e.g. no endpoint while the user swaps one) recovers.
                    Log.Warning(ex, "AudioRecorder: pre-warm engage failed, watchdog will retry");
                    // Cleanup clears _prewarmed's companions (device, buffer, timers) but not the
                    // flag itself; it is set explicitly so the watchdog sees the intent and
                    // retries.
                    Cleanup(); // leaves _prewarmed=true; watchdog below
                    _prewarmed = true;
                    StartWatchdogNoLock();
                }
            }
            else
            {
                if (_recording)
                {
                    // Let the in-flight clip finish on the warm device;
                    // the next Stop() then tears it down for real.
                    _prewarmed = false;
                    // Stopping the watchdog now means no reopen can race the in-flight recording;
                    // StopAsync's finally then sees _prewarmed false and releases the device.
                    StopWatchdogNoLock();
                    Log.Information("AudioRecorder: pre-warm disabled (will release after current capture)");
                    return;
                }
                _prewarmed = false;
                StopWatchdogNoLock();
                if (_waveIn != null)
                {
                    // Unlike Cleanup alone, StopRecording is requested first on the warm device,
                    // matching the shutdown path in Dispose.
                    try { _waveIn.StopRecording(); } catch { }
                    Cleanup();
                }
                Log.Information("AudioRecorder: pre-warm released");
            }
        }
    }

    /// <summary>Called by NAudio on its own thread for every captured buffer.</summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Stamped before taking the lock and for every buffer, recording or not, so staleness
        // reflects whether the device is alive rather than whether a recording is running.
        Interlocked.Exchange(ref _lastDataTicks, DateTime.UtcNow.Ticks);
        lock (_gate)
        {
            // _pcm is null between recordings in pre-warm mode and after Cancel, so buffers
            // arriving then are discarded. While StopAsync waits it is still set, so the
            // recording's flushed or late final buffers are kept.
            if (_pcm == null) return;
            _pcm.Write(e.Buffer, 0, e.BytesRecorded);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception != null)
            Log.Warning(e.Exception, "AudioRecorder: recording stopped with error");
        // _stopped may already be null after Cancel or a finished StopAsync; TrySetResult also
        // tolerates a second completion.
        _stopped?.TrySetResult(true);
    }

    /// <summary>
    /// Stop capture, then encode + resample off the capture thread.
    /// Returns null if nothing was recorded or the clip is shorter than
    /// ~0.2 s (the transcription service rejects those).
    /// </summary>
    public async Task<Capture?> StopAsync()
    {
        WaveInEvent? device;
        MemoryStream? pcm;
        Task? stopped;
        bool warmed;
        lock (_gate)
        {
            // A second StopAsync for the same recording must produce
            // nothing, not a duplicate capture.
            if (!_recording) return null;
            // Cleared under the lock before any await, so a concurrent second StopAsync returns
            // null; OnDataAvailable keeps appending the tail until the finally block drops _pcm.
            _recording = false;
            _autoStop?.Dispose();
            _autoStop = null;
            device = _waveIn;
            pcm = _pcm;
            stopped = _stopped?.Task;
            // The mode is latched here; the finally block compares it with the current _prewarmed
            // because SetPrewarmEnabled may change that while this method awaits.
            warmed = _prewarmed;
        }

        try
        {
            if (!warmed)
            {
                // Pre-warm OFF: device is a per-Start instance — request
                // the stop (non-blocking) and wait for RecordingStopped.
                // StopRecording() flushes the final partial buffer
                // before RecordingStopped fires; disposing instead stops
                // capture abruptly and drops that flush.
                try { device?.StopRecording(); } catch { }
                if (stopped != null)
                {
                    // 5 s is only a hang guard. Never Wait()/.Result.
                    await Task.WhenAny(stopped, Task.Delay(5000)).ConfigureAwait(false);
                    if (!stopped.IsCompleted)
                        Log.Warning("AudioRecorder: RecordingStopped timed out after 5 s");
                }
            }
            else
            {
                // Pre-warm ON: device stays open by design. Give the
                // last partial buffer time to arrive, then snapshot
                // under the lock.
                await Task.Delay(100).ConfigureAwait(false);
            }

            byte[] raw;
            lock (_gate)
            {
                // Copied under the lock because OnDataAvailable also takes it to write into this
                // same stream.
                raw = pcm?.ToArray() ?? Array.Empty<byte>();
            }

            // Bytes per second is 44100 × 1 × 2 = 88200, so a 3-minute cap yields about 15.9 MB of
            // PCM held in memory.
            var sec = (double)raw.Length / (Format.SampleRate * Format.Channels * (Format.BitsPerSample / 8));
            Log.Information("AudioRecorder: captured {Bytes} B ({Sec:F2} s PCM)", raw.Length, sec);

            if (raw.Length == 0 && warmed)
            {
                // A pre-warmed recording that captured nothing means the
                // device was lost mid-session (or an input switch landed on
                // a dead endpoint). The watchdog will have spotted the stale
                // buffers and is reopening; say so instead of letting this
                // read as a normal empty recording.
                Log.Warning("AudioRecorder: pre-warm capture returned 0 B — input device is gone, watchdog will reopen");
            }

            // 16000 bytes of 16-bit mono at 44.1 kHz is 8000 samples, about 0.18 s (16000 /
            // 88200), which is the short-clip floor the summary calls ~0.2 s.
            if (raw.Length < 16000)
            {
                Log.Information("AudioRecorder: capture too short ({Bytes} B), dropping", raw.Length);
                return null;
            }

            // Snapshot _bitrateBps now so the setting in effect when Stop
            // happened wins, even if the user changes it before the encode
            // starts (same contract as the recording-cap max duration).
            var bitrateBpsAtStop = _bitrateBps;

            // Encode + resample = real CPU; keep it on the thread pool.
            return await Task.Run(() => Encode(raw, bitrateBpsAtStop)).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // The device is kept only when the recording started warm and pre-warm is still
                // on; any other combination releases the device through Cleanup.
                if (warmed && _prewarmed)
                {
                    // Keep the device warm; give the next Start() a clean buffer.
                    try { _pcm?.Dispose(); } catch { }
                    _pcm = null;
                    _stopped = null;
                }
                else
                {
                    Cleanup();
                }
            }
        }
    }

    /// <summary>
    /// Encode raw 44.1 kHz s16 mono PCM to the same AAC/m4a file the macOS
    /// app uploads, so the server's decode path is identical across
    /// platforms. If MF AAC encoding is unavailable or fails, degrade to a
    /// 16 kHz mono WAV (transcribes fine — just larger on the wire).
    /// </summary>
    /// <param name="bitrateBps">Target AAC bitrate — captured at Stop()
    /// from <see cref="_bitrateBps"/>.</param>
    private static Capture Encode(byte[] pcm, int bitrateBps)
    {
        try
        {
            // One shared MF runtime for the whole process; never shut down.
            if (Interlocked.Exchange(ref _mfStarted, 1) == 0)
                MediaFoundationApi.Startup();

            // Per-capture temp file name so encodes never collide.
            var tmp = Path.Combine(Path.GetTempPath(), $"elsanix_{Guid.NewGuid():N}.m4a");
            try
            {
                // The using block closes the source stream before the temp file is read back and
                // deleted.
                using (var raw = new RawSourceWaveStream(new MemoryStream(pcm), Format))
                    MediaFoundationEncoder.EncodeToAac(raw, tmp, bitrateBps);

                var bytes = File.ReadAllBytes(tmp);
                Log.Information("AudioRecorder: encoded m4a ({Bytes} B)", bytes.Length);
                return new Capture(bytes, "audio/mp4", "recording.m4a");
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (Exception ex) { Log.Warning(ex, "AudioRecorder: temp cleanup failed"); }
            }
        }
        catch (Exception ex)
        {
            // Any AAC failure, including Startup or temp-file I/O, ends here; the WAV path needs
            // no Media Foundation.
            Log.Warning(ex, "AudioRecorder: AAC encode failed, falling back to WAV");
            byte[] wav;
            try { wav = ToWav16k(pcm); }
            catch (Exception ex2)
            {
                Log.Warning(ex2, "AudioRecorder: 16 kHz resample failed, sending 44.1 kHz WAV");
                // The unresampled fallback keeps 44.1 kHz, so it is about 2.75× the size of the 16
                // kHz WAV.
                wav = ToWav(pcm);
            }
            Log.Information("AudioRecorder: encoded wav ({Bytes} B)", wav.Length);
            return new Capture(wav, "audio/wav", "recording.wav");
        }
    }

    /// <summary>Resample to 16 kHz with NAudio's WDL resampler.</summary>
    internal static byte[] ToWav16k(byte[] pcm)
    {
        using var raw = new RawSourceWaveStream(new MemoryStream(pcm), Format);
        var resampled = new WdlResamplingSampleProvider(raw.ToSampleProvider(), 16000);
        // Capacity is a guess only; 16 kHz output is about 16000/44100 ≈ 0.36 of the input, so
        // half the input length plus header room is enough to avoid growth.
        using var outMs = new MemoryStream(pcm.Length / 2 + 64);
        WaveFileWriter.WriteWavFileToStream(outMs, resampled.ToWaveProvider16());
        return outMs.ToArray();
    }

    /// <summary>Manual RIFF/PCM header over the native 44.1 kHz data.</summary>
    private static byte[] ToWav(byte[] pcm)
    {
        using var ms = new MemoryStream(pcm.Length + 44);
        using (var w = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            var byteRate = Format.SampleRate * Format.Channels * (Format.BitsPerSample / 8);
            var blockAlign = (short)(Format.Channels * (Format.BitsPerSample / 8));

            w.Write("RIFF".ToCharArray());
            // RIFF size counts everything after this field: the 36 remaining header bytes plus the
            // data. For one second of audio that is 36 + 88200 = 88236.
            w.Write(36 + pcm.Length);
            w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray());
            w.Write(16);                       // PCM subchunk size
            w.Write((short)1);                 // PCM format
            w.Write((short)Format.Channels);
            w.Write(Format.SampleRate);
            // Byte rate 88200 and block align 2 for 44.1 kHz, 16-bit mono.
            w.Write(byteRate);
            w.Write(blockAlign);
            w.Write((short)Format.BitsPerSample);
            w.Write("data".ToCharArray());
            w.Write(pcm.Length);
        }
        ms.Write(pcm, 0, pcm.Length);
        return ms.ToArray();
    }

    /// <summary>Discard the current recording without transcribing. In
    /// pre-warm mode the device stays open for the next Start().</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            if (!_recording) return;
            _recording = false;
            if (_prewarmed)
            {
                // Close the sink, keep the device. Buffers still arriving
                // land in the null sink — dropped, as intended for a cancel.
                try { _pcm?.Dispose(); } catch { }
                _pcm = null;
                _stopped = null;
                _autoStop?.Dispose();
                _autoStop = null;
            }
            else
            {
                // Cleanup unsubscribes RecordingStopped, so nothing completes _stopped after this;
                // that is fine because Cancel never awaits it.
                try { _waveIn?.StopRecording(); } catch { }
                Cleanup();
            }
        }
    }

    private void Cleanup()
    {
        if (_waveIn != null)
        {
            _waveIn.DataAvailable -= OnDataAvailable;
            _waveIn.RecordingStopped -= OnRecordingStopped;
            try { _waveIn.Dispose(); } catch { }
            _waveIn = null;
        }
        try { _pcm?.Dispose(); } catch { }
        _pcm = null;
        _autoStop?.Dispose();
        _autoStop = null;
        _stopped = null;
    }

    public void Dispose()
    {
        // Cancel first ends any recording so the block below only deals with the idle warm device.
        Cancel();
        lock (_gate)
        {
            // App shutdown: drop the warm device entirely. Clearing
            // _prewarmed and stopping the watchdog blocks further opens.
            _prewarmed = false;
            StopWatchdogNoLock();
            if (_waveIn != null)
            {
                try { _waveIn.StopRecording(); } catch { }
                Cleanup();
            }
        }
    }

    private static string DescribeDefaultCaptureDevice()
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            using var dev = enumerator.GetDefaultAudioEndpoint(
                NAudio.CoreAudioApi.DataFlow.Capture,
                NAudio.CoreAudioApi.Role.Console);
            return dev.FriendlyName;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "AudioRecorder: default capture device lookup failed");
            return "unknown";
        }
    }

    /// <summary>Fires MaxDurationReached when the cap is hit; the listener
    /// is expected to run the normal stop path.</summary>
    private void OnAutoStop()
    {
        Log.Warning("AudioRecorder: {Cap:0.#}-min cap reached, auto-stopping", CurrentMaxDuration.TotalMinutes);
        // Exceptions from listeners are swallowed so a failing handler cannot crash the timer's
        // thread-pool callback.
        try { MaxDurationReached?.Invoke(); }
        catch { }
    }

    private static int _mfStarted;
    private static int[]? _aacBitrates;

    /// <summary>Output quality — also the encoder's requested bitrate
    /// (see <see cref="SetAudioQuality"/>). Volatile so a Stop reads the
    /// rate the user had selected at the moment Stop was hit.</summary>
    private volatile int _bitrateBps = 96000;

    /// <summary>Maps an <see cref="AudioQuality"/> enum value to the
    /// requested AAC bitrate: 96 kbps by default, 64 kbps for Balanced,
    /// 48 kbps for Compact.</summary>
    private static int RequestedBps(AudioQuality q) => q switch
    {
        AudioQuality.Balanced => 64_000,
        AudioQuality.Compact => 48_000,
        _ => 96_000,
    };

    /// <summary>Change the upload bitrate. Picked up by the *next* Encode —
    /// a currently-encoding Stop finishes at its captured bitrate.
    ///
    /// The requested rate is snapped to the nearest rate the installed AAC
    /// encoder supports, so an unsupported value never lands us in the
    /// WAV-fallback branch by accident.
    /// </summary>
    public void SetAudioQuality(AudioQuality quality)
    {
        var requested = RequestedBps(quality);
        var clamped = ResolveBitrate(requested);
        // Written before logging so a Stop that begins now already encodes at the snapped rate.
        _bitrateBps = clamped;
        if (clamped == requested)
            Log.Information("AudioRecorder: upload quality {Quality} -> {Kbps} kbps", quality, clamped / 1000);
        else
            Log.Warning("AudioRecorder: upload quality {Quality} wants {Want} kbps but this encoder offers {Got} kbps — using that",
                quality, requested / 1000, clamped / 1000);
    }

    /// <summary>Snap the requested bitrate to what the installed AAC
    /// encoder actually supports. Lazily enumerated once: the same for
    /// every recording for the rest of the process's lifetime, since the
    /// encoder doesn't change under us.</summary>
    private static int ResolveBitrate(int requested)
    {
        try
        {
            // The check is unsynchronised; two concurrent first calls may both enumerate, each
            // storing a complete sorted array.
            if (_aacBitrates == null)
            {
                if (Interlocked.Exchange(ref _mfStarted, 1) == 0)
                    MediaFoundationApi.Startup();
                var rates = MediaFoundationEncoder.GetEncodeBitrates(
                    NAudio.MediaFoundation.AudioSubtypes.MFAudioFormat_AAC,
                    Format.SampleRate, Format.Channels);
                Array.Sort(rates);
                _aacBitrates = rates;
                Log.Information("AudioRecorder: AAC encoder offers {Rates} kbps",
                    string.Join("/", Array.ConvertAll(rates, r => r / 1000)));
            }
            var rs = _aacBitrates;
            // An empty list gives no value to snap to, so the requested rate is passed through
            // unchanged.
            if (rs.Length == 0) return requested;
            // Rates are sorted ascending, so this picks the smallest supported rate not below the
            // request, rounding up. For example, with 48/64/96 kbps on offer a 56 kbps request
            // would get 64 kbps.
            foreach (var r in rs)
                if (r >= requested) return r;
            // The request exceeds every offered rate, so the highest one is used.
            return rs[^1]; // largest supported
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "AudioRecorder: could not enumerate AAC bitrates");
            return requested;
        }
    }

    /// <summary>Encoded recording returned by <see cref="StopAsync"/>.</summary>
    public sealed record Capture(byte[] Data, string Mime, string FileName);
}
