using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Serilog;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Reads the focused field of the foreground app and puts text into it: UI Automation to read,
/// the clipboard plus a synthetic Ctrl+V or Unicode keystrokes to write, all input through
/// SendInput. Every clipboard call runs on <see cref="ClipboardSta"/>.
/// </summary>
public sealed class TextInjector
{
    public sealed record Captured(string Buffer, string Selection, string Clipboard, bool CaretPreserved, int? CursorOffset);

    public enum PrePaste { None, SelectAll }

    public enum InjectFailure { None, PasteRefused, ClipboardBusy, KeysRefused }

    /// <summary>Why the last PasteAsync / TypeUnicodeAsync returned false.</summary>
    public InjectFailure LastFailure { get; private set; }

    /// <summary>How long after an inject UndoAsync still treats the field's last edit as ours.</summary>
    private static readonly TimeSpan UndoWindow = TimeSpan.FromMinutes(2);
    /// <summary>Time the target gets to read the clipboard after Ctrl+V / Ctrl+C.</summary>
    private const int ClipboardSettleMs = 250;
    /// <summary>Typed input goes out in slices so a long text can't flood the target's queue.</summary>
    private const int InputsPerSlice = 200;

    private string? _rememberedClipboard;
    private IntPtr _lastInjectWindow;
    private DateTime _lastInjectUtc;

    /// <summary>
    /// The focused field through UI Automation (TextPattern, else ValuePattern); when nothing is
    /// readable and <paramref name="allowClipboardFallback"/> is on, Ctrl+A / Ctrl+C through the
    /// clipboard, which loses the caret. Clipboard is the clipboard's text either way.
    /// </summary>
    public async Task<Captured> CaptureContextAsync(bool allowClipboardFallback)
    {
        var clipboard = await ReadClipboardTextAsync();
        var field = await Task.Run(ReadFocusedField);
        if (field != null) return field with { Clipboard = clipboard ?? "" };
        if (!allowClipboardFallback) return new Captured("", "", clipboard ?? "", false, null);

        string copied = "";
        // Emptied first, so a copy that didn't happen can't read as the field's text.
        if (await RestoreClipboardAsync(null))
        {
            if (SendChord(VK_A) && SendChord(VK_C))
            {
                await Task.Delay(ClipboardSettleMs);
                copied = await ReadClipboardTextAsync() ?? "";
            }
            await RestoreClipboardAsync(clipboard);
        }
        return new Captured(copied, "", clipboard ?? "", false, null);
    }

    private static Captured? ReadFocusedField()
    {
        try
        {
            var element = AutomationElement.FocusedElement;
            // Password boxes are never read.
            if (element == null || element.Current.IsPassword) return null;
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var tp))
            {
                var text = (TextPattern)tp;
                var document = text.DocumentRange;
                var buffer = document.GetText(-1);
                try
                {
                    var selections = text.GetSelection();
                    if (selections.Length == 0) return new Captured(buffer, "", "", true, null);
                    return new Captured(buffer, selections[0].GetText(-1), "", true, OffsetOf(document, selections[0]));
                }
                catch (Exception ex)
                {
                    // The field's text stays; only the caret is unknown.
                    Log.Debug(ex, "TextInjector: UI Automation selection read failed");
                    return new Captured(buffer, "", "", true, null);
                }
            }
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var vp))
                return new Captured(((ValuePattern)vp).Current.Value ?? "", "", "", true, null);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "TextInjector: UI Automation read failed");
        }
        return null;
    }

    /// <summary>The caret offset: the length of the text before the range's start.</summary>
    private static int OffsetOf(TextPatternRange document, TextPatternRange range)
    {
        var before = document.Clone();
        before.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
        return before.GetText(-1).Length;
    }

    /// <summary>
    /// Puts the text on the clipboard and sends Ctrl+V (Ctrl+A first for SelectAll); the user's
    /// clipboard text is put back after a short wait. On refused input the text stays on the
    /// clipboard for a manual paste.
    /// </summary>
    public async Task<bool> PasteAsync(string text, PrePaste prePaste)
    {
        LastFailure = InjectFailure.None;
        var (readOk, userText) = await ClipboardSta.RunAsync(ReadClipboardText, "paste:save");
        if (!readOk || !await SetClipboardAsync(text, "paste:set"))
        {
            LastFailure = InjectFailure.ClipboardBusy;
            return false;
        }
        _rememberedClipboard = userText;
        var target = GetForegroundWindow();
        if ((prePaste == PrePaste.SelectAll && !SendChord(VK_A)) || !SendChord(VK_V))
        {
            LastFailure = InjectFailure.PasteRefused;
            return false;
        }
        MarkInjected(target);
        await Task.Delay(ClipboardSettleMs);
        await RestoreClipboardAsync(userText);
        return true;
    }

    /// <summary>
    /// Types the text as keystrokes after <paramref name="preDelayMs"/>, line breaks as Enter.
    /// skipUppercase: when true, lowercase ASCII letters go as virtual-key presses (for targets
    /// that ignore Unicode packets) and uppercase letters skip that path and go as Unicode, so no
    /// synthetic Shift is pressed; when false every character goes as a Unicode packet.
    /// Cancelling <paramref name="ct"/> during the delay throws and types nothing.
    /// </summary>
    public async Task<bool> TypeUnicodeAsync(string text, int preDelayMs, bool skipUppercase,
                                             CancellationToken ct = default)
    {
        LastFailure = InjectFailure.None;
        if (preDelayMs > 0) await Task.Delay(preDelayMs, ct);
        var target = GetForegroundWindow();
        var inputs = new List<INPUT>(text.Length * 2);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') continue;
            if (c is '\n' or '\r') AddKey(inputs, VK_RETURN, '\0');
            else if (skipUppercase && c is >= 'a' and <= 'z') AddKey(inputs, (ushort)(VK_A + (c - 'a')), '\0');
            else AddKey(inputs, 0, c);
        }
        for (int offset = 0; offset < inputs.Count; offset += InputsPerSlice)
        {
            if (offset > 0) await Task.Delay(10);
            if (!Send(inputs.Skip(offset).Take(InputsPerSlice).ToArray()))
            {
                LastFailure = InjectFailure.KeysRefused;
                return false;
            }
        }
        MarkInjected(target);
        return true;
    }

    /// <summary>Ctrl+Z into the field this injector recently wrote to; false when it has nothing
    /// of its own to undo (no recent inject, or another window in front).</summary>
    public Task<bool> UndoAsync()
    {
        if (_lastInjectWindow == IntPtr.Zero || DateTime.UtcNow - _lastInjectUtc > UndoWindow
            || GetForegroundWindow() != _lastInjectWindow)
            return Task.FromResult(false);
        _lastInjectWindow = IntPtr.Zero;
        return Task.FromResult(SendChord(VK_Z));
    }

    public async Task WriteResultClipboardAsync(string text)
    {
        if (!await SetClipboardAsync(text, "result")) Log.Warning("TextInjector: result copy failed");
    }

    /// <summary>
    /// Selects from the start of the focused field to where the email quote at or below its
    /// caret starts: the draft that <see cref="EmailQuoteProtection.ComposeMarkedBuffer"/> marks.
    /// </summary>
    public Task<bool> TrySelectAboveEmailQuoteAsync() => Task.Run(() =>
    {
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element == null || !element.TryGetCurrentPattern(TextPattern.Pattern, out var tp)) return false;
            var text = (TextPattern)tp;
            var document = text.DocumentRange;
            var selections = text.GetSelection();
            int caret = selections.Length == 0 ? 0 : OffsetOf(document, selections[0]);
            int quote = EmailQuoteProtection.FindQuoteStart(document.GetText(-1), caret);
            if (quote < 0) return false;
            var above = document.Clone();
            above.MoveEndpointByRange(TextPatternRangeEndpoint.End, above, TextPatternRangeEndpoint.Start);
            above.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, quote);
            above.Select();
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "TextInjector: select above email quote failed");
            return false;
        }
    });

    /// <summary>The clipboard text, else the user's text remembered when a paste replaced it.</summary>
    public async Task<string?> ReadOrRememberedClipboardTextAsync()
    {
        var text = await ReadClipboardTextAsync();
        return string.IsNullOrEmpty(text) ? _rememberedClipboard : text;
    }

    private void MarkInjected(IntPtr target)
    {
        _lastInjectWindow = target;
        _lastInjectUtc = DateTime.UtcNow;
    }

    private static string? ReadClipboardText() =>
        System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;

    private static async Task<string?> ReadClipboardTextAsync()
    {
        var (ok, text) = await ClipboardSta.RunAsync(ReadClipboardText, "read");
        return ok ? text : null;
    }

    private static async Task<bool> SetClipboardAsync(string text, string op) =>
        (await ClipboardSta.RunAsync(() => { System.Windows.Clipboard.SetDataObject(text, true); return true; }, op)).Ok;

    /// <summary>Puts the user's text back, or empties the clipboard when there was none.</summary>
    private static async Task<bool> RestoreClipboardAsync(string? text) => text != null
        ? await SetClipboardAsync(text, "restore")
        : (await ClipboardSta.RunAsync(() => { System.Windows.Clipboard.Clear(); return true; }, "clear")).Ok;

    // ===== SendInput =====

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const ushort VK_RETURN = 0x0D;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_A = 0x41;
    private const ushort VK_C = 0x43;
    private const ushort VK_V = 0x56;
    private const ushort VK_Z = 0x5A;

    /// <summary>Ctrl + the key, pressed and released.</summary>
    private static bool SendChord(ushort vk)
    {
        var inputs = new List<INPUT>(4);
        inputs.Add(Key(VK_CONTROL, '\0', 0));
        AddKey(inputs, vk, '\0');
        inputs.Add(Key(VK_CONTROL, '\0', KEYEVENTF_KEYUP));
        return Send(inputs.ToArray());
    }

    /// <summary>Down and up of a virtual key, or of a UTF-16 unit when vk is 0.</summary>
    private static void AddKey(List<INPUT> inputs, ushort vk, char unit)
    {
        uint flags = vk == 0 ? KEYEVENTF_UNICODE : 0;
        inputs.Add(Key(vk, unit, flags));
        inputs.Add(Key(vk, unit, flags | KEYEVENTF_KEYUP));
    }

    private static INPUT Key(ushort vk, char scan, uint flags) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } },
    };

    /// <summary>True when every event was inserted; fewer means the target refused input.</summary>
    private static bool Send(INPUT[] inputs)
    {
        try
        {
            return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == inputs.Length;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "TextInjector: SendInput failed");
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
}
