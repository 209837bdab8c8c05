using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Serilog;
using ElsaNix.Windows.Resources;
using ElsaNix.Windows.Services;

namespace ElsaNix.Windows;

/// Recording + processing overlay window.
///
/// Behaviour:
///   - transparent chrome-less, always-on-top window with the pill rendered
///     centered inside.
///   - WS_EX_NOACTIVATE — clicking the overlay does not steal focus
///     from the user's IDE / browser / message field.
///   - position persisted across launches via AppSettings.OverlayLeft/Top;
///     default is bottom-center, 16px above the work area bottom.
///   - context menu to reset the position or hide the overlay.
public partial class RecordingOverlay : Window
{
    private readonly AppSettings _settings;
    private readonly Action _onHideRequested;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private DateTime _startTime;

    /// <summary>
    /// These brushes are static and shared by every overlay instance.
    /// </summary>
    private static readonly Brush DotRecording = new SolidColorBrush(Color.FromRgb(239, 68, 68));
    private static readonly Brush DotProcessing = new SolidColorBrush(Color.FromRgb(250, 204, 21));

    // Win32 helpers — keep the overlay out of the alt-tab list and prevent
    // activation stealing.
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    // The window can be flagged visible by WPF yet still not be on screen,
    // e.g. when it is minimized/iconic. These P/Invokes let us detect and
    // repair that.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    private const int SW_SHOWNOACTIVATE = 4;

    public RecordingOverlay(AppSettings settings, Action onHideRequested)
    {
        _settings = settings;
        _onHideRequested = onHideRequested;
        InitializeComponent();

        // Freeze the static brushes once so WPF treats them as immutable and
        // skips change-notification bookkeeping.
        DotRecording.Freeze();
        // Freeze on an already-frozen brush is allowed, so constructing a second overlay does not
        // throw here.
        DotProcessing.Freeze();

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => UpdateTime();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Apply the extended-window-style tweaks once the native HWND exists.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // NOACTIVATE keeps clicks from taking focus; TOOLWINDOW keeps the overlay out of the
        // taskbar and alt-tab list.
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    public void ShowRecording(GestureKind kind)
    {
        DotEllipse.Fill = DotRecording;
        StateText.Text = kind == GestureKind.Command
            ? Strings.Overlay_State_Command
            : Strings.Overlay_State_Recording;
        // Elapsed time is measured from UTC so a local clock change during recording doesn't skew
        // the timer.
        _startTime = DateTime.UtcNow;
        TimeText.Text = "0:00";
        TimeText.Visibility = Visibility.Visible;
        // The first tick lands one second after this, so the "0:00" set above covers that first
        // second.
        _timer.Start();
        ShowAt();
    }

    public void ShowProcessing(GestureKind kind)
    {
        // Processing has no timer; stopping first prevents a late tick from re-showing elapsed
        // time.
        _timer.Stop();
        DotEllipse.Fill = DotProcessing;
        StateText.Text = kind == GestureKind.Command
            ? Strings.Overlay_State_ProcessingCommand
            : Strings.Overlay_State_Processing;
        TimeText.Visibility = Visibility.Collapsed;
        ShowAt();
    }

    public void HideOverlay()
    {
        _timer.Stop();
        Hide();
    }

    /// <summary>
    /// Re-apply the stored position (clamped into the current primary work
    /// area, so a position left on a since-disconnected monitor recovers)
    /// and make sure the window is really on screen.
    /// </summary>
    private void ShowAt()
    {
        ApplyPositionFromSettings();

        // Clear a minimized state before showing so a hotkey press always
        // reveals the pill.
        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
        }

        // Show only when hidden, so repeated gestures don't fire Show on an already visible
        // window.
        if (!IsVisible) Show();

        // Z-order: pulse Topmost so we land above other windows when the
        // gesture fires.
        Topmost = false;
        // Setting Topmost to the same value is a no-op, so it is cleared and set again to
        // re-assert the z-order.
        Topmost = true;

        // Last-resort verification: if the HWND is still not visible or is
        // iconic, force it back with the native restore-without-activate
        // command.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Zero means no HWND has been created yet, so the native checks are skipped.
        if (hwnd != IntPtr.Zero && (!IsWindowVisible(hwnd) || IsIconic(hwnd)))
        {
            Log.Warning(
                "RecordingOverlay: shown but not on screen (visible={Visible} iconic={Iconic} state={State} at {Left},{Top}) — restoring",
                IsWindowVisible(hwnd), IsIconic(hwnd), WindowState, Left, Top);
            ShowWindow(hwnd, SW_SHOWNOACTIVATE);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        base.OnClosed(e);
    }

    private void ApplyPositionFromSettings()
    {
        var work = SystemParameters.WorkArea;  // primary monitor only
        // NaN in either coordinate means no saved position, which is also what a reset writes.
        if (double.IsNaN(_settings.OverlayLeft) || double.IsNaN(_settings.OverlayTop))
        {
            Left = work.Left + (work.Width - Width) / 2;
            // Example: a work area bottom of 1040 with Height 64 gives Top = 1040 - 64 - 16 = 960.
            Top = work.Bottom - Height - 16;
            return;
        }
        // Clamp into the work area so an old off-screen position recovers.
        Left = Math.Max(work.Left, Math.Min(_settings.OverlayLeft, work.Right - Width));
        Top  = Math.Max(work.Top,  Math.Min(_settings.OverlayTop,  work.Bottom - Height));
    }

    private void UpdateTime()
    {
        var elapsed = DateTime.UtcNow - _startTime;
        // Total minutes are not wrapped at an hour: 75 s shows "1:15" and 3700 s shows "61:40".
        TimeText.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2}";
    }

    private void OnDragStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws if the left button is already up; the position is saved either way.
        try { DragMove(); } catch { }
        // Saves after each press, even when the window did not move.
        PersistPosition();
    }

    private void PersistPosition()
    {
        _settings.OverlayLeft = Left;
        _settings.OverlayTop = Top;
        try { _settings.Save(); }
        catch (Exception ex) { Log.Warning(ex, "RecordingOverlay: save position failed"); }
    }

    private void OnResetPosition(object sender, RoutedEventArgs e)
    {
        _settings.OverlayLeft = double.NaN;
        _settings.OverlayTop = double.NaN;
        try { _settings.Save(); }
        catch (Exception ex) { Log.Warning(ex, "RecordingOverlay: reset position failed"); }
        // Moves the window back to the default spot immediately, even if saving failed.
        ApplyPositionFromSettings();
    }

    private void OnHideFromMenu(object sender, RoutedEventArgs e)
    {
        _onHideRequested();
    }
}
