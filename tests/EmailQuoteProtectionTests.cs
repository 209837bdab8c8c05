/*
 * Checks EmailQuoteProtection.ComposeMarkedBuffer, which puts a cursor marker at the caret and,
 * when a quoted reply follows the caret, a frozen-below marker on its own line before the quote.
 * When no quote lies below the caret, the input string itself comes back unchanged.
 */
using ElsaNix.Windows.Services;
using Xunit;

namespace ElsaNix.Windows.Tests;

public class EmailQuoteProtectionTests
{
    private const string Draft = "Thanks, see you then.\n";
    private const string Quote = "On Mon, 7 Dec 2026 at 10:00, Ann <ann@example.com> wrote:\n> Shall we meet at noon?\n";

    [Fact]
    public void QuoteBelowCaretIsMarkedInPlace()
    {
        var buffer = Draft + Quote;
        // Caret 6 is right after "Thanks", so the cursor marker goes there, and the frozen marker
        // plus a newline go just before the quote header.
        var marked = EmailQuoteProtection.ComposeMarkedBuffer(buffer, 6);

        Assert.Equal("Thanks" + EmailQuoteProtection.CursorMarker + ", see you then.\n"
                     + EmailQuoteProtection.FrozenBelowMarker + "\n" + Quote, marked);
    }

    [Theory]
    [InlineData("From: Ann <ann@example.com>\nSent: Monday\nTo: Bob\n\nHello")]
    [InlineData("-----Original Message-----\nHello")]
    [InlineData("> first quoted line\n> second\n")]
    public void EachQuoteFormStartsTheFrozenPart(string quote)
    {
        var marked = EmailQuoteProtection.ComposeMarkedBuffer(Draft + quote, 0);

        // With caret 0 the cursor marker comes first, so the frozen marker starts at the draft
        // length plus the marker length.
        Assert.Equal(Draft.Length + EmailQuoteProtection.CursorMarker.Length,
                     marked.IndexOf(EmailQuoteProtection.FrozenBelowMarker, StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("Dear Ann,\nFrom: the team\nBest regards", 0)]  // a From: line alone is no header block
    [InlineData(Draft + Quote, 200)]                           // caret out of range
    [InlineData(Draft + Quote, 40)]                            // the quote stands above the caret only
    public void NoQuoteBelowTheCaretGivesTheSameInstance(string buffer, int caret)
    {
        // Assert.Same checks that the very same instance is returned, not merely an equal string.
        Assert.Same(buffer, EmailQuoteProtection.ComposeMarkedBuffer(buffer, caret));
    }
}
