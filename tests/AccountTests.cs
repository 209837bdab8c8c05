/*
 * Drives ApiClient against the shared backend fixture to check the account flows: registration
 * with mailed verification, sign-in and sign-out, password reset and resent verification,
 * deletion, one-time token exchange, user settings, style and feedback. Tests that need a
 * signed-in user get one from BackendFixture.SignedInAsync, which makes a new random address on
 * each call, so those tests never share an account; the two tests with fixed addresses use
 * different ones. Mailed links are read from the store's outbox through LastLink and then followed
 * with a plain HttpClient.
 */
using ElsaNix.Windows.Services;
using Xunit;

namespace ElsaNix.Windows.Tests;

/// <summary>
/// Joins the "backend" collection, so every class in it shares one BackendFixture instance, and
/// xUnit runs those classes one after another rather than in parallel.
/// </summary>
[Collection("backend")]
public class AccountTests
{
    private readonly BackendFixture _backend;

    public AccountTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task SignUpNeedsVerificationThenSignsInAndReadsTheAccount()
    {
        // A fresh client holds no session cookie, so any signed-in state seen later comes only
        // from the logins in this test.
        using var api = new ApiClient(_backend.BaseUrl);
        const string email = "ann@example.com";

        var registered = await api.RegisterAsync(email, "correct horse");
        Assert.True(registered.Ok && registered.RequiresVerification);
        // Signing in before the verify link is followed must fail and set RequiresVerification,
        // which tells an unverified account apart from a wrong password.
        var early = await api.LoginAsync(email, "correct horse");
        Assert.False(early.Ok);
        Assert.True(early.RequiresVerification);

        // Following the mailed verify link is what marks the account verified;
        // EnsureSuccessStatusCode makes a broken link fail here rather than at the next login.
        using var web = new HttpClient();
        (await web.GetAsync(_backend.LastLink(email, "verify"))).EnsureSuccessStatusCode();
        Assert.True((await api.LoginAsync(email, "correct horse")).Ok);

        var me = await api.GetMeAsync();
        Assert.NotNull(me);
        Assert.True(me.SignedIn);
        Assert.Equal(email, me.Email);
        // A new account has used no commands, and its cap is the value the fixture passed to the
        // backend (3).
        Assert.Equal((0, BackendFixture.CommandCap), (me.CommandUsed, me.CommandCap));
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var (_, email) = await _backend.SignedInAsync();
        // A new client without cookies tries the wrong password, so GetMeAsync returning null
        // below shows the failed login left no session behind.
        using var api = new ApiClient(_backend.BaseUrl);

        var result = await api.LoginAsync(email, "wrong password");

        Assert.False(result.Ok);
        // RequiresVerification stays false because the fixture already verified this account, so
        // the refusal comes from the password alone.
        Assert.False(result.RequiresVerification);
        Assert.Null(await api.GetMeAsync());
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        var (api, _) = await _backend.SignedInAsync();

        await api.LogoutAsync();

        Assert.Null(await api.GetMeAsync());
    }

    [Fact]
    public async Task PasswordResetAndResendVerificationMailTheirLinks()
    {
        using var api = new ApiClient(_backend.BaseUrl);
        const string email = "bob@example.com";
        await api.RegisterAsync(email, "correct horse");
        // Registration mailed the first verify link; LastLink takes the newest outbox entry for
        // this address and purpose.
        var first = _backend.LastLink(email, "verify");

        Assert.True(await api.ResendVerificationAsync(email));
        Assert.True(await api.RequestPasswordResetAsync(email));

        var resent = _backend.LastLink(email, "verify");
        // Each send mints a new random token, so the newest verify link differs from the first
        // one.
        Assert.NotEqual(first, resent);
        Assert.Contains("/reset?token=", _backend.LastLink(email, "reset"));
        using var web = new HttpClient();
        (await web.GetAsync(resent)).EnsureSuccessStatusCode();
        // The resent link verifies the account, which the successful login confirms.
        Assert.True((await api.LoginAsync(email, "correct horse")).Ok);
    }

    [Fact]
    public async Task DeleteAccountRemovesItAndSignsOut()
    {
        var (api, email) = await _backend.SignedInAsync();

        Assert.True(await api.DeleteAccountAsync());

        Assert.Null(await api.GetMeAsync());
        Assert.False((await api.LoginAsync(email, "correct horse")).Ok);
        // Deleting again fails because the session was removed together with the account.
        Assert.False(await api.DeleteAccountAsync());
    }

    [Fact]
    public async Task OneTimeTokenExchangesForASessionOnce()
    {
        var (web, email) = await _backend.SignedInAsync();
        // The token is minted through a web-only route with this client's session cookie, so it
        // belongs to this account.
        var token = await _backend.MintLoginTokenAsync(web);
        using var api = new ApiClient(_backend.BaseUrl);

        Assert.True(await api.ExchangeTokenAsync(token));
        Assert.Equal(email, (await api.GetMeAsync())?.Email);
        // The first exchange consumes the token, so a second client presenting the same token is
        // refused.
        Assert.False(await new ApiClient(_backend.BaseUrl).ExchangeTokenAsync(token));
    }

    [Fact]
    public async Task UserSettingsAreReadBackBySettings()
    {
        var (api, _) = await _backend.SignedInAsync();

        // The arguments set TTS enabled and rate; no engine is sent, so the account keeps its
        // default "local".
        Assert.True(await api.UpdateUserSettingsAsync(false, 1.5));
        var settings = await api.GetSettingsAsync();

        Assert.NotNull(settings?.Tts);
        Assert.False(settings.Tts.Enabled);
        Assert.Equal(1.5, settings.Tts.Rate);
        Assert.Equal("local", settings.Tts.Engine);
        // 300 seconds is the maximum recording length the test expects the settings answer to
        // carry.
        Assert.Equal(300, settings.MaxRecordSec);
    }

    [Fact]
    public async Task StyleIsStoredWithTheVocabularyEchoAndAnOversizedPartIsRefused()
    {
        var (api, _) = await _backend.SignedInAsync();

        var saved = await api.SetStyleAsync(new ApiClient.StylePart("Formal.", true), new ApiClient.StylePart("Short.", false),
            new ApiClient.StyleFlags(true, false), " Kubernetes \n\n  ElsaNix \n");
        // 4001 characters is over the limit the test expects for one style part, so this save is
        // refused and must not replace the first one.
        var refused = await api.SetStyleAsync(new ApiClient.StylePart(new string('x', 4001), true), new ApiClient.StylePart("", true));
        var style = await api.GetStyleAsync();

        Assert.Equal(new ApiClient.StyleSaveResult(true, "Kubernetes\nElsaNix"), saved);
        Assert.False(refused.Ok);
        Assert.NotNull(style);
        Assert.Equal(new ApiClient.StylePart("Formal.", true), style.Dictation);
        Assert.Equal(new ApiClient.StylePart("Short.", false), style.Commands);
        Assert.Equal(new ApiClient.StyleFlags(true, false), style.Flags);
        Assert.Equal("Kubernetes\nElsaNix", style.Vocabulary);
    }

    [Fact]
    public async Task FeedbackIsStoredAndAnEmptyOneRefused()
    {
        using var api = new ApiClient(_backend.BaseUrl);

        // Feedback needs no sign-in; a body of only whitespace is refused.
        Assert.True(await api.SubmitFeedbackAsync("The overlay is great", "windows 10 · x64 · en-US"));
        Assert.False(await api.SubmitFeedbackAsync("  ", "windows 10 · x64 · en-US"));

        // The store's collections are read under its Gate lock; Assert.Single holds because no
        // other test submits feedback to this shared store.
        lock (_backend.Store.Gate)
        {
            var stored = Assert.Single(_backend.Store.Feedback);
            // The client fills in the app version from AppConfig.Version; the test never passes
            // it.
            Assert.Equal(("The overlay is great", AppConfig.Version), (stored.Body, stored.AppVersion));
        }
    }
}
