/*
 * Hosts the backend in-process for the test classes of the "backend" collection and offers them
 * helpers. InitializeAsync builds it from command-line style arguments, binds port 0 so the system
 * picks a free loopback port, and reads the bound address into BaseUrl after start; every helper
 * depends on that having run. The store comes from the app's service container, so tests can read
 * mailed links and feedback directly.
 */
using System.Net.Http.Json;
using ElsaNix.Backend;
using ElsaNix.Windows.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ElsaNix.Windows.Tests;

/// The backend stand-in from stubs/, hosted in-process on a free loopback port.
public sealed class BackendFixture : IAsyncLifetime
{
    /// <summary>
    /// Small limits let tests reach the command cap and the extract truncation quickly; both are
    /// passed to the backend in InitializeAsync.
    /// </summary>
    public const int CommandCap = 3;
    public const int ExtractMaxChars = 1000;

    private WebApplication _app = null!;
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// Folder the backend serves releases from; UpdaterTests empties and refills it for each check.
    /// </summary>
    public string Releases { get; } = Path.Combine(TestData.Root, "releases");
    public Store Store => _app.Services.GetRequiredService<Store>();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Releases);
        _app = Backend.Backend.Build(new[]
        {
            "--urls", "http://127.0.0.1:0", "--Releases", Releases,
            "--CommandCap", CommandCap.ToString(), "--ExtractMaxChars", ExtractMaxChars.ToString(),
            "--Logging:LogLevel:Default", "Warning",
        });
        await _app.StartAsync();
        // With port 0 the configured URL is not the real one; Urls holds the bound address only
        // after StartAsync.
        BaseUrl = _app.Urls.First();
    }

    public Task DisposeAsync() => _app.DisposeAsync().AsTask();

    public string LastLink(string email, string purpose)
    {
        // Last throws when no matching mail exists, so asking for a link that was never sent fails
        // the test here.
        lock (Store.Gate) return Store.Outbox.Last(m => m.To == email && m.Purpose == purpose).Link;
    }

    /// A fresh account, verified through its mailed link and signed in.
    public async Task<(ApiClient Api, string Email)> SignedInAsync()
    {
        var api = new ApiClient(BaseUrl);
        // A random address per call keeps the accounts of different tests apart in the shared
        // store.
        var email = $"user{Guid.NewGuid():N}@example.com";
        await api.RegisterAsync(email, "correct horse");
        using var web = new HttpClient();
        (await web.GetAsync(LastLink(email, "verify"))).EnsureSuccessStatusCode();
        Assert.True((await api.LoginAsync(email, "correct horse")).Ok);
        return (api, email);
    }

    /// An HttpClient carrying the ApiClient's session, for the stand-in's web-only routes.
    public static HttpClient Web(ApiClient api) => new(new HttpClientHandler { CookieContainer = api.Cookies });

    public async Task<string> MintLoginTokenAsync(ApiClient api)
    {
        using var web = Web(api);
        var answer = await web.PostAsync(BaseUrl + "/stub/login_token", null);
        // The answer is read as a JSON object and its "token" member returned as text.
        return (await answer.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["token"].ToString()!;
    }
}

[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>
{
}
