using System;
using System.IO;
using System.Linq;
using Serilog;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Rolling ring of the last five captured audio files: it is how a wrong transcription
/// gets told apart from bad audio.
/// </summary>
public static class DebugAudioRing
{
    public const int Capacity = 5;

    /// <summary>Save the captured utterance with the file extension <paramref name="ext"/>.</summary>
    public static void Save(string kind, byte[] bytes, string ext)
    {
        try
        {
            // The stamp has one-second resolution, so two saves of the same kind in one second
            // share a name and the second overwrites the first.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var name = $"{stamp}-{kind}.{ext}";
            var path = Path.Combine(AppConfig.DebugAudioDir, name);
            File.WriteAllBytes(path, bytes);
            Log.Information("DebugAudioRing: saved {Path} ({Bytes} B)", path, bytes.Length);
            // Pruning runs after the write so the new file is among those counted and is kept.
            Prune();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "DebugAudioRing: save failed");
        }
    }

    private static void Prune()
    {
        try
        {
            // Every file in the directory counts, whatever its kind or extension; the newest five
            // by last write time survive, and all older ones are deleted.
            var files = Directory.EnumerateFiles(AppConfig.DebugAudioDir)
                .Select(p => new FileInfo(p))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();
            foreach (var stale in files.Skip(Capacity))
            {
                try
                {
                    // A file that cannot be deleted, for instance because it is still open, is
                    // skipped and tried again on the next save.
                    stale.Delete();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "DebugAudioRing: prune skip {File}", stale.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "DebugAudioRing: prune failed");
        }
    }
}
