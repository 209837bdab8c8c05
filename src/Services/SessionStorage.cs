using Serilog;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Disk-backed cookie persistence. The cookie jar is serialised to JSON and
/// protected with the DataProtectionApi (current-user scope), so a copy of the
/// file under another account is unreadable.
/// </summary>
public sealed class SessionStorage
{
    /// <summary>Entropy blob — not a secret, just a domain-separator for the file KEK.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElsaNix.Windows.session.v1");

    public void Load(CookieContainer jar)
    {
        var path = AppConfig.SessionFile;
        // A missing file is the normal first-run case and leaves the jar untouched.
        if (!File.Exists(path)) return;
        try
        {
            var blob = File.ReadAllBytes(path);
            var json = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<List<StoredCookie>>(json);
            // A JSON literal null deserialises to null; the file is kept and nothing is loaded.
            if (stored == null) return;
            var now = DateTime.UtcNow;
            int restored = 0;
            foreach (var item in stored)
            {
                // DateTime.MinValue marks a session cookie with no expiry; those are always
                // restored, expired ones skipped.
                if (item.Expires != DateTime.MinValue && item.Expires < now) continue;
                var c = new Cookie(item.Name, item.Value, item.Path, item.Domain)
                {
                    HttpOnly = item.HttpOnly,
                    Secure = item.Secure,
                };
                // Expires is assigned only when set, so session cookies stay session cookies after
                // reload.
                if (item.Expires != DateTime.MinValue) c.Expires = item.Expires;
                jar.Add(c);
                restored++;
            }
            Log.Information("SessionStorage: loaded {Count} cookie(s)", restored);
        }
        catch (Exception ex)
        {
            // Corrupt or schema-mismatched store — drop it.
            Log.Warning(ex, "SessionStorage: load failed, ignoring session.bin");
            // Any failure, including a wrong user or a changed entropy, deletes the file so the
            // next start signs in fresh rather than failing every time.
            TryDelete(path);
        }
    }

    public void Save(CookieContainer jar)
    {
        try
        {
            var stored = new List<StoredCookie>();
            foreach (Cookie c in jar.GetAllCookies())
            {
                stored.Add(new StoredCookie(
                    c.Name, c.Value, c.Domain, c.Path,
                    c.Expires == DateTime.MinValue ? DateTime.MinValue : c.Expires.ToUniversalTime(),
                    c.HttpOnly, c.Secure));
            }
            var json = JsonSerializer.SerializeToUtf8Bytes(stored);
            var blob = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            var path = AppConfig.SessionFile;
            // Atomic-ish write: dump to a temp path, then move (replaces target).
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, blob);
            // Moving over the target means a crash mid-write leaves either the old file or a stray
            // .tmp, never a half-written session file.
            File.Move(tmp, path, overwrite: true);
            Log.Information("SessionStorage: saved {Count} cookie(s)", stored.Count);
        }
        catch (Exception ex)
        {
            // Save failures are logged only; the previous file, if any, stays in place.
            Log.Warning(ex, "SessionStorage: save failed");
        }
    }

    public void Clear()
    {
        TryDelete(AppConfig.SessionFile);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Log.Warning(ex, "SessionStorage: delete failed"); }
    }

    /// <summary>JSON-friendly mirror of the System.Net.Cookie fields we care about.</summary>
    private sealed record StoredCookie(
        string Name,
        string Value,
        string Domain,
        string Path,
        DateTime Expires,
        bool HttpOnly,
        bool Secure);
}
