using System.Security.Cryptography;
using GameLauncher.Models;
using GameLauncher.Services;

namespace GameLauncher.Tests;

[Collection("stub")]
public class ClientTests(StubServer stub)
{
    private readonly ApiService _api = new(stub.ApiUrl);
    /// <summary>
    /// Each test instance gets its own folder, so tests never see each other's files.
    /// </summary>
    private readonly string _dir = Path.Combine(StubServer.TempRoot, "client-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A new ClientService per call, so a second sync can't rely on state kept from the first.
    /// </summary>
    private ClientService NewClientService() => new(_api, new LogService(stub.ApiUrl));

    /// <summary>
    /// ToHexString gives upper case, so it is lowered to match the manifest hashes.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    private async Task<ClientManifest> InstallAsync()
    {
        var manifest = await new GameApiService(_api).GetManifestAsync();
        await NewClientService().SyncWithManifestAsync(manifest!, _dir);
        return manifest!;
    }

    [Fact]
    public async Task SyncInstallsEveryFileAndDownloadsAChangedOneAgain()
    {
        var manifest = await InstallAsync();
        Assert.NotEmpty(manifest.Files);
        foreach (var file in manifest.Files)
            Assert.Equal(file.Hash, Sha256(Path.Combine(_dir, file.Path)));
        Assert.True(NewClientService().IsInstalled(_dir));

        var changed = Path.Combine(_dir, manifest.Files[0].Path);
        // Same path, other bytes: the resync has to find the change by hash and download the file
        // again.
        File.WriteAllText(changed, "tampered");
        await NewClientService().SyncWithManifestAsync(manifest, _dir);
        Assert.Equal(manifest.Files[0].Hash, Sha256(changed));
    }

    [Fact]
    public async Task ManifestPathLeadingOutOfTheFolderIsRefused()
    {
        var manifest = new ClientManifest
        {
            Files = { new ManifestFile { Path = "../escaped.txt", Hash = new string('0', 64), Size = 1, Url = stub.BaseUrl + "/nothing" } }
        };
        // The path must be refused with InvalidDataException. No file may appear one level above
        // the folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => NewClientService().SyncWithManifestAsync(manifest, _dir));
        Assert.False(File.Exists(Path.Combine(_dir, "..", "escaped.txt")));
    }

    [Fact]
    public async Task IntegrityCheckPassesAfterInstallAndListsChangedAndMissingFiles()
    {
        var manifest = await InstallAsync();
        var checker = new IntegrityChecker();
        Assert.True((await checker.CheckAsync(_dir, manifest)).IsValid);

        File.WriteAllText(Path.Combine(_dir, manifest.Files[0].Path), "tampered");
        File.Delete(Path.Combine(_dir, manifest.Files[1].Path));
        var result = await checker.CheckAsync(_dir, manifest);

        Assert.False(result.IsValid);
        // A missing file counts as mismatched too. Both are listed in manifest order.
        Assert.Equal(new[] { manifest.Files[0].Path, manifest.Files[1].Path }, result.MismatchedFiles);
    }
}
