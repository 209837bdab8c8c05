/*
 * Checks that AppSettings migrates an older hotkey layout on load and round-trips its values
 * through the settings file. Each test writes or saves the file at AppSettings.FilePath, which
 * sits under the temporary data folder TestData sets up, and then reads it back with
 * AppSettings.Load.
 */
using ElsaNix.Windows.Services;
using Xunit;

namespace ElsaNix.Windows.Tests;

public class AppSettingsTests
{
    private static void WriteSettings(string json) => File.WriteAllText(AppSettings.FilePath, json);

    /// <summary>
    /// Only two hotkeys, with ReadClipboard on Win+Shift and key 82, that is 0x52.
    /// </summary>
    private const string V032 = """
        {
          "Hotkeys": [
            { "Action": "Dictate", "Vk": 68, "Win": true, "Shift": true },
            { "Action": "ReadClipboard", "Vk": 82, "Win": true, "Shift": true }
          ]
        }
        """;

    [Fact]
    public void V032ReadClipboardMovesToWinShiftCAndMissingActionsAreBackFilled()
    {
        WriteSettings(V032);

        var hotkeys = AppSettings.Load().Hotkeys;

        // The old Win+Shift+0x52 ReadClipboard binding moves to 0x43, and ReadField takes over
        // 0x52.
        var read = Assert.Single(hotkeys, h => h.Action == HotkeyAction.ReadClipboard);
        Assert.Equal(0x43, read.Vk);
        Assert.True(read.Win && read.Shift);
        Assert.Equal(0x52, Assert.Single(hotkeys, h => h.Action == HotkeyAction.ReadField).Vk);
        // Actions missing from the file are filled in from HotkeyBinding.Defaults, so the loaded
        // actions match the default set exactly.
        Assert.Equal(HotkeyBinding.Defaults().Select(d => d.Action).OrderBy(a => a),
                     hotkeys.Select(h => h.Action).OrderBy(a => a));
    }

    /// <summary>
    /// Only the exact old binding migrates: an extra Ctrl or another key (75, 0x4B) keeps
    /// ReadClipboard where it was.
    /// </summary>
    [Theory]
    [InlineData("""{ "Hotkeys": [ { "Action": "ReadClipboard", "Vk": 82, "Win": true, "Shift": true, "Ctrl": true } ] }""", 0x52)]
    [InlineData("""{ "Hotkeys": [ { "Action": "ReadClipboard", "Vk": 75, "Win": true, "Shift": true } ] }""", 0x4B)]
    public void CustomisedReadClipboardStays(string json, int vk)
    {
        WriteSettings(json);

        Assert.Equal(vk, AppSettings.Load().Hotkeys.Single(h => h.Action == HotkeyAction.ReadClipboard).Vk);
    }

    [Fact]
    public void SaveThenLoadKeepsNaNOverlayPositionAndValues()
    {
        var settings = new AppSettings { TtsRate = 1.25, InjectMode = InjectMode.ByApp };
        settings.Save();

        var loaded = AppSettings.Load();

        // An unset overlay position is NaN and must survive the JSON round trip, where NaN has no
        // plain number form.
        Assert.True(double.IsNaN(loaded.OverlayLeft) && double.IsNaN(loaded.OverlayTop));
        Assert.Equal(1.25, loaded.TtsRate);
        Assert.Equal(InjectMode.ByApp, loaded.InjectMode);
    }
}
