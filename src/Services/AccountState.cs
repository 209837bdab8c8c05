namespace ElsaNix.Windows.Services;

/// <summary>
/// Account/limits state: what the signed-in account is entitled to — plan,
/// limits, usage and text-to-speech affordances. Pure value type.
/// </summary>
public sealed class AccountState
{
    public bool SignedIn { get; set; }
    public string? Email { get; set; }
    public string Plan { get; set; } = "free";
    public string PlanLabel { get; set; } = "Free";
    public int UsedMin { get; set; }
    /// <summary>
    /// Null means no cap reported for the plan, unlike 0.
    /// </summary>
    public int? CapMin { get; set; }
    public int CommandUsed { get; set; }
    /// <summary>
    /// Null means no command cap reported, as with CapMin.
    /// </summary>
    public int? CommandCap { get; set; }
    public bool InTrial { get; set; }
    public string? TrialEndsAt { get; set; }

    public bool IsAdmin { get; set; }

    public bool TtsVisible { get; set; }
    public bool TtsEnabled { get; set; }
    public double TtsRate { get; set; } = 1.0;
    public string TtsEngine { get; set; } = "local";

    /// <summary>Per-dictation recording cap in seconds; null = not
    /// given.</summary>
    public int? MaxRecordSec { get; set; }

    /// <summary>Text-to-speech engines the signed-in account may use.</summary>
    public List<string> TtsAvailableEngines { get; set; } = new();

    /// <summary>
    /// All other fields keep their free-plan defaults, so a signed-out state still reads as plan
    /// "free" with no caps.
    /// </summary>
    public static AccountState SignedOut() => new() { SignedIn = false };
}
