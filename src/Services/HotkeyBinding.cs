using System.Text.Json.Serialization;

namespace ElsaNix.Windows.Services;

/// <summary>
/// One row of the rebindable hotkeys table (<see cref="AppSettings.Hotkeys"/>): an action and
/// the chord that triggers it, as a virtual-key code plus modifiers.
/// </summary>
public sealed class HotkeyBinding
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HotkeyAction Action { get; set; }
    /// <summary>Virtual-key code of the non-modifier key (0x43 = VK_C).</summary>
    public int Vk { get; set; }
    public bool Win { get; set; }
    public bool Shift { get; set; }
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }

    /// <summary>
    /// One Win+Shift binding for each action the app dispatches. ShowHideDock has no default:
    /// there is no dock to show.
    /// </summary>
    public static List<HotkeyBinding> Defaults() => new()
    {
        WinShift(HotkeyAction.Dictate, 0x44),       // D
        WinShift(HotkeyAction.Command, 0x45),       // E
        WinShift(HotkeyAction.Workspace, 0x57),     // W
        WinShift(HotkeyAction.TypeClipboard, 0x59), // Y
        WinShift(HotkeyAction.ReadClipboard, 0x43), // C
        WinShift(HotkeyAction.ReadField, 0x52),     // R
    };

    public HotkeyBinding Clone() => (HotkeyBinding)MemberwiseClone();

    private static HotkeyBinding WinShift(HotkeyAction action, int vk) =>
        new() { Action = action, Vk = vk, Win = true, Shift = true };
}
