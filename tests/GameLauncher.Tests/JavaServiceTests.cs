/*
 * Runs JavaService.LaunchAsync with the stubs/java script in place of a real Java. The log lines
 * the tests expect list each argument and the working folder with a [CLIENT] prefix, and the exit
 * code follows STUB_EXIT_CODE (0 when unset). Every test gets its own folder under the shared temp
 * root. CleanServersDatFromPath is checked on a nested folder tree.
 */
using System.Collections.Concurrent;
using GameLauncher.Models;
using GameLauncher.Services;

namespace GameLauncher.Tests;

[Collection("stub")]
public class JavaServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the GUID gives every test a separate folder.
    /// </summary>
    private readonly string _root = Path.Combine(StubServer.TempRoot, "java-" + Guid.NewGuid().ToString("N"));
    private readonly LauncherSettings _settings = new()
    {
        JavaPath = Path.Combine(StubServer.RepoRoot, "stubs", "java"),
        JavaMemoryMb = 2048
    };

    /// <summary>
    /// A folder with minecraft.jar is enough for LaunchAsync to go ahead; without it LaunchAsync
    /// returns false, as LaunchWithoutTheJarReturnsFalse shows.
    /// </summary>
    private string ClientWithJar()
    {
        var client = Path.Combine(_root, "client");
        Directory.CreateDirectory(client);
        File.WriteAllText(Path.Combine(client, "minecraft.jar"), "jar");
        return client;
    }

    /// <summary>
    /// All handlers are attached before launch() runs, so no early line or exit is missed. Lines go
    /// into a ConcurrentQueue, a collection that can be added to from any thread.
    /// </summary>
    private static async Task<(bool Started, int ExitCode, string[] Lines)> RunAsync(JavaService java, Func<Task<bool>> launch)
    {
        var lines = new ConcurrentQueue<string>();
        var started = false;
        var exited = new TaskCompletionSource<int>();
        java.OnLog += lines.Enqueue;
        java.OnStarted += () => started = true;
        // TrySetResult ignores a second exit report instead of throwing.
        java.OnExited += code => exited.TrySetResult(code);

        Assert.True(await launch());
        // A process that never reports its exit fails the test with a TimeoutException after 20
        // seconds instead of hanging the run.
        var code = await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));
        return (started, code, lines.ToArray());
    }

    [Fact]
    public async Task LaunchStartsJavaInTheGameFolderAndReportsItsExitCode()
    {
        var client = ClientWithJar();
        var gameDir = Path.Combine(_root, "instances", "acc1");
        var java = new JavaService(new LogService("https://launcher.example/api/v1"));

        // The variable is process-wide and the launched child inherits it. xUnit runs tests in one
        // collection one at a time, so setting it here and clearing it in finally keeps it out of
        // the other tests.
        Environment.SetEnvironmentVariable("STUB_EXIT_CODE", "3");
        try
        {
            var (started, code, lines) = await RunAsync(java, () =>
                java.LaunchAsync(new User { Username = "Steve" }, client, _settings, "play.local:25570", gameDir, true));

            Assert.True(started);
            Assert.Equal(3, code);
            // JavaMemoryMb 2048 from _settings becomes -Xmx2048M.
            Assert.Contains("[CLIENT] arg: -Xmx2048M", lines);
            Assert.Contains("[CLIENT] arg: " + Path.Combine(client, "minecraft.jar"), lines);
            Assert.Contains("[CLIENT] arg: Steve", lines);
            // "play.local:25570" is expected to split at the colon: host play.local and port 25570
            // become separate arguments.
            Assert.Contains("[CLIENT] arg: play.local", lines);
            Assert.Contains("[CLIENT] arg: 25570", lines);
            Assert.Contains("[CLIENT] cwd: " + gameDir, lines);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STUB_EXIT_CODE", null);
        }
    }

    [Fact]
    public async Task WithoutSeparateFoldersItRunsInTheClientFolderAndDefaultsThePort()
    {
        var client = ClientWithJar();
        var java = new JavaService(new LogService("https://launcher.example/api/v1"));

        // The address has no port and separate folders are off, so the given game folder is passed
        // but must stay unused.
        var (_, code, lines) = await RunAsync(java, () =>
            java.LaunchAsync(new User { Username = "Alex" }, client, _settings, "play.local", Path.Combine(_root, "unused"), false));

        Assert.Equal(0, code);
        // With no port in the address, 25565 is expected.
        Assert.Contains("[CLIENT] arg: 25565", lines);
        Assert.Contains("[CLIENT] cwd: " + client, lines);
        Assert.False(Directory.Exists(Path.Combine(_root, "unused")));
    }

    [Fact]
    public async Task LaunchWithoutTheJarReturnsFalse()
    {
        var empty = Path.Combine(_root, "empty");
        Directory.CreateDirectory(empty);
        var java = new JavaService(new LogService("https://launcher.example/api/v1"));

        // The last two parameters are left to their defaults. An empty client folder must give
        // false instead of throwing.
        Assert.False(await java.LaunchAsync(new User { Username = "Steve" }, empty, _settings, ""));
    }

    [Fact]
    public void CleanServersDatRemovesEveryCopyBelowThePath()
    {
        var client = ClientWithJar();
        var nested = Path.Combine(client, "saves", "world");
        Directory.CreateDirectory(nested);
        File.WriteAllText(Path.Combine(client, "servers.dat"), "x");
        File.WriteAllText(Path.Combine(nested, "servers.dat"), "x");
        var java = new JavaService(new LogService("https://launcher.example/api/v1"));

        java.CleanServersDatFromPath(client);
        // A path that does not exist must not throw.
        java.CleanServersDatFromPath(Path.Combine(_root, "missing"));

        Assert.Empty(Directory.GetFiles(client, "servers.dat", SearchOption.AllDirectories));
        // Only servers.dat files go; the jar beside them stays.
        Assert.True(File.Exists(Path.Combine(client, "minecraft.jar")));
    }
}
