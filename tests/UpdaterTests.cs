/*
 * Checks Updater's release check and its download refusals against the release folder the backend
 * fixture serves. UpdaterWithRelease clears that folder, writes one release file and points a new
 * Updater at the backend's Windows manifest, so each check sees exactly one artifact. Being in the
 * backend collection keeps these tests from running alongside each other and clearing the folder
 * mid-test.
 */
using System.Text;
using ElsaNix.Windows.Services;
using Xunit;

namespace ElsaNix.Windows.Tests;

/// Checks and refusals only: no test reaches the install or self-replace step (the refused
/// downloads are installer names, so even a broken check would never try to swap the host).
[Collection("backend")]
public class UpdaterTests
{
    private readonly BackendFixture _backend;

    public UpdaterTests(BackendFixture backend) => _backend = backend;

    private Updater UpdaterWithRelease(string fileName, string content)
    {
        // Old files are removed first so the manifest lists only this test's release.
        foreach (var old in Directory.GetFiles(_backend.Releases)) File.Delete(old);
        File.WriteAllText(Path.Combine(_backend.Releases, fileName), content);
        return new Updater(new AppSettings { UpdateFeedUrl = _backend.BaseUrl + "/releases/windows/manifest.json" });
    }

    [Fact]
    public async Task CheckFindsANewerRelease()
    {
        var update = await UpdaterWithRelease("ElsaNix-Setup-v99.0.0.exe", "MZ installer").CheckAsync();

        Assert.NotNull(update);
        Assert.Equal("99.0.0", update.Version);
        Assert.EndsWith("/releases/windows/ElsaNix-Setup-v99.0.0.exe", update.Url);
        // 12 is the byte length of "MZ installer", and the expected hash is its SHA-256 in
        // lowercase hex.
        Assert.Equal(12, update.Size);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("MZ installer"))).ToLowerInvariant(),
                     update.Sha256);
    }

    [Theory]
    [InlineData("same")]
    [InlineData("ElsaNix-99.1.0.dmg")]
    public async Task CheckFindsNothingForTheSameVersionOrANonWindowsArtifact(string fileName)
    {
        // A release at the running app's own version must not count as an update.
        if (fileName == "same") fileName = $"ElsaNix-v{AppConfig.Version}.exe";

        // Neither the same version nor a .dmg artifact yields an update.
        Assert.Null(await UpdaterWithRelease(fileName, "MZ build").CheckAsync());
    }

    [Theory]
    [InlineData("PK not an executable", false)]
    [InlineData("MZ but tampered", true)]
    public async Task DownloadIsRefusedWhenNotAnExecutableOrTheHashDiffers(string content, bool wrongHash)
    {
        var updater = UpdaterWithRelease("ElsaNix-Setup-v99.2.0.exe", content);
        var update = await updater.CheckAsync();
        Assert.NotNull(update);
        // Replacing the hash in a record copy makes it disagree with the served file.
        if (wrongHash) update = update with { Sha256 = new string('0', 64) };
        bool shutdown = false;

        // Both cases must return false, never call the shutdown callback, and leave no installer
        // in the temporary ElsaNix folder.
        Assert.False(await updater.DownloadAndInstallAsync(update, () => shutdown = true));
        Assert.False(shutdown);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ElsaNix", "ElsaNix-Setup-v99.2.0.exe")));
    }
}
