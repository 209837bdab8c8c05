using System.Runtime.InteropServices;
using System.Windows.Interop;
using ElsaNix.Windows.Services;
using Serilog;

namespace ElsaNix.Windows;

/// Global hotkeys: RegisterHotKey on a message-only window, one id per binding, plus Esc while
/// a gesture is running. WM_HOTKEY arrives on the UI thread that created the window.
internal sealed class GlobalHotkeys : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Binding ids count up from 1, so this id doesn't clash with them.
    /// </summary>
    private const int EscId = 0x7FFF;
    /// <summary>
    /// MOD_NOREPEAT makes a held chord send one WM_HOTKEY instead of auto-repeats, which would
    /// toggle a gesture on and off.
    /// </summary>
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
    private const uint VK_ESCAPE = 0x1B;

    private readonly HwndSource _window;
    private readonly Dictionary<int, HotkeyBinding> _bindings = new();
    private bool _escRegistered;

    public event Action<HotkeyBinding>? Pressed;
    public event Action? EscPressed;

    public GlobalHotkeys(IEnumerable<HotkeyBinding> bindings)
    {
        // HWND_MESSAGE (-3) as the parent makes a message-only window.
        _window = new HwndSource(new HwndSourceParameters("ElsaNix.Hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _window.AddHook(WndProc);
        int id = 1;
        foreach (var b in bindings)
        {
            uint mods = MOD_NOREPEAT | (b.Alt ? MOD_ALT : 0) | (b.Ctrl ? MOD_CONTROL : 0)
                        | (b.Shift ? MOD_SHIFT : 0) | (b.Win ? MOD_WIN : 0);
            // A chord another app already holds fails here. It is logged and left out, and the
            // others still register.
            if (RegisterHotKey(_window.Handle, id, mods, (uint)b.Vk)) _bindings[id] = b;
            else Log.Warning("Hotkeys: {Action} chord (vk=0x{Vk:X2} win={Win} shift={Shift} ctrl={Ctrl} alt={Alt}) could not be registered (error {Err})",
                b.Action, b.Vk, b.Win, b.Shift, b.Ctrl, b.Alt, Marshal.GetLastWin32Error());
            id++;
        }
    }

    /// Esc is taken from other apps only while a gesture records or processes.
    public void SetEscRegistered(bool on)
    {
        if (on == _escRegistered) return;
        if (on)
        {
            // If Esc is taken elsewhere, _escRegistered stays false, and the next call with true
            // tries again.
            _escRegistered = RegisterHotKey(_window.Handle, EscId, MOD_NOREPEAT, VK_ESCAPE);
            if (!_escRegistered) Log.Warning("Hotkeys: Esc could not be registered (error {Err})", Marshal.GetLastWin32Error());
        }
        else
        {
            UnregisterHotKey(_window.Handle, EscId);
            _escRegistered = false;
        }
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down at this moment.
    /// </summary>
    public static bool IsKeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY) return IntPtr.Zero;
        int id = wParam.ToInt32();
        if (id == EscId) EscPressed?.Invoke();
        else if (_bindings.TryGetValue(id, out var b)) Pressed?.Invoke(b);
        // Only WM_HOTKEY is marked handled; every other message goes on to default processing.
        handled = true;
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        foreach (var id in _bindings.Keys) UnregisterHotKey(_window.Handle, id);
        SetEscRegistered(false);
        _window.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
}
