using ElsaNix.Windows.Resources;
using Serilog;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Heart of the app: hotkey-start / release-stop voice dictation. Handles both
/// tap-to-toggle (one press starts, second press stops) and hold-to-talk (press starts,
/// release stops) on the same codepath.
///
/// The record-then-upload pipeline runs inside the app. When an inject fails, the user
/// gets a tray notification naming the failure instead of a silent drop.
///
/// <para>The command (voice-edit) pipeline is in this same class at RunCommandAsync.</para>
/// </summary>
public sealed class DictationController
{
    private readonly ApiClient _api;
    private readonly AudioRecorder _recorder;
    private readonly TextInjector _injector;
    private readonly AccountState _account;
    private readonly AppSettings _settings;

    // Foreground-app classifier used by the ByApp inject mode. Instantiated once per
    // controller so its app list is loaded exactly once.
    private readonly TypedKeysAppList _typedKeysApps = new();

    private volatile bool _recording;
    private volatile bool _busy;
    private GestureKind _active;
    // Command capture runs as a background task so it overlaps the recording instead of
    // blocking Begin()'s UI thread.
    private Task<TextInjector.Captured>? _captureTask;

    // Cancelable CTS for the current transcribe / command + inject chain.
    // Created at the start of RunDictationAsync / RunCommandAsync, signalled by Cancel(),
    // threaded into the ApiClient calls as a CancellationToken, disposed in the finally block.
    private CancellationTokenSource? _processingCts;

    // True when the workspace was frontmost at gesture Begin. Locks the gesture to the
    // workspace route for its full lifetime, so a mid-gesture focus shift can't move the
    // result to another target. Reset when the gesture finishes or is cancelled.
    private bool _workspaceGesture;

    public IWorkspaceContext? Workspace { get; set; }

    public DictationController(ApiClient api, AudioRecorder recorder, TextInjector injector,
                               AccountState account, AppSettings settings)
    {
        _api = api;
        _recorder = recorder;
        _injector = injector;
        _account = account;
        _settings = settings;
        // Wire the recorder's max-duration callback so a runaway capture (or a forgotten
        // hotkey hold) auto-completes the gesture with whatever was captured rather than
        // dropping the recording.
        _recorder.MaxDurationReached += OnRecorderMaxDuration;
    }

    // Invoked by AudioRecorder when the recording cap fires.
    // Re-enters the UI thread (RecordingChanged subscribers update the tray UI) and tells
    // the active gesture to End normally — which flips state, drains the buffer, and posts
    // the request. Shows an explanatory notification so the user knows why the recording
    // stopped early.
    private void OnRecorderMaxDuration()
    {
        var app = System.Windows.Application.Current;
        var disp = app?.Dispatcher;
        // Without a dispatcher there is no UI thread to hop to. The capture keeps running until
        // the user ends it.
        if (disp == null) { Log.Error("OnRecorderMaxDuration: no Application.Current.Dispatcher; ignoring auto-stop"); return; }
        disp.BeginInvoke(() =>
        {
            try
            {
                Log.Warning("MaxDurationReached → auto-completing gesture {Kind} (recording={Rec})", _active, _recording);
                // This is re-checked inside the dispatched callback because the user's own release
                // or Esc may have ended or cancelled the gesture between the recorder firing and
                // this running.
                if (!_recording) return;   // gesture already ended by some other path
                // Rounds the cap to whole minutes for display, with a floor of one. A 90 s cap
                // gives 1.5, which rounds to 2. A 30 s cap gives 0.5, which rounds to 0 and is
                // lifted to 1. Math.Round defaults to banker's rounding, so 2.5 shows as 2.
                int capMin = Math.Max(1, (int)Math.Round(_recorder.CurrentMaxDuration.TotalMinutes));
                Raise(string.Format(Strings.Notify_AutoStop_TitleFormat, capMin),
                      string.Format(Strings.Notify_AutoStop_BodyFormat, capMin),
                      NotifyKind.Info);
                // This passes the current _active so End's kind guard matches and the normal
                // processing path runs with the partial capture.
                End(_active);
            }
            catch (Exception ex) { Log.Error(ex, "OnRecorderMaxDuration handler threw"); }
        });
    }

    /// <summary>Fires on every state transition: (isRecording, kind). Tray UI host subscribes.</summary>
    public event Action<bool, GestureKind>? RecordingChanged;

    /// <summary>Fires when processing (HTTP + inject) starts and completes. (busy, kind).</summary>
    public event Action<bool, GestureKind>? ProcessingChanged;

    /// <summary>
    /// Fires when the UI should explain a failure or a notable result. Never fires for
    /// transient "busy" states (already recording, already processing) — those are
    /// dropped silently to avoid spam.
    /// </summary>
    public event Action<string, string, NotifyKind>? Notify;

    /// <summary>Fires with the active gesture kind when a gesture ends without an inject (no audio, no text, HTTP fail, mis-tap).</summary>
    public event Action<GestureKind>? Failed;

    /// <summary>Raised when a read-aloud command returns text: (text, source name).</summary>
    public event Action<string, string>? ReadAloudRequested;

    /// <summary>Fires when a voice gesture lands while signed out, or the server rejects
    /// the session. Host should let the user sign in.</summary>
    public event Action? NotSignedIn;

    public bool IsRecording => _recording;

    /// <summary>
    /// Starts a capture. Returns false if already recording or the mic is unusable (in-use,
    /// unplugged, permission blocked) — caller should show an error and not expect Released.
    /// </summary>
    public bool Begin(GestureKind kind)
    {
        // Busy covers the whole processing chain after release, so a new gesture can't start while
        // a previous result is still being injected. These refusals raise no notification and no
        // Failed.
        if (_recording || _busy)
        {
            Log.Information("Gesture {Kind} ignored (recording={Rec} busy={Busy})",
                kind, _recording, _busy);
            return false;
        }
        // This returns false before the mic opens, so no RecordingChanged fires for a signed-out
        // attempt.
        if (!_account.SignedIn)
        {
            // Voice gestures need a signed-in account to round-trip through the server.
            // Short-circuit here so the mic doesn't even open, and prompt the sign-in instead.
            Log.Information("Gesture {Kind} while signed out → prompting sign-in", kind);
            NotSignedIn?.Invoke();
            return false;
        }
        if (kind == GestureKind.Command && !_workspaceGesture && TypedKeysAppList.IsTerminalForeground())
        {
            // Voice-edit reads the focused field, which terminals don't expose.
            string fp = TypedKeysAppList.ForegroundProcessNameForLog();
            Log.Information("✨ command refused — terminal foreground ({Proc})", fp);
            Raise(Strings.Notify_TerminalRefused_Title, Strings.Notify_TerminalRefused_Body, NotifyKind.Info);
            return false;
        }
        // State is only mutated after the recorder has actually started. A failed Start leaves
        // _recording false and _active unchanged.
        if (!_recorder.Start(CapFor(kind)))
        {
            Log.Warning("Gesture {Kind}: recorder.Start() failed (no mic / in use?)", kind);
            Raise(Strings.Notify_MicUnavailable_Title, Strings.Notify_MicUnavailable_Body, NotifyKind.Error);
            return false;
        }
        Log.Information("Gesture {Kind}: recording started", kind);
        _active = kind;
        _recording = true;
        // Snapshot BEFORE raising RecordingChanged so the flag is in place when subscribers react.
        _workspaceGesture = Workspace?.IsWorkspaceActive ?? false;
        RecordingChanged?.Invoke(true, kind);
        // Field capture starts now, not at End, so it overlaps the speech. The workspace route
        // supplies its own source, so it never captures.
        if (kind == GestureKind.Command && !_workspaceGesture)
            _captureTask = _injector.CaptureContextAsync(allowClipboardFallback: _settings.AllowClipboardFallback);
        return true;
    }

    // Dictation uses the account's record limit (in seconds, clamped to 1-30 minutes);
    // everything else gets the recorder's default cap.
    private TimeSpan CapFor(GestureKind kind)
    {
        // Only a positive limit applies, and it is clamped to 60–1800 s. For example, 45 becomes
        // 60 s, 3600 becomes 1800 s, and 0 or a negative value falls through to the recorder
        // default. Command and other kinds always get the default.
        if (kind == GestureKind.Dictate && _account.MaxRecordSec is > 0 and var s)
            return TimeSpan.FromSeconds(Math.Clamp(s, 60, 1800));
        return AudioRecorder.DefaultMaxDuration;
    }

    /// <summary>Toggle-mode entry. If recording via this same kind, ends; else begins.</summary>
    public void Toggle(GestureKind kind)
    {
        Log.Information("Toggle {Kind}: recording={Rec} active={Act} busy={Busy}",
                        kind, _recording, _active, _busy);
        // A second press of the same kind stops the capture. Together with End's kind check, this
        // keeps tap-toggle and hold-release on one path.
        if (_recording && _active == kind)
        {
            End(kind);
            return;
        }
        // Different-kind toggle while recording is ignored rather than cancelling that capture.
        if (_recording)
        {
            Log.Information("Toggle {Kind} ignored — recording {Active} in progress",
                            kind, _active);
            return;
        }
        Begin(kind);
    }

    /// <summary>Key-up entry: stops recording and kicks the transcribe+inject pipeline.</summary>
    public void End(GestureKind kind)
    {
        if (!_recording || _active != kind)
        {
            Log.Information("End({Kind}) no-op: recording={Rec} active={Act}",
                            kind, _recording, _active);
            return;
        }
        // _recording is cleared before the async run starts. The async method sets _busy
        // synchronously before its first await, so by the time End returns, Begin is already
        // blocked by _busy.
        _recording = false;
        Log.Information("Gesture {Kind}: released → processing", kind);
        RecordingChanged?.Invoke(false, kind);
        // Fire-and-forget: both pipelines catch everything themselves, so no exception escapes
        // into this discarded task.
        if (kind == GestureKind.Command)
            _ = RunCommandAsync();
        else
            _ = RunDictationAsync();
    }

    /// <summary>
    /// Aborts the in-flight gesture without sending the captured audio. Two phases:
    /// <list type="bullet">
    /// <item><description>Recording: aborts the recorder, drops the pending context capture
    /// and notifies the host that the gesture ended. The audio never reaches the server.</description></item>
    /// <item><description>Processing: cancels the CancellationTokenSource passed to the
    /// in-flight API call.</description></item>
    /// </list>
    /// No-op otherwise (no recording, no processing).
    /// </summary>
    public void Cancel()
    {
        if (_recording)
        {
            GestureKind kind = _active;
            _recording = false;
            // Clearing the route flag here matters because no pipeline runs after a cancel during
            // recording, so no finally block would reset it.
            _workspaceGesture = false;
            // Drop the pending Command capture too rather than awaiting it, so the cancel
            // isn't delayed; left unobserved, it completes off-thread.
            _captureTask = null;
            // A recorder that throws on abort must not stop the state reset and the
            // RecordingChanged event below, or the tray would stay in recording state.
            try { _recorder.Cancel(); }
            catch (Exception ex) { Log.Warning(ex, "Cancel: recorder abort threw"); }
            Log.Information("Gesture {Kind}: cancelled by user (Esc) — buffer discarded", kind);
            RecordingChanged?.Invoke(false, kind);
            Raise(Strings.Notify_AppName, Strings.Notify_RecordingCancelled, NotifyKind.Info);
            return;
        }
        // The pipeline's catch for OperationCanceledException raises nothing, so this is the only
        // notice the user gets for a processing cancel.
        if (_busy && _processingCts != null)
        {
            // The processing finally block may dispose the CTS between the null check and this
            // call. The race surfaces as ObjectDisposedException and is ignored.
            try { _processingCts.Cancel(); }
            catch (ObjectDisposedException) { /* processing thread already disposed it; nothing to do */ }
            catch (Exception ex) { Log.Warning(ex, "Cancel: processing CTS cancel threw"); }
            Log.Information("Processing: cancelled by user (Esc) — HTTP in-flight aborted");
            Raise(Strings.Notify_AppName, Strings.Notify_ProcessingCancelled, NotifyKind.Info);
            return;
        }
        Log.Information("Cancel no-op: not recording, not processing");
    }

    // ===== Dictation path =====
    private async Task RunDictationAsync()
    {
        // This guards against a second run if End is somehow reached while processing. It returns
        // before touching the CTS, so the running chain keeps its own CTS.
        if (_busy) return;
        _busy = true;
        // The CTS is created before the first await so an Esc during StopAsync already finds
        // something to cancel.
        _processingCts = new CancellationTokenSource();
        ProcessingChanged?.Invoke(true, GestureKind.Dictate);
        try
        {
            // A null result means nothing usable was recorded, for example a very short tap.
            var raw = await _recorder.StopAsync();
            if (raw == null)
            {
                Log.Information("Dictation: mis-tap (no audio captured)");
                Raise(Strings.Notify_DidntCatch_Title, Strings.Notify_DidntCatch_Body, NotifyKind.Info);
                Failed?.Invoke(GestureKind.Dictate);
                return;
            }
            DebugAudioRing.Save("dictate", raw.Data, ExtFromMime(raw.Mime));

            Log.Information("Dictation: POST /transcribe ({Bytes} B {Mime})",
                            raw.Data.Length, raw.Mime);
            var result = await _api.TranscribeAsync(raw, language: "auto", _processingCts.Token);
            Log.Information("Dictation: /transcribe ok={Ok} code={Code} chars={Chars}",
                            result.Ok, result.ErrorCode, result.Text.Length);

            if (result.Ok && !string.IsNullOrWhiteSpace(result.Text))
            {
                // Workspace route: the panel just takes the text. No paste, no clipboard touch.
                if (_workspaceGesture && Workspace != null)
                {
                    // The workspace gets the text directly and no paste occurs. The finally block
                    // still resets the route flag.
                    Workspace.AppendDictation(result.Text);
                    Log.Information("Dictation → Workspace ({Chars} chars)", result.Text.Length);
                    return;
                }

                bool pasted = await InjectAsync(result.Text);
                if (pasted)
                    Log.Information("Dictation injected ({Chars} chars, {Sec}s audio, mode={Mode})",
                                    result.Text.Length, result.DurationSec, _settings.InjectMode);
                else ReportPasteBlocked(result.Text, GestureKind.Dictate);
            }
            else if (result.Ok)
            {
                // ok=true with no text (silence / muffled input).
                Log.Information("Dictation: transcribe ok but empty text — no audio content");
                Raise(Strings.Notify_DidntCatch_Title, Strings.Notify_DidntCatch_Body, NotifyKind.Info);
                Failed?.Invoke(GestureKind.Dictate);
            }
            else
            {
                // Transcribe HTTP/model failure: same code-specific copy as the Command path.
                HandleApiError(result.ErrorCode, result.ErrorMessage, Strings.ApiError_TranscribeFailed);
                Failed?.Invoke(GestureKind.Dictate);
            }
        }
        catch (OperationCanceledException)
        {
            Log.Information("Dictation: cancelled mid-flight");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Dictation pipeline failed");
            Raise(Strings.Notify_AppName, Strings.Notify_SomethingWrong,
                  NotifyKind.Error);
            Failed?.Invoke(GestureKind.Dictate);
        }
        finally
        {
            // Both flags are cleared before ProcessingChanged fires, so a subscriber reacting to
            // "done" can immediately start a new gesture.
            _busy = false;
            _workspaceGesture = false;
            // The field is nulled right after disposal so a later Cancel sees no CTS, rather than
            // a disposed one, outside processing.
            try { _processingCts?.Dispose(); } catch (ObjectDisposedException) { }
            _processingCts = null;
            ProcessingChanged?.Invoke(false, GestureKind.Dictate);
        }
    }

    // ===== Command path (voice edit) =====
    // The focused-field capture started in Begin() runs while the user is still speaking;
    // here it is awaited after the recording stops and sent along with the audio.
    private async Task RunCommandAsync()
    {
        if (_busy) return;
        _busy = true;
        _processingCts = new CancellationTokenSource();
        ProcessingChanged?.Invoke(true, GestureKind.Command);
        try
        {
            var raw = await _recorder.StopAsync();
            if (raw != null)
                DebugAudioRing.Save("command", raw.Data, ExtFromMime(raw.Mime));

            // Workspace route: it supplies its own command source and applies the result itself.
            if (_workspaceGesture && Workspace != null)
            {
                if (raw == null)
                {
                    Log.Information("Command → Workspace: mis-tap (no audio captured)");
                    Raise(Strings.Notify_DidntCatch_Title, Strings.Notify_DidntCatch_Body, NotifyKind.Info);
                    Failed?.Invoke(GestureKind.Command);
                    return;
                }
                string ws = Workspace.GetCommandSource();
                // The workspace route sends only its own text as the buffer, with empty selection
                // and clipboard.
                var wr = await _api.CommandAsync(raw, ws, "", "", _processingCts!.Token);
                if (!wr.Ok)
                {
                    HandleApiError(wr.ErrorCode, wr.ErrorMessage, Strings.ApiError_CommandFailed);
                    // The workspace shows the error inline in addition to the tray notice from
                    // HandleApiError.
                    Workspace.ShowStatus(wr.ErrorMessage ?? Strings.ApiError_CommandFailed);
                    Failed?.Invoke(GestureKind.Command);
                    return;
                }
                Workspace.ApplyCommandResult(wr.Action, wr.Output, wr.Text, wr.Message);
                Log.Information("Command → Workspace action={Action} output={Output} ({Chars} chars)",
                                wr.Action, wr.Output, wr.Text.Length);
                return;
            }

            // The capture is awaited before the mis-tap check so that _captureTask is always
            // drained and cleared, even when no audio came back. No capture task, as after a
            // Cancel, yields an empty context.
            TextInjector.Captured capture = _captureTask != null
                ? await SafeCaptureAsync(_captureTask)
                : new TextInjector.Captured("", "", "", false, null);
            _captureTask = null;

            if (raw == null)
            {
                Log.Information("Command: mis-tap (no audio captured)");
                Raise(Strings.Notify_DidntCatch_Title, Strings.Notify_DidntCatch_Body, NotifyKind.Info);
                Failed?.Invoke(GestureKind.Command);
                return;
            }
            // Nothing in the field, nothing selected and no clipboard fallback: tell the user
            // the field couldn't be read instead of staying silent.
            if (string.IsNullOrEmpty(capture.Buffer) && string.IsNullOrEmpty(capture.Selection)
                && !_settings.AllowClipboardFallback && !capture.CaretPreserved)
            {
                Raise(Strings.Notify_FieldUnreadable_Title, Strings.Notify_FieldUnreadable_Body, NotifyKind.Info);
            }

            // When the caret position is known, EmailQuoteProtection may mark the buffer at
            // the caret so the quoted email part is kept as it is. A different instance
            // coming back means markers were inserted.
            string buffer = capture.Buffer;
            bool emailQuoteMarked = false;
            if (capture.CursorOffset is int caret)
            {
                string marked = EmailQuoteProtection.ComposeMarkedBuffer(buffer, caret);
                // ComposeMarkedBuffer returns the same instance when it adds nothing, so a
                // reference check, rather than a content check, tells whether markers were
                // inserted.
                if (!ReferenceEquals(marked, buffer))
                {
                    Log.Information("Command: email-quote detected, injecting CURSOR + FROZEN-BELOW markers (caret={Caret}, buffer {Old} -> {New} chars)",
                                    caret, buffer.Length, marked.Length);
                    buffer = marked;
                    emailQuoteMarked = true;
                }
                else
                {
                    // Caret was available but no email-quote pattern matched; log the buffer
                    // edges to tell "no quote present" from "pattern not recognised".
                    Log.Information("Command: caret={Caret} known but no email-quote pattern matched. Buffer len={Len}, prefix=\"{Prefix}\", suffix=\"{Suffix}\"",
                        caret, buffer.Length,
                        BufferSnippet(buffer, 0,             60),
                        BufferSnippet(buffer, Math.Max(0, buffer.Length - 60), 60));
                }
            }
            else
            {
                // Without the caret offset the buffer can't be marked.
                Log.Information("Command: capture.CursorOffset is null - email-quote marker injection skipped (ValuePattern-only or UIA capture-offset path threw). Buffer len={Len}",
                                capture.Buffer.Length);
            }

            Log.Information("Command: POST /command ({Bytes} B {Mime}, buffer={Buf} sel={Sel} clip={Clip})",
                            raw.Data.Length, raw.Mime, buffer.Length, capture.Selection.Length, capture.Clipboard.Length);
            var r = await _api.CommandAsync(raw, buffer, capture.Selection, capture.Clipboard, _processingCts!.Token);
            Log.Information("Command: /command ok={Ok} code={Code} action={Action} output={Output} src={Src}",
                            r.Ok, r.ErrorCode, r.Action, r.Output ?? "null", r.SourceName ?? "null");
            if (!r.Ok)
            {
                HandleApiError(r.ErrorCode, r.ErrorMessage, Strings.ApiError_CommandFailed);
                Failed?.Invoke(GestureKind.Command);
                return;
            }
            // emailQuoteMarked is passed on so the result is placed above the quote and not across
            // it.
            await ApplyCommandResult(r, capture.CaretPreserved, emailQuoteMarked);
        }
        catch (OperationCanceledException)
        {
            Log.Information("Command: cancelled mid-flight");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Command pipeline failed");
            Raise(Strings.Notify_AppName, Strings.Notify_SomethingWrong,
                  NotifyKind.Error);
            Failed?.Invoke(GestureKind.Command);
        }
        finally
        {
            _busy = false;
            _workspaceGesture = false;
            try { _processingCts?.Dispose(); } catch (ObjectDisposedException) { }
            _processingCts = null;
            ProcessingChanged?.Invoke(false, GestureKind.Command);
        }
    }

    // Awaits the capture with a 2.5s cap so a hung capture can't park the post-processing
    // path. On timeout or any Task fault, falls back to an empty Captured.
    private static async Task<TextInjector.Captured> SafeCaptureAsync(Task<TextInjector.Captured> capture)
    {
        try
        {
            // On timeout the capture task is abandoned, not cancelled. It may still finish later
            // unobserved.
            var done = await Task.WhenAny(capture, Task.Delay(2500));
            // Awaiting the completed task rethrows its fault into the catch below, so a faulted
            // capture also degrades to an empty context.
            if (ReferenceEquals(done, capture)) return await capture;
            Log.Warning("Command: context capture timed out");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Command: context capture failed");
        }
        return new TextInjector.Captured("", "", "", false, null);
    }

    private async Task ApplyCommandResult(ApiClient.CommandResult r, bool caretPreserved,
                                          bool outboundHadFrozenBelow = false)
    {
        // When the outbound buffer carried the email-quote markers, the result is inserted at
        // the cursor, unless the server asked for a copy only ("clipboard"), which stays.
        string effectiveOutput = r.Output;
        // Any other output, including null, is overridden when markers were sent, because
        // replacing the whole field would also overwrite the quoted part.
        if (outboundHadFrozenBelow && r.Output != "insert_at_cursor" && r.Output != "clipboard")
        {
            Log.Information("Command: client-side override - outbound had FROZEN-BELOW marker, forcing output=insert_at_cursor (server returned {Original} for action={Action}, src={Src})",
                r.Output ?? "null", r.Action, r.SourceName);
            effectiveOutput = "insert_at_cursor";
        }
        switch (r.Action)
        {
            case "no_source":
                Raise(Strings.Notify_NothingToWork_Title,
                      Strings.Notify_NothingToWork_Body,
                      NotifyKind.Info);
                return;

            case "unclear":
                Raise(Strings.Notify_DidntCatch_Title,
                      Strings.Notify_DidntCatch_Body,
                      NotifyKind.Info);
                return;

            case "vocab_add":
            {
                // The status decides severity; the server message is shown when present.
                Log.Information("Command: vocab_add status={Status}", r.VocabStatus ?? "null");
                string title = Strings.Settings_Style_TabVocab;
                // A whitespace-only server message counts as absent. An unknown or null status is
                // shown as a warning.
                string msg = string.IsNullOrWhiteSpace(r.Message)
                    ? Strings.Settings_Style_VocabNote : r.Message;
                NotifyKind kind = r.VocabStatus switch
                {
                    "added"   => NotifyKind.Success,
                    "exists"  => NotifyKind.Info,
                    _         => NotifyKind.Warning,
                };
                Raise(title, msg, kind);
                return;
            }

            case "undo":
                if (await _injector.UndoAsync())
                    Raise(Strings.Notify_UndoSent_Title, Strings.Notify_UndoSent_Body, NotifyKind.Success);
                else Raise(Strings.Notify_UndoUnavailable_Title, Strings.Notify_UndoUnavailable_Body, NotifyKind.Warning);
                return;

            case "clear":
                Raise(Strings.Notify_ClearUnavailable_Title, Strings.Notify_ClearUnavailable_Body, NotifyKind.Info);
                return;

            case "type_clipboard_delayed":
                // Countdown, then type the clipboard via Unicode keystrokes. Esc during the
                // countdown cancels the typing along with the processing.
                await RunTypeClipboardDelayed(Math.Clamp(r.DelaySec, 0, 60), _processingCts!.Token);
                return;

            case "tts_speak":
                // The server returned the text to read; the host opens the player.
                if (string.IsNullOrWhiteSpace(r.Text))
                {
                    // An empty read is explained by its source. Any source other than "clipboard",
                    // including null, gets the field wording.
                    bool clipSource = r.SourceName == "clipboard";
                    Raise(clipSource ? Strings.Notify_NothingToRead_Title : Strings.Notify_NothingToReadField_Title,
                          clipSource ? Strings.Notify_NothingToRead_Body : Strings.Notify_NothingToReadField_Body,
                          NotifyKind.Info);
                    return;
                }
                // A null source name is reported to the host as "field".
                ReadAloudRequested?.Invoke(r.Text, r.SourceName ?? "field");
                return;
        }

        // Every action handled above has returned by this point. Any other action with empty text
        // is dropped without a notice and without Failed.
        if (string.IsNullOrEmpty(r.Text)) return;

        switch (effectiveOutput)
        {
            case "clipboard":
                // User explicitly chose copy-only. Respect it — no keystroke.
                await _injector.WriteResultClipboardAsync(r.Text);
                Raise(Strings.Notify_Copied_Title,
                      Strings.Notify_Copied_Body,
                      NotifyKind.Success);
                break;

            case "insert_at_cursor":
            {
                // With a preserved caret or a marked email quote the text goes in at the
                // caret; otherwise the whole field is selected first so the paste replaces it.
                bool preserved = caretPreserved || outboundHadFrozenBelow;
                var flags = preserved
                    ? TextInjector.PrePaste.None
                    : TextInjector.PrePaste.SelectAll;

                // With a marked email quote, select the draft area above the quote first so
                // the paste replaces it and the quote below stays intact.
                if (outboundHadFrozenBelow)
                {
                    // When the selection fails, the flags stay None, so the paste lands at the
                    // caret and appends rather than replacing.
                    bool selAbove = await _injector.TrySelectAboveEmailQuoteAsync();
                    Log.Information("Command: UIA Select-above-quote {Result} (outbound had FROZEN-BELOW)",
                                        selAbove ? "succeeded — paste will REPLACE the draft area" : "failed — fallback to insert_at_cursor (APPEND)");
                }
                var gotPasted = await InjectAsync(r.Text, flags);
                if (!gotPasted)
                {
                    ReportPasteBlocked(r.Text, GestureKind.Command);
                    return;
                }
                break;
            }

            default:
                // Try to select the draft area above an email quote first; if there is none,
                // select all so the paste replaces the field.
                if (await _injector.TrySelectAboveEmailQuoteAsync())
                {
                    Log.Information("Command(cursor branch): defensive Select-above-quote " +
                                    "succeeded — paste will REPLACE the draft area, quote below preserved");
                    var gotPasted = await InjectAsync(r.Text, TextInjector.PrePaste.None);
                    if (!gotPasted)
                    {
                        ReportPasteBlocked(r.Text, GestureKind.Command);
                        return;
                    }
                    break;
                }
                bool landed = await InjectAsync(r.Text, TextInjector.PrePaste.SelectAll);
                if (!landed) { ReportPasteBlocked(r.Text, GestureKind.Command); return; }
                break;
        }

        Log.Information("Command applied action={Action} output={Output}{Override} src={Src} ({Chars} chars)",
                        r.Action, effectiveOutput, effectiveOutput != r.Output ? " (client-override from " + r.Output + ")" : "", r.SourceName, r.Text.Length);
    }

    public async Task RunTypeClipboardDelayed(int delaySec, CancellationToken ct = default)
    {
        var text = await _injector.ReadOrRememberedClipboardTextAsync();
        if (string.IsNullOrEmpty(text))
        {
            Raise(Strings.Notify_ClipboardEmpty_Title, Strings.Notify_ClipboardEmpty_BodyVoice,
                  NotifyKind.Info);
            return;
        }
        Log.Information("Voice type-clipboard: queued {Chars} chars, delay={Delay}s",
                        text.Length, delaySec);
        // A zero delay types immediately with no countdown notice.
        if (delaySec > 0)
        {
            Raise(string.Format(Strings.Notify_TypeClipboardCountdown_TitleFormat, delaySec),
                  string.Format(Strings.Notify_TypeClipboardCountdown_BodyFormat, text.Length),
                  NotifyKind.Info);
        }
        // Seconds become milliseconds here: 5 s gives 5000 ms. Uppercase is always skipped on this
        // path regardless of the UseVkForLetters setting.
        bool ok = await _injector.TypeUnicodeAsync(text, preDelayMs: delaySec * 1000, skipUppercase: true, ct);
        if (!ok)
            Raise(Strings.Notify_TypingBlocked_Title,
                  Strings.Notify_TypingBlocked_Body, NotifyKind.Warning);
    }

    /// <summary>Single notification for a failed or blocked inject, using whichever failure TextInjector just recorded. Raises Failed too.</summary>
    private void ReportPasteBlocked(string text, GestureKind kind)
    {
        // LastFailure is read straight after the failed inject, so it must not be overwritten by
        // another injector call in between.
        switch (_injector.LastFailure)
        {
            case TextInjector.InjectFailure.PasteRefused:
                Log.Warning("Paste blocked by target window — result left on clipboard ({Chars} chars)", text.Length);
                Raise(Strings.Notify_PasteBlocked_Title, Strings.Notify_PasteBlocked_Body, NotifyKind.Warning);
                break;
            case TextInjector.InjectFailure.ClipboardBusy:
                Log.Warning("Paste skipped, the clipboard was held by another program — result left on clipboard ({Chars} chars)", text.Length);
                Raise(Strings.Notify_ClipboardBusy_Title, Strings.Notify_ClipboardBusy_Body, NotifyKind.Warning);
                break;
            case TextInjector.InjectFailure.KeysRefused:
                Log.Warning("Typed keys refused by target window — the result is lost ({Chars} chars)", text.Length);
                Raise(Strings.Notify_TypingBlocked_Title, Strings.Notify_TypingBlocked_Body, NotifyKind.Warning);
                break;
            default:
                Log.Warning("Injection failed and nothing is on the clipboard — the result is lost ({Chars} chars)", text.Length);
                Raise(Strings.Notify_PasteFailed_Title, Strings.Notify_PasteFailed_Body, NotifyKind.Warning);
                break;
        }
        Failed?.Invoke(kind);
    }

    private void HandleApiError(int code, string? serverMsg, string fallback)
    {
        Log.Warning("API error code={Code} msg={Msg}", code, serverMsg);
        switch (code)
        {
            case 401:
                // Marking the account signed out makes the next Begin prompt for sign-in before
                // opening the mic.
                _account.SignedIn = false;
                NotSignedIn?.Invoke();
                Raise(Strings.ApiError_SignedOut_Title, Strings.ApiError_SignedOut_Body, NotifyKind.Warning);
                break;
            case 402:
                // Command limit reached.
                Raise(Strings.ApiError_CommandLimit_Title,
                      serverMsg ?? Strings.ApiError_CommandLimit_Body, NotifyKind.Warning);
                break;
            case 403:
                // Usage limit reached. The server message is shown verbatim when present.
                Raise(Strings.ApiError_LimitReached_Title,
                      serverMsg ?? Strings.ApiError_LimitReached_Body, NotifyKind.Warning);
                break;
            case 429:
                Raise(Strings.ApiError_RateLimited_Title,
                      serverMsg ?? Strings.ApiError_RateLimited_Body, NotifyKind.Warning);
                break;
            default:
                Raise(Strings.Notify_AppName,
                      serverMsg ?? fallback, NotifyKind.Error);
                break;
        }
    }

    private void Raise(string title, string message, NotifyKind kind) =>
        Notify?.Invoke(title, message, kind);

    // Routes a text injection through the user's chosen mode:
    //   ByApp      -- resolves to TypedKeys when the foreground app is on the typed-keys
    //                 list, otherwise to Clipboard.
    //   TypedKeys  -- Unicode keystrokes; UseVkForLetters is passed through.
    //   any other  -- paste, with the requested pre-paste selection.
    private Task<bool> InjectAsync(string text,
                                     TextInjector.PrePaste prePaste = TextInjector.PrePaste.None)
    {
        InjectMode mode = _settings.InjectMode;

        if (mode == InjectMode.ByApp)
        {
            // Foreground matching is done at inject time, not at gesture start, so it reflects
            // whichever app has focus when the text arrives.
            bool isEditor = _typedKeysApps.ForegroundMatches();
            string fgProc = TypedKeysAppList.ForegroundProcessNameForLog();
            mode = isEditor ? InjectMode.TypedKeys : InjectMode.Clipboard;
            Log.Information("InjectAsync: ByApp → {Resolved} (foreground={Fg} {Reason})",
                mode, fgProc, isEditor ? "matched" : "no match");
        }

        if (mode == InjectMode.TypedKeys)
            return _injector.TypeUnicodeAsync(text, preDelayMs: 0, skipUppercase: _settings.UseVkForLetters);
        return _injector.PasteAsync(text, prePaste);
    }

    // File extension for the debug audio dump.
    private static string ExtFromMime(string mime) => mime switch
    {
        "audio/mp4" => "m4a",
        "audio/wav" => "wav",
        _           => "bin",
    };

    // For logging command context: renders a slice of the buffer with line breaks escaped,
    // so the log shows the edges of a long buffer without dumping all of it.
    private static string BufferSnippet(string s, int start, int length)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // A start past the end yields an empty slice instead of a range exception. For example, a
        // 30-char buffer with start 60 returns "".
        if (start >= s.Length) return "";
        int end = Math.Min(s.Length, start + length);
        // "\r\n" is replaced first so a Windows line break logs as one escaped \n, not two.
        return s[start..end].Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
    }
}
