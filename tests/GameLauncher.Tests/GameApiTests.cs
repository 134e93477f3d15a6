/*
 * Checks GameApiService against the shared stub backend. News fetched while it is online is kept,
 * and a second service aimed at an unreachable port returns the same titles and raises
 * OnOfflineMode with true. Listed servers carry a host, a port and a status whose player maximum
 * matches the listing, and an unknown server id gives null.
 */
using System.Net;
using System.Net.Sockets;
using GameLauncher.Services;

namespace GameLauncher.Tests;

[Collection("stub")]
public class GameApiTests(StubServer stub)
{
    [Fact]
    public async Task NewsAreCachedAndServedWhenTheServerIsOutOfReach()
    {
        var online = new GameApiService(new ApiService(stub.ApiUrl));
        var news = await online.GetNewsAsync();
        Assert.NotEmpty(news);

        // A port that nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port. Stopping the listener at once leaves that port
        // closed, so requests to it are refused instead of answered.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var offline = new GameApiService(new ApiService($"http://127.0.0.1:{port}/api/v1/"));
        // The value stays null unless OnOfflineMode fires, so the Assert.True below also fails
        // when the event is never raised.
        bool? offlineMode = null;
        offline.OnOfflineMode += value => offlineMode = value;
        var cached = await offline.GetNewsAsync();

        Assert.True(offlineMode);
        Assert.Equal(news.Select(n => n.Title), cached.Select(n => n.Title));
    }

    [Fact]
    public async Task ServersAndTheirStatus()
    {
        var api = new GameApiService(new ApiService(stub.ApiUrl));
        var servers = await api.GetServersAsync();
        var server = servers.First();
        Assert.False(string.IsNullOrEmpty(server.Host));
        Assert.True(server.Port > 0);

        var status = await api.GetServerStatusAsync(server.Id);
        Assert.Equal(server.MaxPlayers, status!.Players.Max);
        Assert.Null(await api.GetServerStatusAsync("no-such-server"));
    }
}
