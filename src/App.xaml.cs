using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using ElsaNix.Windows.Resources;
using ElsaNix.Windows.Services;
using Serilog;
using Forms = System.Windows.Forms;

namespace ElsaNix.Windows;

/// The start: one instance, logging and settings, the account, the services and windows joined
/// together, the tray icon and the global hotkeys. A file path argument (Explorer's "Send to")
/// goes to the Workspace, handed over to the running instance when there is one.
public partial class App : Application
{
    /// <summary>
    /// The name has no Global\ prefix, so it lives in the session namespace and each signed-in
    /// session can run its own instance.
    /// </summary>
    private const string InstanceName = "ElsaNix.Windows.SingleInstance";
    /// <summary>
    /// The second instance writes to this pipe and the first instance listens on it.
    /// </summary>
    private const string PipeName = "ElsaNix.Windows.OpenFile";

    private Mutex? _mutex;
    private bool _ownsMutex;
    private AppSettings _settings = null!;
    private ApiClient? _api;
    private readonly SessionStorage _session = new();
    private readonly AccountState _account = AccountState.SignedOut();
    private AudioRecorder _recorder = null!;
    private TextInjector _injector = null!;
    private DictationController _controller = null!;
    private WorkspaceWindow _workspace = null!;
    private RecordingOverlay _overlay = null!;
    private ReadAloudService _readAloud = null!;
    private GlobalHotkeys? _hotkeys;
    private Updater.UpdateAvailable? _update;
    private readonly CancellationTokenSource _pipeCts = new();
    private bool _recording, _processing, _signingIn;

    private Forms.NotifyIcon _tray = null!;
    private Forms.ToolStripMenuItem _overlayItem = null!, _startupItem = null!, _accountItem = null!, _updateItem = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var file = e.Args.FirstOrDefault();
        // Ownership goes only to the instance that creates the mutex. It holds the mutex for its
        // whole lifetime, and later starts see _ownsMutex false.
        _mutex = new Mutex(true, InstanceName, out _ownsMutex);
        if (!_ownsMutex)
        {
            if (file != null) HandOver(file);
            else MessageBox.Show(Strings.Tray_AlreadyRunning, Strings.Tray_AppName);
            // Shutdown still runs OnExit. _api is still null then, which tells OnExit that nothing
            // else was built.
            Shutdown();
            return;
        }

        // Only the owning instance logs, so a second start never touches the day's file. The date
        // goes in before the extension, and 14 daily files are kept.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppConfig.LogDir, "elsanix-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();
        Log.Information("ElsaNix {Version} starting ({Channel})", AppConfig.Version, AppConfig.InstallChannel);
        _settings = AppSettings.Load();
        Updater.CleanupStaleOldExe();

        _api = new ApiClient(_settings.ApiBaseUrl);
        // Cookies from the last run are loaded before any API call, so the /me request below can
        // find a signed-in session.
        _session.Load(_api.Cookies);
        _recorder = new AudioRecorder();
        _recorder.SetPrewarmEnabled(_settings.KeepMicWarm);
        _recorder.SetAudioQuality(_settings.AudioQuality);
        _injector = new TextInjector();
        // The controller keeps this _account instance, which is why the account code copies fields
        // into it rather than replacing it.
        _controller = new DictationController(_api, _recorder, _injector, _account, _settings);
        _workspace = new WorkspaceWindow(_api) { Title = Strings.Workspace_WindowTitle };
        _controller.Workspace = _workspace;
        // HideOverlayFromMenu is how the overlay turns the show setting off.
        _overlay = new RecordingOverlay(_settings, HideOverlayFromMenu);
        _readAloud = new ReadAloudService
        {
            Rate = _settings.TtsRate,
            ServerSynthesize = async (text, rate, hint) => await _api.SynthesizeTtsAsync(text, rate, hint) ?? Array.Empty<byte>(),
        };

        // Controller events can arrive off the UI thread.
        _controller.RecordingChanged += (on, kind) => Ui(() => { _recording = on; if (on) ShowOverlay(() => _overlay.ShowRecording(kind)); OnGestureState(); });
        _controller.ProcessingChanged += (on, kind) => Ui(() => { _processing = on; if (on) ShowOverlay(() => _overlay.ShowProcessing(kind)); OnGestureState(); });
        _controller.Notify += (title, body, kind) => Ui(() => Notify(title, body, kind));
        // This starts the sign-in dialog without awaiting it. SignInAsync drops a request while a
        // dialog is already open.
        _controller.NotSignedIn += () => Ui(() => _ = SignInAsync());
        // Any source other than "clipboard" reads the focused field.
        _controller.ReadAloudRequested += (text, source) => Ui(() => _ = _readAloud.SpeakAsync(text,
            source == "clipboard" ? ReadAloudService.Source.Clipboard : ReadAloudService.Source.Field, _account.TtsEngine));

        CreateTray();
        _hotkeys = new GlobalHotkeys(_settings.Hotkeys);
        _hotkeys.Pressed += OnHotkey;
        // Esc is registered only while a gesture records or processes; see OnGestureState.
        _hotkeys.EscPressed += () => _controller.Cancel();
        // This is not awaited. It runs until OnExit cancels _pipeCts.
        _ = ListenForHandOverAsync();

        // This is not awaited, so the tray and hotkeys work while /me is fetched. A signed-out
        // result opens the sign-in dialog.
        _ = RefreshAccountAsync(promptIfSignedOut: true);
        if (!AppConfig.IsManagedExternally) _ = CheckForUpdateAsync();
        // The file from this start's own command line is opened after the windows and services
        // exist.
        if (file != null) OpenFile(file);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // _api is null when this process was a second instance that shut down early. None of the
        // fields below exist then.
        if (_api != null)
        {
            Log.Information("ElsaNix exiting");
            _session.Save(_api.Cookies);
            _settings.Save();
            // Ends the hand-over listener's wait for a connection.
            _pipeCts.Cancel();
            _hotkeys?.Dispose();
            _workspace.CloseForExit();
            _overlay.Close();
            _recorder.Dispose();
            _readAloud.Dispose();
            _api.Dispose();
            // The icon is hidden before Dispose so it leaves the notification area right away.
            _tray.Visible = false;
            _tray.Dispose();
            Log.CloseAndFlush();
        }
        // Only the owner may release the mutex; ReleaseMutex from a thread that doesn't own it
        // throws.
        if (_ownsMutex) _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// BeginInvoke queues the action and returns, so a caller off the UI thread never waits on the
    /// UI.
    /// </summary>
    private void Ui(Action action) => Dispatcher.BeginInvoke(action);

    // ===== Account =====

    /// Copies /me into the one AccountState the controller holds, then the settings' limits.
    private async Task RefreshAccountAsync(bool promptIfSignedOut)
    {
        // A null /me counts as signed out.
        var me = await _api!.GetMeAsync() ?? AccountState.SignedOut();
        CopyAccount(me);
        if (!me.SignedIn)
        {
            if (promptIfSignedOut) await SignInAsync();
            return;
        }
        // The settings answer overwrites the limit and TTS values that /me gave. With no answer,
        // the /me values stay.
        var settings = await _api.GetSettingsAsync();
        if (settings == null) return;
        _account.MaxRecordSec = settings.MaxRecordSec;
        if (settings.Tts is { } tts)
        {
            _account.TtsVisible = tts.Visible;
            _account.TtsEnabled = tts.Enabled;
            _account.TtsRate = tts.Rate;
            _account.TtsEngine = tts.Engine;
            _account.TtsAvailableEngines = tts.AvailableEngines;
        }
        Log.Information("App: signed in as {Email} ({Plan}), max record {Max}s, tts engine {Engine}",
            _account.Email, _account.Plan, _account.MaxRecordSec, _account.TtsEngine);
    }

    /// <summary>
    /// Every field is copied, so copying a signed-out state also clears the previous user's values.
    /// A field added to AccountState needs a line here.
    /// </summary>
    private void CopyAccount(AccountState from)
    {
        _account.SignedIn = from.SignedIn;
        _account.Email = from.Email;
        _account.Plan = from.Plan;
        _account.PlanLabel = from.PlanLabel;
        _account.UsedMin = from.UsedMin;
        _account.CapMin = from.CapMin;
        _account.CommandUsed = from.CommandUsed;
        _account.CommandCap = from.CommandCap;
        _account.InTrial = from.InTrial;
        _account.TrialEndsAt = from.TrialEndsAt;
        _account.IsAdmin = from.IsAdmin;
        _account.TtsVisible = from.TtsVisible;
        _account.TtsEnabled = from.TtsEnabled;
        _account.TtsRate = from.TtsRate;
        _account.TtsEngine = from.TtsEngine;
        _account.MaxRecordSec = from.MaxRecordSec;
        _account.TtsAvailableEngines = from.TtsAvailableEngines;
    }

    private async Task SignInAsync()
    {
        // Keeps a second dialog from opening, for example when NotSignedIn fires while the startup
        // prompt is still up.
        if (_signingIn) return;
        _signingIn = true;
        try
        {
            var login = new LoginWindow(_api!) { Title = Strings.Login_WindowTitle_SignIn };
            login.ShowDialog();
            // A cancelled or failed login saves no cookies.
            if (!login.Succeeded) return;
            _session.Save(_api!.Cookies);
            // promptIfSignedOut is false, so if /me still says signed out, the dialog doesn't
            // reopen in a loop.
            await RefreshAccountAsync(promptIfSignedOut: false);
        }
        finally
        {
            _signingIn = false;
        }
    }

    private async Task SignOutAsync()
    {
        await _api!.LogoutAsync();
        // Expiring every cookie ends the session in this client, whatever the logout call did.
        foreach (Cookie cookie in _api.Cookies.GetAllCookies()) cookie.Expired = true;
        _session.Clear();
        CopyAccount(AccountState.SignedOut());
        Log.Information("App: signed out");
    }

    // ===== Tray, overlay, notifications =====

    private void CreateTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(Strings.Workspace_WindowTitle, null, (_, _) => _workspace.BringToFrontAndFocus());
        menu.Items.Add(Strings.HelpWindow_WindowTitle, null, (_, _) => new HelpWindow { Title = Strings.HelpWindow_WindowTitle }.Show());
        menu.Items.Add(Strings.Settings_About_SendFeedbackBtn, null, (_, _) => new FeedbackDialog(_api!) { Title = Strings.Feedback_WindowTitle }.Show());
        menu.Items.Add(new Forms.ToolStripSeparator());
        // This flips the persisted setting. The check mark itself is set when the menu opens.
        _overlayItem = new Forms.ToolStripMenuItem(Strings.Settings_Advanced_ShowOverlayLabel, null, (_, _) => SetOverlayShown(!_settings.ShowRecordingOverlay));
        _startupItem = new Forms.ToolStripMenuItem(Strings.Dock_Menu_StartWithWindows, null, async (_, _) => await ToggleStartWithWindowsAsync());
        _accountItem = new Forms.ToolStripMenuItem("", null, async (_, _) => { if (_account.SignedIn) await SignOutAsync(); else await SignInAsync(); });
        // The item stays hidden until CheckForUpdateAsync finds an update.
        _updateItem = new Forms.ToolStripMenuItem(Strings.Settings_About_UpdateBtn, null, async (_, _) => await InstallUpdateAsync()) { Visible = false };
        menu.Items.AddRange(new Forms.ToolStripItem[] { _overlayItem, _startupItem, new Forms.ToolStripSeparator(), _accountItem, _updateItem });
        menu.Items.Add(Strings.Tray_Menu_Exit, null, (_, _) => Shutdown());
        // Check marks and the account label are read fresh on every opening rather than kept in
        // sync.
        menu.Opening += (_, _) =>
        {
            _overlayItem.Checked = _settings.ShowRecordingOverlay;
            _startupItem.Checked = StartupManager.IsEnabled();
            _accountItem.Text = _account.SignedIn ? Strings.Settings_Account_SignOut : Strings.Login_Btn_SignIn;
        };
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = Strings.Tray_Tooltip_Idle,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => _workspace.BringToFrontAndFocus();
    }

    private void Notify(string title, string body, NotifyKind kind)
    {
        // With notifications off, nothing is shown, errors included.
        if (!_settings.EnableNotifications) return;
        _tray.ShowBalloonTip(5000, title, body, kind switch
        {
            NotifyKind.Error => Forms.ToolTipIcon.Error,
            NotifyKind.Warning => Forms.ToolTipIcon.Warning,
            _ => Forms.ToolTipIcon.Info,
        });
    }

    private void ShowOverlay(Action show)
    {
        if (_settings.ShowRecordingOverlay) show();
    }

    private void OnGestureState()
    {
        _tray.Text = _recording ? Strings.Tray_Tooltip_Recording
                   : _processing ? Strings.Tray_Tooltip_Transcribing : Strings.Tray_Tooltip_Idle;
        // Esc is taken only while a gesture is busy, so other apps keep it the rest of the time.
        _hotkeys?.SetEscRegistered(_recording || _processing);
        // Checked after the queued state changes ran, so the overlay doesn't flicker between
        // the end of a recording and the start of its processing.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!_recording && !_processing) _overlay.HideOverlay();
        });
    }

    /// The overlay's own Hide turns the setting off; the tray check item turns it back on.
    private void HideOverlayFromMenu() => SetOverlayShown(false);

    private void SetOverlayShown(bool shown)
    {
        _settings.ShowRecordingOverlay = shown;
        _settings.Save();
        // Turning the setting on shows nothing now; the next recording or processing shows the
        // overlay.
        if (!shown) _overlay.HideOverlay();
    }

    private async Task ToggleStartWithWindowsAsync()
    {
        // Sets the opposite of the current state. Only a refusal or a failure notifies.
        var result = await StartupManager.SetAsync(!StartupManager.IsEnabled());
        string? why = result switch
        {
            StartupSetResult.BlockedByUser => Strings.Notify_Startup_BlockedByUser,
            StartupSetResult.BlockedByPolicy => Strings.Notify_Startup_BlockedByPolicy,
            StartupSetResult.Failed => Strings.Notify_Startup_Failed,
            _ => null,
        };
        if (why != null) Notify(Strings.Dock_Menu_StartWithWindows, why, NotifyKind.Warning);
    }

    // ===== Updates =====

    private async Task CheckForUpdateAsync()
    {
        var update = await new Updater(_settings).CheckAsync();
        if (update == null) return;
        _update = update;
        _updateItem.Visible = true;
        // The balloon appears once per version, while the menu item shows on every start that
        // finds an update.
        if (_settings.LastSeenUpdateVersion == update.Version) return;
        _settings.LastSeenUpdateVersion = update.Version;
        _settings.Save();
        Notify(Strings.Notify_UpdateAvailable_Title, string.Format(Strings.Notify_UpdateAvailable_BodyFormat, update.Version), NotifyKind.Info);
    }

    private async Task InstallUpdateAsync()
    {
        if (_update == null) return;
        _updateItem.Enabled = false;
        // On success the updater shuts the app down through the UI thread, and the item stays
        // disabled.
        bool ok = await new Updater(_settings).DownloadAndInstallAsync(_update, () => Ui(Shutdown));
        if (ok) return;
        _updateItem.Enabled = true;
        Notify(Strings.Notify_AppName, Strings.Settings_About_UpdateFailed, NotifyKind.Error);
    }

    // ===== Hotkeys =====

    private void OnHotkey(HotkeyBinding binding)
    {
        switch (binding.Action)
        {
            case HotkeyAction.Dictate: ToggleGesture(GestureKind.Dictate, binding.Vk); break;
            case HotkeyAction.Command: ToggleGesture(GestureKind.Command, binding.Vk); break;
            // These calls are not awaited because OnHotkey runs inside the window procedure.
            case HotkeyAction.Workspace: _ = ToggleWorkspaceAsync(); break;
            case HotkeyAction.TypeClipboard: _ = TypeClipboardAsync(binding.Vk); break;
            case HotkeyAction.ReadClipboard: _ = ReadAloudAsync(ReadAloudService.Source.Clipboard); break;
            case HotkeyAction.ReadField: _ = ReadAloudAsync(ReadAloudService.Source.Field); break;
        }
    }

    /// Tap to toggle, hold to talk: the press toggles the gesture, and a press held at least
    /// AppConfig.HoldVsTapMs ends it on release.
    private void ToggleGesture(GestureKind kind, int vk)
    {
        // The press always toggles; only the release timing decides whether the gesture also ends.
        _controller.Toggle(kind);
        var pressedAt = DateTime.UtcNow;
        // RegisterHotKey reports presses only, so the release is found by polling every 30 ms. The
        // release is seen up to 30 ms late.
        var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        poll.Tick += (_, _) =>
        {
            if (GlobalHotkeys.IsKeyDown(vk)) return;
            poll.Stop();
            // A tap shorter than HoldVsTapMs leaves the gesture running until the next press.
            if ((DateTime.UtcNow - pressedAt).TotalMilliseconds >= AppConfig.HoldVsTapMs) _controller.End(kind);
        };
        poll.Start();
    }

    /// Typing starts once the chord is let go (2 s at most), so held modifiers can't turn the
    /// typed keys into shortcuts.
    private async Task TypeClipboardAsync(int vk)
    {
        int[] chord = { vk, 0x10, 0x11, 0x12, 0x5B, 0x5C }; // the key, Shift, Ctrl, Alt, both Win keys
        // The wait is at most 100 × 20 ms = 2 s; after that, typing starts even if keys are still
        // down.
        for (int i = 0; i < 100 && chord.Any(GlobalHotkeys.IsKeyDown); i++) await Task.Delay(20);
        await _controller.RunTypeClipboardDelayed(_settings.TypeClipboardDelaySec);
    }

    private async Task ToggleWorkspaceAsync()
    {
        // A second press of the workspace hotkey hides the workspace.
        if (_workspace.IsWorkspaceActive)
        {
            _workspace.Hide();
            return;
        }
        // The context is captured before the workspace takes focus, while the user's field is
        // still the focused one.
        var captured = await _injector.CaptureContextAsync(_settings.AllowClipboardFallback);
        _workspace.PrepareFromHotkey(captured.Selection.Length > 0 ? captured.Selection : captured.Buffer, captured.Clipboard);
        _workspace.BringToFrontAndFocus();
    }

    /// A press while the same source is being read stops it; the other source switches over.
    private async Task ReadAloudAsync(ReadAloudService.Source source)
    {
        if (_readAloud.IsSpeaking && _readAloud.LastSource == source)
        {
            _readAloud.Stop();
            return;
        }
        bool clipboard = source == ReadAloudService.Source.Clipboard;
        string? text;
        // When the clipboard is empty, the text that a paste replaced is read instead.
        if (clipboard) text = await _injector.ReadOrRememberedClipboardTextAsync();
        else
        {
            // The clipboard fallback is off here, so reading the field never sends Ctrl+A / Ctrl+C
            // into it.
            var captured = await _injector.CaptureContextAsync(allowClipboardFallback: false);
            text = captured.Selection.Length > 0 ? captured.Selection : captured.Buffer;
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            Notify(clipboard ? Strings.Notify_NothingToRead_Title : Strings.Notify_NothingToReadField_Title,
                   clipboard ? Strings.Notify_NothingToRead_Body : Strings.Notify_NothingToReadField_Body, NotifyKind.Info);
            return;
        }
        await _readAloud.SpeakAsync(text, source, _account.TtsEngine);
    }

    // ===== Files from "Send to" =====

    private void OpenFile(string path)
    {
        Log.Information("App: file {Name} received", Path.GetFileName(path));
        // Other file types are ignored, and the workspace is not raised for them.
        if (WorkspaceWindow.IsAudioFile(path)) _workspace.TranscribeFileToSource(path);
        else if (WorkspaceWindow.IsDocumentFile(path)) _workspace.ExtractDocumentToSource(path);
        else return;
        _workspace.BringToFrontAndFocus();
    }

    /// A second start hands its file path to the running instance.
    private static void HandOver(string path)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 3 s for the running instance's pipe.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            // The listener reads one line per connection. The writer is disposed before the pipe,
            // which flushes the line before the pipe closes.
            writer.WriteLine(path);
        }
        catch (Exception)
        {
            // The running instance didn't answer; nothing more to do from here.
        }
    }

    private async Task ListenForHandOverAsync()
    {
        while (!_pipeCts.IsCancellationRequested)
        {
            try
            {
                // A new single-instance server is made on each pass, so hand-overs are taken one
                // at a time. CurrentUserOnly limits clients to the same user.
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_pipeCts.Token);
                using var reader = new StreamReader(pipe);
                var path = await reader.ReadLineAsync();
                // This runs on the UI thread, because the loop started there and its awaits resume
                // there, so OpenFile can touch the windows.
                if (!string.IsNullOrWhiteSpace(path)) OpenFile(path);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the loop makes a new pipe.
                Log.Warning(ex, "App: hand-over pipe failed");
            }
        }
    }
}
