using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Polls a JSON manifest, verifies SHA-256, and swaps the running exe via a
/// rename-then-move dance (the running .exe cannot be overwritten directly,
/// but it can be renamed).
///
/// Flow when an update is installed:
///   1. Download the file to %TEMP%\ElsaNix\
///   2. Check the PE header (not for an .msi) and verify SHA-256 — refuse on mismatch
///   3. Installer downloads are launched directly; otherwise:
///   4. Rename current ElsaNix.exe → ElsaNix.exe.old
///   5. Move the new exe into the original path
///   6. Spawn the new exe via ShellExecute
///   7. Invoke the shutdown callback so the current process exits.
///   8. .old is deleted on next launch.
///
/// Version compare: simple major.minor.patch numeric only; we don't
/// support pre-release tags for auto-update.
/// </summary>
public sealed class Updater
{
    public sealed record UpdateAvailable(string Version, string Url, long Size, string Sha256);

    private readonly AppSettings _settings;

    public Updater(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Fetches the manifest at <see cref="AppSettings.UpdateFeedUrl"/> and
    /// compares its "latest" against the current build's
    /// <see cref="AppConfig.Version"/>. Returns null when there's nothing
    /// to install or when the fetch/parse fails (the failure is logged).
    /// </summary>
    public async Task<UpdateAvailable?> CheckAsync(CancellationToken ct = default)
    {
        string feed = _settings.UpdateFeedUrl;
        if (string.IsNullOrWhiteSpace(feed))
        {
            Serilog.Log.Information("Updater: UpdateFeedUrl not set, skipping");
            return null;
        }
        UpdateManifest? manifest;
        try
        {
            // A fresh client is created for each check. The 15-second timeout applies to the whole
            // request, including the body.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(AppConfig.UserAgent);
            string json = await http.GetStringAsync(feed, ct).ConfigureAwait(false);
            // Strip a leading UTF-8 BOM: JsonSerializer rejects a leading
            // U+FEFF when deserializing from a string.
            if (json.Length > 0 && json[0] == '\uFEFF')
            {
                json = json.Substring(1);
            }
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
        }
        catch (Exception ex)
        {
            // This catches network errors, timeouts, cancellation and JSON parse errors alike. The
            // caller only ever sees null.
            Serilog.Log.Warning(ex, "Updater: manifest fetch failed ({Feed})", feed);
            return null;
        }
        if (manifest is null
            || string.IsNullOrWhiteSpace(manifest.Latest)
            || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            Serilog.Log.Warning("Updater: manifest at {Feed} has no latest/downloadUrl", feed);
            return null;
        }
        // The artifact type is checked here, before the version compare, so an unusable URL is
        // refused even when it points at a newer release.
        if (!IsWindowsArtifact(manifest.DownloadUrl))
        {
            Serilog.Log.Warning("Updater: manifest URL {Url} is not a Windows artifact, refusing",
                manifest.DownloadUrl);
            return null;
        }
        // An equal version returns null as well. Since pre-release suffixes are ignored,
        // "1.2.3-rc" on the feed never counts as newer than a local 1.2.3.
        if (CompareSemver(manifest.Latest, AppConfig.Version) <= 0)
        {
            Serilog.Log.Information("Updater: up to date (local {Local}, latest {Latest})",
                AppConfig.Version, manifest.Latest);
            return null;
        }
        Serilog.Log.Information(
            "Updater: update available {Latest} (local {Local}) at {Url}",
            manifest.Latest, AppConfig.Version, manifest.DownloadUrl);
        return new UpdateAvailable(
            Version: manifest.Latest,
            Url: manifest.DownloadUrl,
            Size: manifest.Size ?? 0L,
            Sha256: manifest.Sha256!);
    }

    /// <summary>
    /// Downloads the binary/installer to a temporary location, verifies
    /// SHA-256, then either (a) launches the downloaded installer
    /// (URLs that look like installers), or
    /// (b) swaps the running .exe in place (bare-exe URLs).
    /// </summary>
    /// <param name="ct">External cancellation. The download client also has
    /// a 10-minute timeout.</param>
    public async Task<bool> DownloadAndInstallAsync(
        UpdateAvailable upd,
        Action shutdown,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Every failure, cancellation included, ends up in the catch below and returns false
        // instead of throwing.
        try
        {
            string stageDir = Path.Combine(Path.GetTempPath(), "ElsaNix");
            Directory.CreateDirectory(stageDir);
            // The extension comes from the URI path, so a query string or fragment never ends up
            // in the staged file name. A URL without an extension gives "".
            string pathExt = Path.GetExtension(new Uri(upd.Url).AbsolutePath);
            bool isInstallerWrapper = IsInstallerUrl(upd.Url);
            string fileName = isInstallerWrapper
                ? $"ElsaNix-Setup-v{upd.Version}{pathExt}"
                : $"ElsaNix-v{upd.Version}{pathExt}";
            string dest = Path.Combine(stageDir, fileName);

            // ResponseHeadersRead streams the body to disk instead of buffering the whole payload
            // in memory.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var resp = await http.GetAsync(upd.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                long? contentLength = resp.Content.Headers.ContentLength;
                // Content-Length takes priority over the manifest size. -1 means the total is
                // unknown, and then no progress is reported at all.
                long total = contentLength ?? (upd.Size > 0 ? upd.Size : -1);
                await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // File.Create truncates any file left from an earlier attempt at the same version.
                await using var dst = File.Create(dest);
                byte[] buf = new byte[81920];
                long read = 0;
                double lastReported = -1;
                int n;
                while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    read += n;
                    if (progress is not null && total > 0)
                    {
                        double frac = (double)read / total;
                        // Throttle: report only on >=1% increments so the UI
                        // isn't flooded with a report per chunk.
                        if (frac - lastReported >= 0.01 || frac >= 1.0)
                        {
                            progress.Report(frac);
                            lastReported = frac;
                        }
                    }
                }
            }

            // Sanity: the first bytes of an .exe are the 'MZ' header. Crude but
            // catches truncated downloads and non-executable payloads. An .msi is
            // not a PE file, so it is left to the SHA-256 check alone.
            bool isMsi = pathExt.Equals(".msi", StringComparison.OrdinalIgnoreCase);
            if (!isMsi && !LooksLikePeExecutable(dest))
            {
                Serilog.Log.Warning("Updater: downloaded {Dest} is not a PE executable, aborting",
                    dest);
                // The staged file is deleted so a rejected payload is never left in the temp
                // directory. A failed delete is ignored because the result is false either way.
                try { File.Delete(dest); } catch { /* cleanup */ }
                return false;
            }

            // SHA-256 verification — refuse on mismatch. The manifest's sha256
            // is authoritative; if it's missing, refuse anyway.
            if (string.IsNullOrWhiteSpace(upd.Sha256))
            {
                Serilog.Log.Warning("Updater: manifest is missing sha256 — refusing to install");
                try { File.Delete(dest); } catch { /* cleanup */ }
                return false;
            }
            string got = await ComputeSha256Async(dest, ct).ConfigureAwait(false);
            if (!string.Equals(got, upd.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Serilog.Log.Warning(
                    "Updater: SHA-256 mismatch (expected {Exp}, got {Got}) — refusing",
                    upd.Sha256, got);
                try { File.Delete(dest); } catch { /* cleanup */ }
                return false;
            }
            Serilog.Log.Information("Updater: SHA-256 verified");

            if (isInstallerWrapper)
            {
                Serilog.Log.Information("Updater: downloaded installer {Dest}, launching", dest);
                try
                {
                    Process.Start(new ProcessStartInfo(dest) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Updater: installer launch failed");
                    return false;
                }
                // Exit so the installer can replace the files.
                shutdown();
                return true;
            }

            // Swap via in-place rename:
            //      ElsaNix.exe       → ElsaNix.exe.old
            //      ElsaNix-vX.exe    → ElsaNix.exe
            // If the move fails, the rename is rolled back so the install
            // path is never left without ElsaNix.exe.
            if (!TrySelfReplace(dest, upd.Version, out string launchPath))
            {
                return false;
            }

            // Spawn the new build via ShellExecute.
            try
            {
                Process.Start(new ProcessStartInfo(launchPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Updater: relaunch failed — rolling back self-replace");
                // The swap has already happened, so this moves the new build back to the staging
                // path and restores the .old copy as the current exe.
                RollbackSwap(launchPath, dest);
                return false;
            }

            Serilog.Log.Information("Updater: swap complete, relaunching {Path}", launchPath);
            // Let the current process exit now that the new one is starting.
            shutdown();
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Updater: download/install failed");
            return false;
        }
    }

    /// <summary>
    /// Replaces the running .exe with the downloaded binary,
    /// preserving a `.exe.old` rollback artefact.
    ///
    /// Sequence:
    ///   1. Resolve current path (Process.MainModule.FileName).
    ///   2. If it's a `dotnet.exe` host or anywhere under `\bin\(Debug|Release)\`,
    ///      bail — we don't want dev runs to overwrite their own build dir.
    ///   3. Move current → current.old (deleting any prior .old first).
    ///   4. Move downloaded → current.
    ///   5. Caller is responsible for relaunching.
    ///
    /// Outputs the path the caller should ShellExecute into.
    /// </summary>
    private static bool TrySelfReplace(string newExePath, string newVersion, out string launchPath)
    {
        // launchPath is "" whenever the method returns false.
        launchPath = "";
        string? currentExe = CurrentExePath();
        if (currentExe is null)
        {
            Serilog.Log.Warning("Updater: can't resolve current exe path, skipping self-replace");
            return false;
        }

        // Dev-host guard: refuse if the path contains the standard MSBuild
        // output co-ordinates *or* if the host process is `dotnet.exe`.
        if (IsDevHost(currentExe))
        {
            Serilog.Log.Information(
                "Updater: running under a dev host ({Exe}) — refusing to self-replace; rebuild manually",
                currentExe);
            return false;
        }

        string oldPath = currentExe + ".old";
        try
        {
            // If this delete fails, the File.Move below throws because the destination already
            // exists, so the swap stops before anything is renamed.
            if (File.Exists(oldPath))
            {
                File.Delete(oldPath);   // previous .old is one upgrade stale; can't keep accumulating.
            }
        }
        catch (Exception ex)
        {
            // Swallow: this is also retried at every launch (CleanupStaleOldExe).
            Serilog.Log.Debug(ex, "Updater: stale .old cleanup deferred");
        }

        // Step 1: rename current → .old.
        try
        {
            // The running image can be renamed but not overwritten. Moving it aside first frees
            // the original path for the new build.
            File.Move(currentExe, oldPath);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex,
                "Updater: can't rename {Cur} → {Old} (locked? read-only install dir?)",
                currentExe, oldPath);
            return false;
        }

        // Step 2: move downloaded into the original path.
        try
        {
            File.Move(newExePath, currentExe);
        }
        catch (Exception ex)
        {
            // Roll back so the app isn't stranded with no current exe.
            Serilog.Log.Error(ex,
                "Updater: rename succeeded but couldn't move new exe in — rolling back");
            // The new exe stays at its staged path, so the caller's outer rollback has nothing to
            // undo here.
            try { File.Move(oldPath, currentExe); } catch { /* swallow */ }
            return false;
        }

        Serilog.Log.Information(
            "Updater: in-place swap to v{Ver} at {Path}", newVersion, currentExe);
        launchPath = currentExe;
        return true;
    }

    /// <summary>
    /// Restore <c>currentExe</c> from the <c>.old</c> sibling created by
    /// <see cref="TrySelfReplace"/> if a later step fails, moving the new
    /// build back to <c>downloadedExe</c>. Best effort — if the rollback
    /// itself fails, log and continue.
    /// </summary>
    private static void RollbackSwap(string currentExe, string downloadedExe)
    {
        string oldPath = currentExe + ".old";
        try
        {
            if (File.Exists(currentExe))
            {
                // The downloaded file was moved out of this path during the swap. Overwrite covers
                // a file that has since been staged there again.
                File.Move(currentExe, downloadedExe, overwrite: true);
            }
            if (File.Exists(oldPath))
            {
                File.Move(oldPath, currentExe);
            }
            Serilog.Log.Information("Updater: rollback complete — previous build restored at {Path}", currentExe);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex,
                "Updater: rollback failed — manual recovery may be needed (rename '{Old}' back to '{Cur}')",
                oldPath, currentExe);
        }
    }

    /// <summary>
    /// If a previous run left a `.exe.old` behind, drop it.
    /// Idempotent and silent on failure — if we can't delete the old binary
    /// now (still locked?), we'll retry next launch.
    /// </summary>
    public static void CleanupStaleOldExe()
    {
        try
        {
            string? current = CurrentExePath();
            if (current is null)
            {
                return;
            }
            string oldPath = current + ".old";
            if (File.Exists(oldPath))
            {
                // Deleting can fail while the previous process still holds the file. The catch
                // below leaves it for the next launch.
                File.Delete(oldPath);
                Serilog.Log.Information("Updater: cleaned up stale {Old}", oldPath);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Updater: stale .old cleanup failed (will retry next launch)");
        }
    }

    /// <summary>
    /// Path of the running process's main module, or null if it can't be read.
    /// </summary>
    private static string? CurrentExePath()
    {
        try
        {
            // MainModule can be null, and in that case the callers skip the swap or the cleanup.
            return Process.GetCurrentProcess().MainModule?.FileName;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Updater: GetCurrentProcess().MainModule threw");
            return null;
        }
    }

    private static bool IsDevHost(string exePath)
    {
        if (string.Equals(Path.GetFileName(exePath), "dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Forward slashes are normalised so that paths like ".../bin/Debug/..." also match.
        string normalised = exePath.Replace('/', '\\');
        return normalised.Contains("\\bin\\Debug\\", StringComparison.OrdinalIgnoreCase)
            || normalised.Contains("\\bin\\Release\\", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        byte[] hash = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
        // The hex is lowercase, and the compare against the manifest is case-insensitive, so an
        // uppercase manifest hash still matches.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static bool LooksLikePeExecutable(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> sig = stackalloc byte[2];
            // A file shorter than two bytes returns n < 2 and is treated as not a PE.
            int n = fs.Read(sig);
            // 'MZ' header is the canonical PE/COFF marker.
            return n == 2 && sig[0] == 0x4D && sig[1] == 0x5A;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Updater: PE header probe failed for {Path}", path);
            return false;
        }
    }

    /// <summary>
    /// Whitelist: this Windows updater only handles an .exe or an .msi.
    /// Anything else (e.g. a macOS `.dmg`/`.pkg` or a `.zip`) in a malformed
    /// manifest is refused.
    /// </summary>
    private static bool IsWindowsArtifact(string url)
    {
        // The query string and fragment are dropped first: "app.exe?sig=1" → "app.exe" passes,
        // while "app.zip#x.exe" → "app.zip" is refused.
        string path = url.Split('?', '#')[0];
        return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Heuristic: installer file names contain "setup" or end in `.msi`,
    /// so we know whether to hand off to ShellExecute (full upgrade) or do
    /// the in-place self-replace dance. Anything else is treated as a bare
    /// exe that replaces ElsaNix.exe directly.
    /// </summary>
    private static bool IsInstallerUrl(string url)
    {
        string path = url.Split('?', '#')[0];
        string fileName = Path.GetFileName(path);
        // "setup" can appear anywhere in the file name. "ElsaNix-Setup-1.2.exe" and "x.msi" are
        // launched as installers, while "ElsaNix-1.2.exe" is self-replaced.
        return fileName.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0
            || fileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Simple major.minor.patch numeric compare.
    /// Returns negative if <paramref name="a"/> is older than
    /// <paramref name="b"/>, 0 on equal, positive on newer.
    /// </summary>
    public static int CompareSemver(string a, string b)
    {
        int[] Parse(string v) =>
            (v ?? "").Split('.').Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out int n) ? n : 0).Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
        int[] pa = Parse(a);
        int[] pb = Parse(b);
        for (int i = 0; i < 3; i++)
        {
            int c = pa[i].CompareTo(pb[i]);
            if (c != 0)
            {
                return c;
            }
        }
        return 0;
    }

    /// <summary>
    /// The keys are matched exactly as spelled in the attributes, because the default serializer
    /// options are case-sensitive. A missing key leaves its property null.
    /// </summary>
    private sealed class UpdateManifest
    {
        [JsonPropertyName("latest")] public string? Latest { get; set; }
        [JsonPropertyName("released")] public string? Released { get; set; }
        [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("size")] public long? Size { get; set; }
    }
}
