using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Persisted preferences: a JSON file under the shared
/// <see cref="AppConfig.DataDir"/>. Unknown fields are ignored and missing
/// ones take their defaults, so the file can grow without a migration.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// AllowNamedFloatingPointLiterals lets the NaN defaults of the dock and overlay coordinates
    /// round-trip as "NaN"; without it serializing a never-placed position would throw and Save
    /// would log a failure.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public int SchemaVersion { get; set; } = 1;

    /// <summary>Where the dock was dropped (screen coords of its top-left);
    /// NaN = never placed.</summary>
    public double DockLeft { get; set; } = double.NaN;
    public double DockTop { get; set; } = double.NaN;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DockAnchor Anchor { get; set; } = DockAnchor.BottomRight;
    public bool Vertical { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AppTheme Theme { get; set; } = AppTheme.Gray;

    /// <summary>Whether the dock is visible.</summary>
    public bool ShowDock { get; set; } = true;
    /// <summary>Keep the floating dock above other windows.</summary>
    public bool DockTopmost { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool EnableNotifications { get; set; } = true;

    /// <summary>BCP-47 code ("en", "sk"...).</summary>
    public string UiCulture { get; set; } = "en";
    /// <summary>Last opened settings page tag.</summary>
    public string LastSettingsPage { get; set; } = "";

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DockTheme DockTheme { get; set; } = DockTheme.Dark;
    public bool ShowRecordingOverlay { get; set; } = true;

    /// <summary>Last RecordingOverlay position (screen coords of its
    /// top-left); NaN = never moved.</summary>
    public double OverlayLeft { get; set; } = double.NaN;
    public double OverlayTop { get; set; } = double.NaN;

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public InjectMode InjectMode { get; set; } = InjectMode.Clipboard;
    public bool UseVkForLetters { get; set; }
    public bool AllowClipboardFallback { get; set; }
    public bool RestartReopenSettings { get; set; }
    public bool KeepMicWarm { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AudioQuality AudioQuality { get; set; } = AudioQuality.Standard;
    public double TtsRate { get; set; } = 1.0;
    public int TypeClipboardDelaySec { get; set; }

    /// <summary>The backend's address.</summary>
    public string ApiBaseUrl { get; set; } = AppConfig.BaseUrl;

    /// <summary>The update-check feed.</summary>
    public string UpdateFeedUrl { get; set; } =
        "https://elsanix.melnomex.com/releases/windows/manifest.json";
    public string LastSeenUpdateVersion { get; set; } = "";

    /// <summary>The rebindable hotkeys table. Missing actions are
    /// back-filled with their defaults on load.</summary>
    public List<HotkeyBinding> Hotkeys { get; set; } = HotkeyBinding.Defaults();

    [JsonIgnore]
    public static string FilePath =>
        Path.Combine(AppConfig.DataDir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath),
                    JsonOpts);
                if (loaded != null)
                {
                    // A file with "Hotkeys": null would otherwise leave a null list and break the
                    // migration and back-fill below.
                    loaded.Hotkeys ??= new List<HotkeyBinding>();
                    // v0.3.2 used Win+Shift+R for ReadClipboard; it now moves
                    // to Win+Shift+C so Win+Shift+R is free for ReadField.
                    // Only the exact old default is migrated, and only while
                    // ReadField is not bound yet, so a customised
                    // ReadClipboard binding is left untouched.
                    var cb = loaded.Hotkeys.Find(x => x.Action == HotkeyAction.ReadClipboard);
                    var hasReadField = loaded.Hotkeys.Exists(x => x.Action == HotkeyAction.ReadField);
                    // The pattern also fails when cb is null, so a file without a ReadClipboard
                    // entry skips the migration and gets the current default from the back-fill.
                    if (!hasReadField && cb is { Vk: 0x52, Win: true, Shift: true, Ctrl: false, Alt: false })
                    {
                        Log.Information("AppSettings: migrating v0.3.2 ReadClipboard hotkey Win+Shift+R → Win+Shift+C so Win+Shift+R is free for the new ReadField action");
                        // Only the key changes; the Win and Shift modifiers stay as loaded.
                        cb.Vk = 0x43; // VK_C
                    }
                    // Back-fill actions added after the file was first
                    // written.
                    foreach (var def in HotkeyBinding.Defaults())
                        if (!loaded.Hotkeys.Exists(x => x.Action == def.Action))
                            loaded.Hotkeys.Add(def.Clone());
                    // Only actions missing from the file are added, so user rebindings and any
                    // duplicates already in the file are kept as loaded.
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable file is not deleted; defaults are used in memory and the
            // next Save overwrites it.
            Log.Warning(ex, "AppSettings: load failed, using defaults");
        }
        // Also reached when the file is missing or its JSON is the literal null.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Writing to a sibling temp file and then moving it over the target means a crash
            // mid-write leaves the previous settings.json intact rather than truncated.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Failures are swallowed so a read-only or locked data folder never crashes the
            // caller; the in-memory settings stay current.
            Log.Error(ex, "AppSettings: save failed, settings will not persist ({Path})", FilePath);
        }
    }
}
