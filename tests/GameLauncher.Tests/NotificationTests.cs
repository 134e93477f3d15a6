/*
 * Connects NotificationClient to the stub with a newly registered user's token. Each server push
 * is triggered through the stub's admin endpoints and awaited through a TaskCompletionSource set
 * by the matching event. A bad token must make ConnectAsync throw without ever reporting a
 * connection.
 */
using GameLauncher.Services;

namespace GameLauncher.Tests;

[Collection("stub")]
public class NotificationTests(StubServer stub)
{
    /// <summary>
    /// Upper bound for each awaited event; a push that never arrives fails with a TimeoutException.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task NoticesSentByTheServerArriveAsEvents()
    {
        var (api, _, _) = await stub.SignUpAsync();
        var client = new NotificationClient();
        var connected = new TaskCompletionSource<bool>();
        var news = new TaskCompletionSource<NewsPublishedArgs>();
        var status = new TaskCompletionSource<ServerStatusArgs>();
        var update = new TaskCompletionSource<UpdateAvailableArgs>();
        // TrySetResult keeps only the first event of each kind, and later ones are ignored without
        // throwing.
        client.ConnectionStatusChanged += (_, isConnected) => connected.TrySetResult(isConnected);
        client.NewsPublished += (_, e) => news.TrySetResult(e);
        client.ServerStatusChanged += (_, e) => status.TrySetResult(e);
        client.UpdateAvailable += (_, e) => update.TrySetResult(e);

        await client.ConnectAsync(stub.BaseUrl, api.GetToken()!);
        try
        {
            Assert.True(await connected.Task.WaitAsync(Wait));

            await stub.AdminAsync("news", new { title = "Живая новость", content = "текст" });
            Assert.Equal("Живая новость", (await news.Task.WaitAsync(Wait)).Title);

            await stub.AdminAsync("servers/2/status", new { isOnline = false, currentPlayers = 0, maxPlayers = 60 });
            var s = await status.Task.WaitAsync(Wait);
            Assert.Equal("2", s.ServerId);
            Assert.False(s.IsOnline);
            Assert.Equal(60, s.MaxPlayers);

            // Changing exactly one file in the stub's client copy before announcing the update
            // makes the expected diff one file, whose byte length is the expected TotalSize.
            var changed = Path.Combine(stub.ClientDir, "config", "options.txt");
            File.WriteAllText(changed, "changed " + Guid.NewGuid());
            await stub.AdminAsync("client-update", new { version = "1.1.0" });
            var u = await update.Task.WaitAsync(Wait);
            Assert.Equal("1.1.0", u.Version);
            Assert.Equal(1, u.ChangedFilesCount);
            Assert.Equal(new FileInfo(changed).Length, u.TotalSize);
        }
        finally
        {
            // Disconnects even when an assertion fails, so the connection does not outlive the
            // test.
            await client.DisconnectAsync();
        }
    }

    [Fact]
    public async Task BadTokenDoesNotConnect()
    {
        var client = new NotificationClient();
        var reported = false;
        // With |= a true report at any point stays recorded, even if false comes later.
        client.ConnectionStatusChanged += (_, isConnected) => reported |= isConnected;

        await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectAsync(stub.BaseUrl, "not-a-token"));
        Assert.False(reported);
    }
}
