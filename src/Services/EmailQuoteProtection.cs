using System.Text.RegularExpressions;

namespace ElsaNix.Windows.Services;

/// <summary>
/// Keeps the quoted part of an email reply out of a voice command's reach. When a quote stands
/// below the caret, the outbound buffer is marked: <see cref="CursorMarker"/> at the caret and
/// <see cref="FrozenBelowMarker"/> where the quote starts. The backend rewrites only the text
/// above FROZEN-BELOW and answers with output insert_at_cursor.
/// </summary>
public static class EmailQuoteProtection
{
    /// <summary>Marker texts: the contract with the backend.</summary>
    public const string CursorMarker = "<<<CURSOR>>>";
    public const string FrozenBelowMarker = "<<<FROZEN-BELOW>>>";

    private static readonly Regex ReplyHeader = new(@"^On\s.+\swrote:$", RegexOptions.Compiled);
    private static readonly Regex OriginalMessage = new(@"^-{2,}\s*Original Message\s*-{2,}$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex HeaderField = new(@"^(Sent|Date|To|Cc|Subject):",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The buffer with both markers when a quoted reply starts at or below the caret; otherwise
    /// (no quote there, or the caret out of range) the very same instance.
    /// </summary>
    public static string ComposeMarkedBuffer(string buffer, int caret)
    {
        if (caret < 0 || caret > buffer.Length) return buffer;
        int quote = FindQuoteStart(buffer, caret);
        if (quote < 0) return buffer;
        return buffer[..caret] + CursorMarker + buffer[caret..quote] + FrozenBelowMarker + "\n" + buffer[quote..];
    }

    /// <summary>
    /// Offset of the first line at or after <paramref name="from"/> that starts a quote: a reply
    /// header ("On … wrote:"), an "-----Original Message-----" line, a "From:" header block, or
    /// a run of lines beginning with "&gt;" (a "&gt;" line right under a quote continues it).
    /// -1 when there is none.
    /// </summary>
    public static int FindQuoteStart(string text, int from)
    {
        var lines = SplitLines(text);
        bool inQuote = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var (start, line) = lines[i];
            var t = line.Trim();
            bool quoted = t.StartsWith('>');
            // A From: line counts only with another header field among the next lines.
            bool starts = ReplyHeader.IsMatch(t) || OriginalMessage.IsMatch(t) || (quoted && !inQuote)
                || (t.StartsWith("From:", StringComparison.OrdinalIgnoreCase)
                    && lines.Skip(i + 1).Take(4).Any(l => HeaderField.IsMatch(l.Line.Trim())));
            if (starts && start >= from) return start;
            // Blank lines keep the state; any other line that is no quote ends the run.
            if (t.Length > 0) inQuote = starts || (inQuote && quoted);
        }
        return -1;
    }

    /// <summary>Each line with its start offset; "\r\n", "\n" and "\r" all end a line.</summary>
    private static List<(int Start, string Line)> SplitLines(string text)
    {
        var lines = new List<(int, string)>();
        int start = 0;
        for (int i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] != '\n' && text[i] != '\r') continue;
            lines.Add((start, text[start..i]));
            if (i < text.Length - 1 && text[i] == '\r' && text[i + 1] == '\n') i++;
            start = i + 1;
        }
        return lines;
    }
}
