namespace GameLauncher.Models
{
    public class LauncherUpdateInfo
    {
        public bool NeedsUpdate { get; set; }
        public bool IsMandatory { get; set; }
        public string LatestVersion { get; set; } = string.Empty;
        public string CurrentVersion { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public string FileUrl { get; set; } = string.Empty;
        public string FileHash { get; set; } = string.Empty;
        public string Changelog { get; set; } = string.Empty;
    }

    public class UpdateInfo
    {
        public bool NeedsUpdate { get; set; }
        public string LatestVersion { get; set; } = string.Empty;
        public string? FileUrl { get; set; }
    }

    public class ClientManifest
    {
        public string Version { get; set; } = string.Empty;
        public List<ManifestFile> Files { get; set; } = new();
    }

    public class ManifestFile
    {
        public string Path { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
        public long Size { get; set; }
        public string Url { get; set; } = string.Empty;
    }
}
