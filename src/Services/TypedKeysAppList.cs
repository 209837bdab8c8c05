using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Classifies the foreground app for the ByApp inject mode: process names of apps where pasting
/// is unreliable and typed keys work better (Electron-based editors and chat apps). Also tells
/// console and terminal hosts apart, whose fields a voice command can't read.
/// </summary>
public sealed class TypedKeysAppList
{
    private static readonly string[] DefaultApps =
    {
        "Code", "Code - Insiders", "Cursor", "Windsurf", "VSCodium", "Obsidian", "Notion",
        "Slack", "Discord", "ms-teams", "Teams", "WhatsApp", "Signal", "Element", "Mattermost",
    };

    private static readonly HashSet<string> TerminalHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsTerminal", "OpenConsole", "conhost", "cmd", "powershell", "pwsh", "wt",
        "mintty", "alacritty", "wezterm-gui", "putty", "kitty", "Hyper", "Tabby",
    };

    private readonly HashSet<string> _apps;

    public TypedKeysAppList()
    {
        _apps = new HashSet<string>(DefaultApps, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True when the foreground process is on the typed-keys list.</summary>
    public bool ForegroundMatches() => ForegroundProcessName() is { } name && _apps.Contains(name);

    /// <summary>True when the foreground window belongs to a console or terminal host.</summary>
    public static bool IsTerminalForeground() =>
        ForegroundProcessName() is { } name && TerminalHosts.Contains(name);

    /// <summary>The foreground process name, or "?" when it can't be read.</summary>
    public static string ForegroundProcessNameForLog() => ForegroundProcessName() ?? "?";

    private static string? ForegroundProcessName()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return null;
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0) return null;
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch
        {
            return null;
        }
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
}
