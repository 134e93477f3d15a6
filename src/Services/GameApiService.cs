/*
 * Wraps the shared ApiService with typed calls to the backend and adds an offline fallback for
 * news and servers. Those two calls save each successful result to a CacheService under a fixed
 * key and, after an exception or a null reply, return the cached copy instead, raising
 * OnOfflineMode with false or true accordingly. The other calls pass ApiService exceptions
 * through, except the game-token request, which turns them into null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services;

public class GameApiService
{
    private readonly ApiService _api;
    private readonly CacheService _cache;

    /// <summary>
    /// Not raised when both the request and the cache come up empty; the caller then gets an empty
    /// list.
    /// </summary>
    public event Action<bool>? OnOfflineMode;

    public GameApiService(ApiService api) { _api = api; _cache = new CacheService(); }

    public async Task<List<NewsItem>> GetNewsAsync()
    {
        try
        {
            var result = await _api.GetAsync<NewsResponse>("news?limit=10");
            if (result?.News != null)
            {
                _cache.Save("news", result.News);
                OnOfflineMode?.Invoke(false);
                return result.News;
            }
        }
        catch { }

        // Reached after an exception or a reply without a news list; the cached list is whatever
        // the last successful call saved.
        var cached = _cache.Load<List<NewsItem>>("news");
        if (cached != null)
        {
            OnOfflineMode?.Invoke(true);
            return cached;
        }
        return new List<NewsItem>();
    }

    public async Task<List<GameServer>> GetServersAsync()
    {
        try
        {
            var result = await _api.GetAsync<List<GameServer>>("servers");
            if (result != null)
            {
                _cache.Save("servers", result);
                OnOfflineMode?.Invoke(false);
                return result;
            }
        }
        catch { }

        var cached = _cache.Load<List<GameServer>>("servers");
        if (cached != null)
        {
            OnOfflineMode?.Invoke(true);
            return cached;
        }
        return new List<GameServer>();
    }

    public async Task<ServerStatus?> GetServerStatusAsync(string serverId) => await _api.GetAsync<ServerStatus>($"servers/{serverId}/status");

    /// <summary>
    /// currentVersion is placed into the query string exactly as given.
    /// </summary>
    public async Task<UpdateInfo?> CheckUpdateAsync(string currentVersion) => await _api.GetAsync<UpdateInfo>($"updates/check?version={currentVersion}&platform=WINDOWS");

    public async Task<UpdateInfo?> GetLatestVersionAsync() => await _api.GetAsync<UpdateInfo>("updates/latest?platform=WINDOWS");

    public async Task<ClientInfo?> GetClientInfoAsync() => await _api.GetAsync<ClientInfo>("updates/client-info");

    public async Task<ClientManifest?> GetManifestAsync() => await _api.GetAsync<ClientManifest>("updates/manifest");

    /// <summary>Получить разовый токен для запуска игры.</summary>
    public async Task<GameTokenResult?> RequestGameTokenAsync(string? hwid = null)
    {
        // An empty hwid is sent when none is given, and any exception yields null, so every kind
        // of failure looks the same to the caller.
        try { return await _api.PostAsync<GameTokenResult>("launcher/game-token", new { hwid = hwid ?? "" }); }
        catch { return null; }
    }

    /// <summary>
    /// Envelope of the news endpoint; only News is read from it.
    /// </summary>
    private class NewsResponse
    {
        public List<NewsItem> News { get; set; } = new();
        public int Total { get; set; }
    }
}

public class ClientInfo
{
    public string Version { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class ServerStatus
{
    public bool Online { get; set; }
    public PlayerInfo Players { get; set; } = new();
    public string Version { get; set; } = string.Empty;
    public string Motd { get; set; } = string.Empty;
}

public class PlayerInfo
{
    public int Online { get; set; }
    public int Max { get; set; }
}

public class GameTokenResult
{
    public string Token { get; set; } = string.Empty;
    public int ExpiresIn { get; set; }
    public string? Error { get; set; }
}
