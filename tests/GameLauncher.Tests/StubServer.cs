using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using GameLauncher.Services;

namespace GameLauncher.Tests;

/// <summary>
/// Starts the backend stand-in (stubs/server.js) on 127.0.0.1 with a free port for the whole test
/// run, serving a copy of its client folder, and stops it at the end.
/// </summary>
public sealed class StubServer : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));

    private readonly Process _node;
    public string BaseUrl { get; }
    public string ApiUrl => BaseUrl + "/api/v1/";
    public string ClientDir { get; } = Path.Combine(TempRoot, "stub-client");

    /// <summary>
    /// Runs before any test: the application-data folder (LauncherSettings, CacheService) points at
    /// a temporary folder, so no test writes the user's real settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        // GetFolderPath answers "" for a folder that does not exist.
        var appData = Directory.CreateDirectory(Path.Combine(TempRoot, "appdata")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
    }

    public StubServer()
    {
        CopyDirectory(Path.Combine(RepoRoot, "stubs", "data", "client"), ClientDir);
        var start = new ProcessStartInfo("node", Path.Combine(RepoRoot, "stubs", "server.js"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.Environment["HOST"] = "127.0.0.1";
        start.Environment["PORT"] = "0";
        start.Environment["CLIENT_DIR"] = ClientDir;
        _node = Process.Start(start)!;
        _node.ErrorDataReceived += (_, _) => { };
        _node.BeginErrorReadLine();

        var read = _node.StandardOutput.ReadLineAsync();
        if (!read.Wait(TimeSpan.FromSeconds(20)) || read.Result == null)
            throw new InvalidOperationException("the stand-in did not start");
        BaseUrl = Regex.Match(read.Result, @"http://\S+").Value;
    }

    /// <summary>A fresh ApiService signed in as a newly registered user.</summary>
    public async Task<(ApiService Api, AuthService Auth, string Email)> SignUpAsync(string password = "secret1")
    {
        var api = new ApiService(ApiUrl);
        var auth = new AuthService(api);
        var name = "u" + Guid.NewGuid().ToString("N")[..8];
        var email = name + "@test.local";
        Assert.True(await auth.RegisterAsync(email, name, password));
        return (api, auth, email);
    }

    public async Task<HttpResponseMessage> AdminAsync(string path, object body)
    {
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync(BaseUrl + "/admin/" + path, body);
        response.EnsureSuccessStatusCode();
        return response;
    }

    public void Dispose()
    {
        try { _node.Kill(true); _node.WaitForExit(5000); } catch { }
        try { Directory.Delete(TempRoot, true); } catch { }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "server.js")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/server.js");
    }

    public static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}

[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubServer>
{
}
