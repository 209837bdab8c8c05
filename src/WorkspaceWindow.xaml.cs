using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ElsaNix.Windows.Resources;
using ElsaNix.Windows.Services;
using Serilog;

namespace ElsaNix.Windows;

// The Workspace is the single big editor window behind the Workspace hotkey. It loads the best
// source text it can find (the foreground selection / focused element captured before the window
// was raised, the clipboard, or a dropped/pasted audio or document file) into the Source box.
// Commands run by the shared backend read their source through IWorkspaceContext and write
// their result back into the Result pane.
public partial class WorkspaceWindow : Window, IWorkspaceContext
{
    // Accent color of the outline around the pane the next command reads from.
    private static readonly Brush TargetBrush = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
    // Fallback for the *neutral* (non-focused) pane border if the `Brush.Border` theme resource
    // isn't found.
    private static readonly Brush NeutralFallback = new SolidColorBrush(Color.FromRgb(0x2C, 0x2F, 0x3C));

    private static readonly string[] AudioExtensions = { ".m4a", ".mp4", ".mp3", ".wav", ".ogg", ".opus", ".aac", ".flac" };
    private static readonly string[] DocumentExtensions = { ".pdf", ".doc", ".docx", ".rtf", ".odt", ".txt", ".md", ".csv", ".log" };

    private bool _sourceProcessed;       // true = a transform was applied (outline traces Result); false = outline on Source
    private volatile bool _active;       // tracked via Activated/Deactivated; fallback for IsWorkspaceActive
    private volatile bool _visible;      // tracked via IsVisibleChanged ("X" hides to tray, doesn't close)
    private bool _allowClose;            // OnClosing hides to the tray instead of closing, unless the app is shutting down (CloseForExit below)
    private readonly ApiClient? _api;    // the shared backend; null for the design-time/test constructor below
    private bool _lastReadSource = true; // which pane the last GetCommandSource read from (true = Source)
    private bool _freshHotkeyOpen;       // true only for the press that *shows* the window, consumed on the next show
    private string _capturedForeground = ""; // the foreground selection/focused-element text captured before raising, kept for the chip while the window stays open
    private const long MaxDocumentBytes = 20L * 1024 * 1024; // 20 MB — refuse larger files locally, without a round-trip

    public WorkspaceWindow() : this(null! /* design-time / test — Render() only, no API */)
    {
    }

    public WorkspaceWindow(ApiClient api)
    {
        _api = api;
        InitializeComponent();

        Activated += (_, _) => { _active = true; RebuildSourceChips(); };
        Deactivated += (_, _) => { _active = false; };
        IsVisibleChanged += (_, _) =>
        {
            _visible = IsVisible;
            if (IsVisible) OnShown();
        };

        // A pasted audio or document file is transcribed/extracted into the Source box instead
        // of being pasted as its path.
        DataObject.AddPastingHandler(SourceBox, OnSourcePaste);

        Render();
    }

    // MARK: IWorkspaceContext

    public bool IsWorkspaceActive
    {
        get
        {
            // A hidden window is never reported as active, even if a stale activation flag says
            // otherwise.
            if (!_visible) return false;
            // _active is set only from this window's own Activated/Deactivated handlers, which
            // can be delivered out of order or missed across focus transfers and the hide-to-tray
            // path — leaving it stale "true". So check the *actual* foreground window instead.
            try
            {
                // The handle is read on the UI thread, since callers may be off it.
                var h = Dispatcher.Invoke(() => new WindowInteropHelper(this).Handle);
                // Before the first Show there is no HWND, so the foreground comparison cannot be
                // made yet.
                if (h == IntPtr.Zero) return _active; // no HWND yet — fallback
                return GetForegroundWindow() == h;
            }
            catch { return _active; }
        }
    }

    public string GetCommandSource()
    {
        // Runs on the UI thread because the callers may be off it and both TextBoxes are read
        // here. It also records which pane was read, and ApplyCommandResult relies on that record.
        return Dispatcher.Invoke(() =>
        {
            var source = SourceBox.Text ?? "";
            var result = ResultBox.Text ?? "";
            // The Result pane is read only while it is the marked target and holds non-blank text.
            // A whitespace-only result falls back to Source even though the outline still marks
            // Result.
            if (_sourceProcessed && result.Trim().Length > 0)
            {
                _lastReadSource = false;
                return result;
            }
            _lastReadSource = true;
            return source;
        });
    }

    public void ApplyCommandResult(string action, string output, string text, string? message = null)
    {
        Dispatcher.Invoke(() =>
        {
            switch (action)
            {
                case "vocab_add":
                    // The backend handles the vocabulary change; only its message is shown.
                    SetStatus(message ?? "");
                    return;
                case "no_source":
                    SetStatus(Strings.Workspace_Status_NoSource);
                    return;
                case "unclear":
                    SetStatus(Strings.Workspace_Status_Unclear);
                    return;
                case "undo":
                    SetStatus(Strings.Workspace_Status_UndoUnavailable);
                    return;
                case "clear":
                    ResultBox.Text = "";
                    _sourceProcessed = false;
                    SetStatus(Strings.Workspace_Status_Cleared);
                    Render();
                    return;
            }
            // Empty output is dropped after the status-only actions run, so an empty result never
            // clears the Result pane. Only the "clear" action does that.
            if (string.IsNullOrEmpty(text)) return;

            if (output == "clipboard")
            {
                TrySetClipboard(text);
                SetStatus(Strings.Workspace_Status_ResultCopied);
            }
            else if (output == "insert_at_cursor")
            {
                // Insert at the Result pane's caret.
                var caret = Math.Clamp(ResultBox.CaretIndex, 0, ResultBox.Text.Length);
                ResultBox.Text = ResultBox.Text.Insert(caret, text);
                ResultBox.CaretIndex = caret + text.Length;
                // The result is promoted to the command source only when the command read from
                // Source. If it read from Result, the flag is left as it was, and it is already
                // true in that case.
                if (_lastReadSource) _sourceProcessed = true;
                SetStatus("");
            }
            else // any other output replaces the result
            {
                ResultBox.Text = text;
                if (_lastReadSource) _sourceProcessed = true;
                ResultBox.CaretIndex = ResultBox.Text.Length;
                SetStatus("");
            }
            FocusResult();
            Render();
        });
    }

    public void AppendDictation(string text)
    {
        Dispatcher.Invoke(() =>
        {
            if (string.IsNullOrEmpty(text)) return;
            // Dictation goes to Source only while Source has keyboard focus. In every other case,
            // including when neither box is focused, it goes to Result.
            var box = SourceBox.IsKeyboardFocused ? SourceBox : ResultBox;
            var caret = Math.Clamp(box.CaretIndex, 0, box.Text.Length);
            // A space is inserted only when the caret follows a non-whitespace character. For
            // example, "hello|" plus "world" gives "hello world", while text at position 0 or
            // after a newline gets no separator.
            var sep = caret > 0 && !char.IsWhiteSpace(box.Text[caret - 1]) ? " " : "";
            box.Text = box.Text.Insert(caret, sep + text);
            box.CaretIndex = caret + sep.Length + text.Length;
            box.Focus();
        });
    }

    public void ShowStatus(string message)
    {
        Dispatcher.Invoke(() => SetStatus(message));
    }

    // MARK: Open / open-chips

    // Called (via IsVisibleChanged) each time the window shows. The capture for THIS press was
    // handed over by PrepareFromHotkey just before Show(); `_freshHotkeyOpen` consumes that flag
    // so a later re-show keeps the user's current edits instead of reloading. Chips are always
    // rebuilt on show — the clipboard may have changed since the last show.
    private void OnShown()
    {
        // Every show starts with Source as the target, whatever the state was when the window was
        // hidden. Edits in both panes are kept.
        _sourceProcessed = false;
        RebuildSourceChips();

        // The hotkey flag is honoured only when Source is blank or whitespace, so typed text is
        // never overwritten. The flag is cleared below in every case, so a later non-hotkey show
        // never reuses it.
        if (_freshHotkeyOpen && string.IsNullOrWhiteSpace(SourceBox.Text))
        {
            // Fresh open with an empty Source box (never clobbers real/typed work): prefer the
            // captured foreground text, then clipboard text, then a copied audio file, which is
            // transcribed.
            if (!string.IsNullOrWhiteSpace(_capturedForeground))
            {
                SourceBox.Text = _capturedForeground;
            }
            else if (TryReadClipboardText(out var clip))
            {
                SourceBox.Text = clip;
            }
            else if (TryReadClipboardAudioFile(out var filePath))
            {
                // This is fire-and-forget. The status line reports the outcome, and the Source box
                // is filled later when the backend answers, even if the user has typed there in
                // the meantime.
                _ = TranscribeFileToSourceAsync(filePath);
            }
        }
        _freshHotkeyOpen = false;
        Render();
    }

    // Called right before Show() when a hotkey press raises the window, so `OnShown` sees the
    // captured text as fresh and applies it.
    public void PrepareFromHotkey(string foregroundText, string clipboardText)
    {
        _capturedForeground = foregroundText ?? "";
        _freshHotkeyOpen = true;
    }

    // Rebuild the source chips every time the window is shown or activated. One button per
    // source: "Focused value" only while a foreground value is captured, "Clipboard" only while
    // clipboard text or a copied audio file is available.
    private void RebuildSourceChips()
    {
        var hasFocused = !string.IsNullOrWhiteSpace(_capturedForeground);
        var hasClipboardText = TryReadClipboardText(out _);
        var hasClipboardAudio = TryReadClipboardAudioFile(out var audioPath);

        StandardChip.Visibility = hasFocused ? Visibility.Visible : Visibility.Collapsed;
        // The audio label and file-name tooltip are used only when the clipboard holds no usable
        // text. When both are present, text wins, which matches the order LoadFromClipboard uses.
        if (hasClipboardAudio && !hasClipboardText)
        {
            ClipboardChip.Content = Strings.Workspace_Chip_ClipboardAudio;
            ClipboardChip.ToolTip = Path.GetFileName(audioPath);
        }
        else
        {
            ClipboardChip.Content = Strings.Workspace_Chip_Clipboard;
            ClipboardChip.ToolTip = null;
        }
        ClipboardChip.Visibility = (hasClipboardText || hasClipboardAudio) ? Visibility.Visible : Visibility.Collapsed;
    }

    // Short peek at the clipboard for a nonblank plain-text payload. Read only — never modifies
    // the clipboard.
    private static bool TryReadClipboardText(out string text)
    {
        text = "";
        try
        {
            if (Clipboard.ContainsText())
            {
                var plain = Clipboard.GetText();
                if (!string.IsNullOrWhiteSpace(plain))
                {
                    text = plain;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Workspace: clipboard peek failed");
        }
        return false;
    }

    // A copied audio file's path (Explorer's Ctrl+C on an audio file). Only the first audio file
    // in the drop list counts.
    private static bool TryReadClipboardAudioFile(out string filePath)
    {
        filePath = "";
        try
        {
            if (!Clipboard.ContainsFileDropList()) return false;
            foreach (var path in Clipboard.GetFileDropList())
            {
                if (!string.IsNullOrEmpty(path) && IsAudioFile(path))
                {
                    filePath = path;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Workspace: clipboard file-drop peek failed");
        }
        return false;
    }

    // MARK: Source / result editing

    // The Standard chip fills the Source box with the captured foreground text.
    private void OnLoadStandard(object sender, RoutedEventArgs e)
    {
        // IsNullOrEmpty differs from the chip's whitespace test, so a whitespace-only capture can
        // still load if this handler is reached.
        if (string.IsNullOrEmpty(_capturedForeground)) return;
        SourceBox.Text = _capturedForeground;
        SetStatus(Strings.Workspace_Status_LoadedFromFocused);
    }

    private void OnLoadClipboardChip(object sender, RoutedEventArgs e)
    {
        LoadFromClipboard();
    }

    // Explicit clipboard intake: plain text first, then a copied audio file, which is
    // transcribed instead of being pasted as its path text.
    private void LoadFromClipboard()
    {
        if (TryReadClipboardText(out var text))
        {
            SourceBox.Text = text;
            SetStatus(Strings.Workspace_Status_LoadedFromClipboard);
            return;
        }
        if (TryReadClipboardAudioFile(out var filePath))
        {
            _ = TranscribeFileToSourceAsync(filePath);
            return;
        }
        SetStatus(Strings.Workspace_Status_ClipboardEmpty);
    }

    // Editing the source makes it the command source again.
    private void OnSourceChanged(object sender, TextChangedEventArgs e)
    {
        _sourceProcessed = false;
        Render();
    }

    // An emptied result (e.g. Ctrl+A → Del) hands the command source back to the Source pane.
    private void OnResultChanged(object sender, TextChangedEventArgs e)
    {
        // Only a fully emptied result hands the target back. Partial edits keep the current
        // target.
        if (string.IsNullOrEmpty(ResultBox.Text)) _sourceProcessed = false;
        Render();
    }

    private void OnSourceFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _sourceProcessed = false;
        Render();
    }

    // Clicking into the result pane counts as the user taking the result back as the
    // command source — outline lands on the result pane, source pane relaxes — so keyboard
    // focus and mouse interaction with the result matter the same way.
    private void OnResultFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        PromoteResult();
    }

    private void OnResultClick(object sender, MouseButtonEventArgs e)
    {
        PromoteResult();
    }

    private void PromoteResult()
    {
        // An empty Result pane can never become the command source, so clicks and focus on it do
        // nothing.
        if (!string.IsNullOrEmpty(ResultBox.Text))
        {
            _sourceProcessed = true;
            Render();
        }
    }

    // Explicit source selector — a nudge for "no result yet, I want to dictate against the
    // source" without leaving the result pane.
    private void OnSetSource(object sender, RoutedEventArgs e)
    {
        _sourceProcessed = false;
        Render();
    }

    // Explicit result selector — the same "take the result back as the source" gesture
    // clicking in the pane does.
    private void OnSetResult(object sender, RoutedEventArgs e)
    {
        PromoteResult();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Setting Text raises OnResultChanged, which already resets the target. The explicit reset
        // below keeps the state right regardless of the order of those calls.
        ResultBox.Text = "";
        _sourceProcessed = false;
        SetStatus("");
        Render();
        FocusResult();
    }

    private void FocusResult()
    {
        if (!ResultBox.IsKeyboardFocused) ResultBox.Focus();
    }

    // MARK: Status line + clipboard

    private void SetStatus(string msg)
    {
        StatusLine.Text = msg;
    }

    private static void TrySetClipboard(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // The second argument keeps the data on the clipboard after the app exits. A clipboard
        // locked by another process throws, and that failure is logged rather than surfaced.
        try { Clipboard.SetDataObject(text, true); }
        catch (Exception ex) { Log.Warning(ex, "Workspace: clipboard set failed"); }
    }

    // MARK: Pane outlines

    private void Render()
    {
        SourceStroke.Stroke = _sourceProcessed ? NeutralBrush : TargetBrush;
        ResultStroke.Stroke = _sourceProcessed ? TargetBrush : NeutralBrush;
        SetSourceBtn.Opacity = _sourceProcessed ? 0.5 : 1.0;
        SetResultBtn.Opacity = _sourceProcessed ? 1.0 : 0.5;

        var hasResult = !string.IsNullOrEmpty(ResultBox.Text);
        ClearBtn.IsEnabled = hasResult;
        ClearBtn.Opacity = hasResult ? 1 : 0.4;
    }

    /// <summary>
    /// This is resolved on each Render, so a theme change takes effect the next time the outlines
    /// are drawn.
    /// </summary>
    private Brush NeutralBrush => TryFindResource("Brush.Border") as Brush ?? NeutralFallback;

    // OnClosing hides to the tray instead of actually closing, unless CloseForExit() was called
    // (the app is really shutting down).
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            // Cancelling and hiding keeps the instance alive for the next hotkey press. The
            // IsVisibleChanged handler then clears _visible.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    public void CloseForExit()
    {
        // This must be set before Close, otherwise OnClosing would cancel and hide again.
        _allowClose = true;
        Close();
    }

    // Bring the Workspace to the foreground with keyboard focus on the source box. `Activate()` alone is
    // not enough from a hotkey: Windows' foreground lock (this app was not the last input-receiving app)
    // makes SetForegroundWindow a silent no-op. So this thread's input is briefly attached to the
    // foreground window's thread (OS thread ids, not managed ones) around BringWindowToTop /
    // SetForegroundWindow / Activate, and detached again in `finally`.
    public void BringToFrontAndFocus()
    {
        Dispatcher.Invoke(() =>
        {
            // Only restore a *minimized* window.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            var handle = new WindowInteropHelper(this).Handle;
            // Activate is used here only as a fallback, because the Win32 foreground calls need a
            // real handle.
            if (handle == IntPtr.Zero) { Activate(); return; }   // no HWND yet — last resort

            var foreground = GetForegroundWindow();
            if (foreground == handle)
            {
                SourceBox.Focus();                                // already foreground — just restore keyboard focus
                return;
            }

            // AttachThreadInput bracket around the foreground calls, detached in `finally`.
            var current = GetCurrentThreadId();
            // A zero foreground thread means there is no foreground window to attach to. In that
            // case the calls below run unattached.
            var foregroundThread = foreground != IntPtr.Zero ? GetWindowThreadProcessId(foreground, out _) : 0u;
            var attached = false;
            try
            {
                // A thread cannot attach input to itself, so attaching is skipped when the
                // foreground window belongs to this UI thread.
                if (foregroundThread != 0 && foregroundThread != current)
                    attached = AttachThreadInput(current, foregroundThread, true);

                BringWindowToTop(handle);
                SetForegroundWindow(handle);                      // now on this (attached) thread's input queue
                Activate();                                       // WPF-level activation
            }
            finally
            {
                // Detaching happens only if the attach succeeded. Leaving threads attached would
                // keep their input state shared after this call.
                if (attached)
                    AttachThreadInput(current, foregroundThread, false);
            }

            // Direct keyboard focus, independent of z-order/visibility state.
            SourceBox.Focus();
            Keyboard.Focus(SourceBox);
        });
    }

    // MARK: File intake (drop / paste / external request)

    internal static bool IsAudioFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            // A path with no extension yields an empty string, which matches no entry. Malformed
            // paths are treated as not audio.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return Array.IndexOf(AudioExtensions, ext) >= 0;
        }
        catch { return false; }
    }

    internal static bool IsDocumentFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return Array.IndexOf(DocumentExtensions, ext) >= 0;
        }
        catch { return false; }
    }

    private static string MimeForAudio(string path)
    {
        // Extensions missing from this list map to a generic binary type, which is left for the
        // backend to handle.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".m4a":
            case ".mp4":
            case ".aac":
                return "audio/mp4";
            case ".mp3":
                return "audio/mpeg";
            case ".wav":
                return "audio/wav";
            case ".ogg":
            case ".opus":
                return "audio/ogg";
            case ".flac":
                return "audio/flac";
            default:
                return "application/octet-stream";
        }
    }

    private static string MimeForDocument(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".pdf":
                return "application/pdf";
            case ".doc":
                return "application/msword";
            case ".docx":
                return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            case ".rtf":
                return "application/rtf";
            case ".odt":
                return "application/vnd.oasis.opendocument.text";
            case ".txt":
            case ".log":
                return "text/plain";
            case ".md":
                return "text/markdown";
            case ".csv":
                return "text/csv";
            default:
                return "application/octet-stream";
        }
    }

    private void OnWindowDragOver(object sender, DragEventArgs e)
    {
        // The copy effect is offered only when at least one dropped file is audio or a supported
        // document. Anything else shows the no-drop cursor.
        var accepts = e.Data.GetDataPresent(DataFormats.FileDrop)
                      && e.Data.GetData(DataFormats.FileDrop) is string[] files
                      && files.Any(f => IsAudioFile(f) || IsDocumentFile(f));
        e.Effects = accepts ? DragDropEffects.Copy : DragDropEffects.None;
        if (accepts) e.Handled = true;
    }

    // A dropped audio file is transcribed into Source; otherwise a dropped document is extracted.
    private void OnWindowDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;

        // Audio takes priority. If a drop mixes audio and documents, only the first audio file is
        // processed and the documents are ignored.
        var audio = files.FirstOrDefault(IsAudioFile);
        if (audio != null)
        {
            e.Handled = true;
            _ = TranscribeFileToSourceAsync(audio);
            return;
        }
        var document = files.FirstOrDefault(IsDocumentFile);
        if (document != null)
        {
            e.Handled = true;
            _ = ExtractDocumentToSourceAsync(document);
        }
    }

    // A pasted audio or document file (Explorer's Ctrl+C) takes the same route as a drop.
    private void OnSourcePaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.SourceDataObject.GetData(DataFormats.FileDrop) is not string[] files) return;

        var audio = files.FirstOrDefault(IsAudioFile);
        if (audio != null)
        {
            // Cancelling the paste stops the file path from being inserted as text. Pastes that
            // are not files fall through to the normal paste.
            e.CancelCommand();
            _ = TranscribeFileToSourceAsync(audio);
            return;
        }
        var document = files.FirstOrDefault(IsDocumentFile);
        if (document != null)
        {
            e.CancelCommand();
            _ = ExtractDocumentToSourceAsync(document);
        }
    }

    public void TranscribeFileToSource(string filePath)
    {
        Dispatcher.Invoke(() =>
        {
            // External requests show the window if it is hidden, so the status and result are
            // visible.
            if (!IsVisible) Show();
            _ = TranscribeFileToSourceAsync(filePath);
        });
    }

    public void ExtractDocumentToSource(string filePath)
    {
        Dispatcher.Invoke(() =>
        {
            if (!IsVisible) Show();
            _ = ExtractDocumentToSourceAsync(filePath);
        });
    }

    private async Task TranscribeFileToSourceAsync(string path)
    {
        if (_api == null)
        {
            SetStatus(Strings.Workspace_Status_CantTranscribeNoApi);
            return;
        }
        var name = Path.GetFileName(path);
        try
        {
            SetStatus(string.Format(Strings.Workspace_Status_TranscribingFormat, name));
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Workspace: read audio file failed");
                SetStatus(string.Format(Strings.Workspace_Status_ReadFailFormat, name, ex.Message));
                return;
            }
            // A zero-byte file is rejected locally, before any backend call.
            if (bytes.Length == 0)
            {
                SetStatus(string.Format(Strings.Workspace_Status_EmptyFileFormat, name));
                return;
            }

            var capture = new AudioRecorder.Capture(bytes, MimeForAudio(path), name);
            // "auto" is passed as the language argument, and no cancellation token is given, so a
            // slow backend call cannot be aborted from here.
            var result = await _api.TranscribeAsync(capture, "auto", default);
            if (!result.Ok)
            {
                Log.Warning("Workspace: /transcribe returned !ok ({Code}): {Error}", result.ErrorCode, result.ErrorMessage);
                SetStatus(string.Format(Strings.Workspace_Status_TranscribeFailedFormat, result.ErrorMessage ?? Strings.Workspace_Status_NoDetail));
                return;
            }
            if (string.IsNullOrEmpty(result.Text))
            {
                SetStatus(string.Format(Strings.Workspace_Status_NoSpeechFormat, name));
                return;
            }
            SourceBox.Text = result.Text;
            SetStatus(string.Format(Strings.Workspace_Status_TranscribedFormat, name, result.Text.Length));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Workspace: file transcribe failed");
            SetStatus(string.Format(Strings.Workspace_Status_TranscribeErrorFormat, ex.Message));
        }
    }

    private async Task ExtractDocumentToSourceAsync(string path)
    {
        if (_api == null)
        {
            SetStatus(Strings.Workspace_Status_CantTranscribeNoApi);
            return;
        }
        var name = Path.GetFileName(path);
        try
        {
            long size;
            try
            {
                // The size check runs before reading, so a file over the limit is never loaded
                // into memory. For example, a 31,457,280-byte file shows as 30.0 MB and is
                // refused.
                size = new FileInfo(path).Length;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Workspace: stat document file failed");
                SetStatus(string.Format(Strings.Workspace_Status_ReadFailFormat, name, ex.Message));
                return;
            }
            if (size > MaxDocumentBytes)
            {
                // The size is converted to MB with one decimal only for the message. The
                // comparison above uses raw bytes.
                var megabytes = Math.Round(size / (1024.0 * 1024.0), 1);
                Log.Information("Workspace: document {Name} too large ({Bytes} B, {MB} MB) — refused locally", name, size, megabytes);
                SetStatus(string.Format(Strings.Workspace_Status_DocumentTooLargeFormat, name, megabytes));
                return;
            }

            SetStatus(string.Format(Strings.Workspace_Status_ExtractingFormat, name));
            byte[] bytes;
            try
            {
                bytes = await File.ReadAllBytesAsync(path);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Workspace: read document file failed");
                SetStatus(string.Format(Strings.Workspace_Status_ReadFailFormat, name, ex.Message));
                return;
            }
            if (bytes.Length == 0)
            {
                SetStatus(string.Format(Strings.Workspace_Status_EmptyFileFormat, name));
                return;
            }

            var result = await _api.ExtractDocumentAsync(bytes, MimeForDocument(path), name, default);
            if (!result.Ok)
            {
                Log.Warning("Workspace: /extract_document returned !ok ({Code}): {Error}", result.ErrorCode, result.ErrorMessage);
                SetStatus(string.Format(Strings.Workspace_Status_ExtractFailedFormat, result.ErrorMessage ?? Strings.Workspace_Status_NoDetail));
                return;
            }
            if (string.IsNullOrEmpty(result.Text))
            {
                SetStatus(string.Format(Strings.Workspace_Status_EmptyFileFormat, name));
                return;
            }

            // The file name is prefixed, followed by a blank line, so the source keeps track of
            // which document the text came from. The length in the status message counts only the
            // extracted text.
            SourceBox.Text = name + "\n\n" + result.Text;
            // A truncated extraction still fills Source. Only the status message differs.
            if (result.Truncated)
            {
                SetStatus(string.Format(Strings.Workspace_Status_ExtractedTruncatedFormat, name, result.Text.Length));
                return;
            }
            SetStatus(string.Format(Strings.Workspace_Status_ExtractedFormat, name, result.Text.Length));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Workspace: extract_document failed");
            SetStatus(string.Format(Strings.Workspace_Status_ExtractFailedFormat, ex.Message));
        }
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
}
