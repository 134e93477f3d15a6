/*
 * Checks data the launcher keeps or sends. An analytics event is read back from the stub's
 * /admin/analytics list, settings survive a save and load and fall back to defaults on a corrupt
 * file, AccountStore keys accounts by email with newest first, and LogService writes into the logs
 * folder. Paths resolve under the temporary app-data folder that StubServer sets up.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GameLauncher.Models;
using GameLauncher.Services;

namespace GameLauncher.Tests;

[Collection("stub")]
public class LocalDataTests(StubServer stub)
{
    [Fact]
    public async Task AnalyticsEventReachesTheServerWithItsFields()
    {
        // The random marker picks out this test's event among any others the stub has stored.
        var marker = Guid.NewGuid().ToString();
        await new AnalyticsService(new ApiService(stub.ApiUrl)).SendEventAsync("CRASH", "1.9.10", "42",
            metadata: new Dictionary<string, object> { ["message"] = marker });

        using var http = new HttpClient();
        var events = await http.GetFromJsonAsync<JsonElement>(stub.BaseUrl + "/admin/analytics");
        var sent = events.EnumerateArray().Single(e =>
            e.TryGetProperty("metadata", out var m) && m.ValueKind == JsonValueKind.Object &&
            m.GetProperty("message").GetString() == marker);
        Assert.Equal("CRASH", sent.GetProperty("eventType").GetString());
        Assert.Equal("1.9.10", sent.GetProperty("launcherVersion").GetString());
        Assert.Equal("42", sent.GetProperty("userId").GetString());
        // "LINUX" assumes the tests run on Linux, where the XDG_CONFIG_HOME redirection also
        // applies.
        Assert.Equal("LINUX", sent.GetProperty("osPlatform").GetString());
    }

    [Fact]
    public void SettingsAreSavedAndLoadedAndACorruptFileGivesTheDefaults()
    {
        // Makes sure the next Save writes under the temp root and not into the user's real
        // settings.
        Assert.StartsWith(StubServer.TempRoot, LauncherSettings.LauncherDir);
        var settings = LauncherSettings.Load();
        settings.JavaMemoryMb = 3072;
        settings.LastTab = "Logs";
        settings.FavoriteServerIds.Add("7");
        settings.Save();

        var loaded = LauncherSettings.Load();
        Assert.Equal(3072, loaded.JavaMemoryMb);
        Assert.Equal("Logs", loaded.LastTab);
        Assert.Equal(new[] { "7" }, loaded.FavoriteServerIds);

        // Malformed JSON must make Load return defaults instead of throwing.
        File.WriteAllText(Path.Combine(LauncherSettings.LauncherDir, "settings.json"), "{ not json");
        var defaults = LauncherSettings.Load();
        Assert.Equal(1024, defaults.JavaMemoryMb);
        Assert.Equal("Home", defaults.LastTab);
        Assert.Equal(LauncherSettings.DefaultClientDir, defaults.ClientPath);
        Assert.True(defaults.AutoUpdateLauncher);
    }

    [Fact]
    public void AccountStoreRekeysByEmailSortsNewestFirstAndForgetsTheActiveOnRemove()
    {
        var store = new AccountStore();
        store.Upsert("old-id", "alice@test.local", "alice", "", "USER", "");
        // The 20 ms pauses keep the timestamps apart, so the newest-first order checked below is
        // fixed.
        Thread.Sleep(20);
        store.Upsert("bob-id", "bob@test.local", "bob", "", "USER", "");
        Thread.Sleep(20);
        // The email matches alice's despite its case, so this entry replaces old-id under the new
        // id instead of adding a third account.
        store.Upsert("new-id", "ALICE@test.local", "alice2", "", "ADMIN", "");

        Assert.Null(store.Get("old-id"));
        Assert.Equal("alice2", store.Get("new-id")!.Username);
        // Bob was saved before new-id's upsert, so the expected order is new-id then bob-id.
        Assert.Equal(new[] { "new-id", "bob-id" }, store.GetAll().Select(a => a.Id));

        store.ActiveId = "new-id";
        store.Remove("new-id");
        // A fresh AccountStore checks the stored state, not this instance's memory: removing the
        // active account leaves ActiveId empty.
        Assert.Equal("", new AccountStore().ActiveId);

        // GameDirFor must give the same folder for one id, a different folder for another id, and
        // a path under GameDataDir.
        Assert.Equal(AccountStore.GameDirFor("bob-id"), AccountStore.GameDirFor("bob-id"));
        Assert.NotEqual(AccountStore.GameDirFor("bob-id"), AccountStore.GameDirFor("new-id"));
        Assert.StartsWith(LauncherSettings.GameDataDir, AccountStore.GameDirFor("bob-id"));
    }

    [Fact]
    public void LogLinesLandInTheLogsFolder()
    {
        var marker = Guid.NewGuid().ToString();
        var log = new LogService("https://launcher.example/api/v1");
        log.Info("info " + marker);
        log.Error("error " + marker);

        // All log files are joined, so the test does not depend on how lines are split across
        // files.
        var text = string.Concat(Directory.GetFiles(LauncherSettings.LogsDir).Select(File.ReadAllText));
        Assert.Contains("[INFO] info " + marker, text);
        Assert.Contains("[ERROR] error " + marker, text);
    }
}
