/*
 * Walks through the launcher self-update. SelfInstaller returns true while no build is published.
 * After the stub receives a random 4096-byte build, AutoUpdater must report it as a newer
 * mandatory version, download exactly those bytes with a matching SHA-256, and reject a wrong or
 * empty hash by deleting the file.
 */
using System.Security.Cryptography;
using GameLauncher.Services;

namespace GameLauncher.Tests;

[Collection("stub")]
public class UpdateTests(StubServer stub)
{
    [Fact]
    public async Task PublishedLauncherBuildIsReportedDownloadedAndVerified()
    {
        var api = new ApiService(stub.ApiUrl);
        // No build is offered yet: start-up goes on with this copy.
        Assert.True(await new SelfInstaller(api, stub.ApiUrl).CheckAndInstallAsync());

        // Random bytes make any download other than the published file fail the byte comparison.
        var exe = RandomNumberGenerator.GetBytes(4096);
        await stub.AdminAsync("launcher", new { version = "2.0.0", mandatory = true, changelog = "Исправления", exe = Convert.ToBase64String(exe) });

        var updater = new AutoUpdater(api, new LogService("https://launcher.example/api/v1"));
        // The current version 1.9.10 is below the published 2.0.0, so NeedsUpdate is expected.
        var info = await updater.CheckForUpdateAsync("1.9.10");
        Assert.True(info!.NeedsUpdate);
        Assert.True(info.IsMandatory);
        Assert.Equal("2.0.0", info.LatestVersion);

        var path = await updater.DownloadUpdateAsync(info.FileUrl);
        Assert.Equal(exe, File.ReadAllBytes(path));
        Assert.Equal(info.FileHash, await updater.ComputeSha256Async(path));

        // A wrong or a missing hash throws and deletes the file before anything is applied.
        await Assert.ThrowsAsync<Exception>(() => updater.VerifyAndApplyUpdate(path, new string('0', 64)));
        Assert.False(File.Exists(path));
        // The earlier file was deleted by the failed check, so a second download gives a file for
        // the empty-hash case.
        var again = await updater.DownloadUpdateAsync(info.FileUrl);
        await Assert.ThrowsAsync<Exception>(() => updater.VerifyAndApplyUpdate(again, ""));
        Assert.False(File.Exists(again));
    }
}
