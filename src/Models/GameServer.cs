using CommunityToolkit.Mvvm.ComponentModel;

namespace GameLauncher.Models
{
    /// <summary>
    /// The view models change the online state, players and favourite mark of servers already
    /// shown, so those raise change notices.
    /// </summary>
    public partial class GameServer : ObservableObject
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }

        [ObservableProperty] private bool isOnline;
        [ObservableProperty] private int currentPlayers;
        [ObservableProperty] private int maxPlayers;
        [ObservableProperty] private bool isFavorite;
    }

    public class NewsItem
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    public class Mod
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
    }

    /// <summary>Страница списка модов.</summary>
    public class ModsResponse
    {
        public List<Mod> Mods { get; set; } = new();
        public int Total { get; set; }
        public int Page { get; set; }
    }
}
