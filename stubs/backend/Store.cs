// Stand-in for the hosted ElsaNix backend: its in-memory state (see Backend.cs).
using System.Security.Cryptography;

namespace ElsaNix.Backend;

/// Accounts, sessions, one-time tokens, feedback, and the outbox of the mails the hosted
/// backend would send (each mail is written to the console instead).
public sealed class Store
{
    public sealed class Account
    {
        public required string Email { get; init; }
        public required byte[] Salt { get; set; }
        public required byte[] Hash { get; set; }
        public bool Verified { get; set; }
        public double TranscribedSec { get; set; }
        public int CommandsUsed { get; set; }
        public bool TtsEnabled { get; set; } = true;
        public double TtsRate { get; set; } = 1.0;
        public string TtsEngine { get; set; } = "local";
        /// dictation, commands, and the phone pair shown under "other".
        public Dictionary<string, (string Text, bool On)> Style { get; } = new()
        {
            ["dictation"] = ("", true), ["commands"] = ("", true),
            ["phone_dictation"] = ("", true), ["phone_commands"] = ("", true),
        };
        public bool OneParagraph { get; set; }
        public bool NoConjStop { get; set; }
        public string Vocabulary { get; set; } = "";

        public bool PasswordMatches(string password) =>
            CryptographicOperations.FixedTimeEquals(HashPassword(password, Salt), Hash);
    }

    public sealed record Mail(string To, string Purpose, string Link);
    public sealed record FeedbackEntry(string? Email, string Body, string AppVersion, string Diagnostics);

    public static readonly string[] TtsEngines = { "local", "neural" };

    /// Every read and write of the collections below happens under this lock.
    public object Gate { get; } = new();
    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// session id → email
    public Dictionary<string, string> Sessions { get; } = new();
    /// token → (email, purpose: verify, reset or login)
    public Dictionary<string, (string Email, string Purpose)> Tokens { get; } = new();
    public List<Mail> Outbox { get; } = new();
    public List<FeedbackEntry> Feedback { get; } = new();

    public static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public string Mint(string email, string purpose)
    {
        var token = NewToken();
        Tokens[token] = (email, purpose);
        return token;
    }

    /// The email a one-time token was minted for, consuming it; null when unknown.
    public string? Redeem(string token, string purpose)
    {
        if (!Tokens.TryGetValue(token, out var t) || t.Purpose != purpose) return null;
        Tokens.Remove(token);
        return t.Email;
    }

    /// Mints a token and "mails" its link: kept in the outbox and written to the console.
    public void SendLink(string email, string purpose, string baseUrl, string path)
    {
        var link = $"{baseUrl}{path}?token={Mint(email, purpose)}";
        Outbox.Add(new Mail(email, purpose, link));
        Console.WriteLine($"[mail] {purpose} link for {email}: {link}");
    }

    public string NewSession(string email)
    {
        var id = NewToken();
        Sessions[id] = email;
        return id;
    }

    public void Delete(string email)
    {
        Accounts.Remove(email);
        foreach (var id in Sessions.Where(s => s.Value.Equals(email, StringComparison.OrdinalIgnoreCase)).Select(s => s.Key).ToList())
            Sessions.Remove(id);
        foreach (var token in Tokens.Where(t => t.Value.Email.Equals(email, StringComparison.OrdinalIgnoreCase)).Select(t => t.Key).ToList())
            Tokens.Remove(token);
    }
}
