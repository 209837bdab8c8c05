using System.IO;
using System.Reflection;
using SysPath = System.IO.Path;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Constants and well-known paths of the native Windows client.
/// </summary>
public static class AppConfig
{
    public const string BaseUrl = "https://elsanix.melnomex.com";
    public const int HoldVsTapMs = 1000;
    /// <summary>
    /// Computed once at type initialization, so UserAgent below sees the final value.
    /// </summary>
    public static readonly string Version = ReadVersion();
    public static readonly string UserAgent = $"ElsaNix-Windows/{Version}";

    /// <summary>
    /// The app version, read from the assembly's informational version
    /// (without any "+&lt;commit-sha&gt;" suffix); falls back to the assembly
    /// version, then to "0.0.0".
    /// </summary>
    private static string ReadVersion()
    {
        var asm = typeof(AppConfig).Assembly;
        var raw = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(raw))
        {
            var plus = raw.IndexOf('+');
            // "1.4.0+abc123" becomes "1.4.0"; the build metadata after the plus is dropped.
            return plus >= 0 ? raw[..plus] : raw;
        }
        var v = asm.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>"Microsoft Store" when the process runs from a
    /// <c>WindowsApps</c> package folder, "MSIX (dev install)" for the
    /// developer layout install, else the classic installer build.</summary>
    public static string InstallChannel
    {
        get
        {
            var appPath = Environment.ProcessPath ?? "";
            // Checked before the dev-layout marker, so a path containing both reports the Store
            // channel.
            if (appPath.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase))
                return "Microsoft Store";
            if (appPath.Contains("ElsaNix-MSIX-DevLayout", StringComparison.OrdinalIgnoreCase))
                return "MSIX (dev install)";
            return "Installer (.exe)";
        }
    }

    /// <summary>True when the OS manages updates itself (Store / MSIX dev
    /// install).</summary>
    public static bool IsManagedExternally =>
        InstallChannel is "Microsoft Store" or "MSIX (dev install)";

    /// <summary>
    /// <c>%LOCALAPPDATA%\ElsaNix</c>, created on access.
    /// </summary>
    public static string DataDir
    {
        get
        {
            // Every access recreates the folder if needed, so callers can write into it even after
            // it was deleted while running.
            var dir = SysPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElsaNix");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Diagnostic log folder under <see cref="DataDir"/>.</summary>
    public static string LogDir
    {
        get
        {
            var dir = SysPath.Combine(DataDir, "logs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Maps a path under <c>LocalAppData</c> to where it actually lives on
    /// disk: identity for an installer build; for an externally managed
    /// (MSIX) install, the matching folder under the package's
    /// <see cref="global::Windows.Storage.ApplicationData.LocalCacheFolder"/>
    /// <c>\Local\…</c> when it exists. Never throws: any failure falls back
    /// to the given path.
    /// </summary>
    public static string OnDisk(string path)
    {
        // Installer builds see LocalAppData directly, so no redirection is needed.
        if (!IsManagedExternally) return path;
        try
        {
            var realRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // GetRelativePath of a path outside LocalAppData yields a "..\" path, which normally
            // won't exist under the cache folder, so the original path is returned.
            var candidate = SysPath.Combine(global::Windows.Storage.ApplicationData.Current.LocalCacheFolder.Path,
                "Local", SysPath.GetRelativePath(realRoot, path));
            // The redirected folder is used only if it already exists; otherwise the caller keeps
            // the path it passed.
            return Directory.Exists(candidate) ? candidate : path;
        }
        catch (Exception)
        {
            return path;
        }
    }

    /// <summary>
    /// Folder for diagnostic audio captures under <see cref="DataDir"/>.
    /// </summary>
    public static string DebugAudioDir
    {
        get
        {
            var dir = SysPath.Combine(DataDir, "debug-audio");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The session file under <see cref="DataDir"/>.
    /// </summary>
    public static string SessionFile => SysPath.Combine(DataDir, "session.bin");
}
