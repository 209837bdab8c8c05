using System;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Behaviors that can be bound to a hotkey.
/// </summary>
public enum HotkeyAction
{
    /// <summary>
    /// Dictate is member 0, so an unset or defaulted HotkeyAction value reads as Dictate.
    /// </summary>
    Dictate,
    Command,
    ShowHideDock,
    Workspace,
    TypeClipboard,
    ReadClipboard,
    ReadField
}

/// <summary>
/// Names only the first two HotkeyAction members. A new recording action has to be added to both
/// enums, or it will have no gesture kind.
/// </summary>
public enum GestureKind
{
    Dictate,
    Command
}

public enum PressMode
{
    /// <summary>Press and hold to record; release to finish.</summary>
    Hold,
    /// <summary>Single tap starts recording; next tap (or silence) ends it.</summary>
    Toggle
}

public enum InjectMode
{
    /// <summary>Paste via clipboard + Ctrl+V. Reliable, but destroys user clipboard if restore fails.</summary>
    Clipboard,
    /// <summary>Send KEYEVENTF_UNICODE keystrokes. Preserves clipboard, slower for long text.</summary>
    TypedKeys,
    /// <summary>Decide based on whether the foreground window is Electron-based.</summary>
    ByApp
}

public enum DockAnchor
{
    /// <summary>Auto: position near the active window's caret.</summary>
    Auto,
    Top,
    Bottom,
    Left,
    Right,
    BottomRight
}

public enum DockTheme
{
    /// <summary>Semi-transparent dark overlay (default per user preference).</summary>
    Dark,
    /// <summary>Semi-transparent bright overlay.</summary>
    Light
}

/// <summary>
/// Read-back quality preset, mapping to edge-tts speech rate.
/// Higher quality = slower speech = more natural prosody.
/// </summary>
public enum AudioQuality
{
    /// <summary>
    /// Inserting or reordering members changes their numeric values, which would shift any setting
    /// saved as a number rather than a name.
    /// </summary>
    Standard,
    Balanced,
    Compact
}

public enum NotifyKind
{
    Info, Success, Warning, Error
}

public enum AppTheme
{
    /// <summary>Follow the OS theme (dark/light).</summary>
    System,
    Light,
    Dark,
    Gray
}

/// <summary>
/// Outcome of toggling "Start ElsaNix when Windows starts". StartupSettings
/// mirrors the complete registry truth in HKCU registration, the StartupApproved
/// kill switch, and HKLM policy.
/// </summary>
public enum StartupSetResult
{
    /// <summary>
    /// Enabled means the HKCU Run entry is present and neither the StartupApproved kill switch nor
    /// HKLM policy blocks it.
    /// </summary>
    Enabled,
    /// <summary>The entry is absent from HKCU Run plus every known kill switch.</summary>
    Disabled,
    /// <summary>User disabled the autostart entry from Task Manager.</summary>
    BlockedByUser,
    /// <summary>IT policy blocks autostart (HKLM). We surface this so the user
    /// understands why the toggle visually maintains its desired state but
    /// won't actually start at boot.</summary>
    BlockedByPolicy,
    /// <summary>
    /// Failed is separate from the two Blocked results. The toggle could not be applied at all,
    /// rather than being applied and then overridden.
    /// </summary>
    Failed
}
