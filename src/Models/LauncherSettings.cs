using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GameLauncher.Services;

namespace GameLauncher.Models
{
    /// <summary>
    /// Настройки лаунчера: JSON-файл в папке лаунчера (%AppData%/Valtator).
    /// </summary>
    public class LauncherSettings
    {
        public static string LauncherDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valtator");
        public static string GameDataDir => Path.Combine(LauncherDir, "game");
        public static string LogsDir => Path.Combine(LauncherDir, "logs");
        public static string DefaultClientDir => Path.Combine(LauncherDir, "client");
        private static string FilePath => Path.Combine(LauncherDir, "settings.json");

        public string ApiBaseUrl { get; set; } = ApiService.DEFAULT_BASE_URL;
        public string WebSocketUrl { get; set; } = new Uri(ApiService.DEFAULT_BASE_URL).GetLeftPart(UriPartial.Authority);
        public string PendingUpdatePath { get; set; } = string.Empty;
        public string PendingUpdateHash { get; set; } = string.Empty;
        public string ClientPath { get; set; } = DefaultClientDir;
        public int JavaMemoryMb { get; set; } = 1024;
        public string JavaPath { get; set; } = string.Empty;
        public bool AutoUpdateLauncher { get; set; } = true;
        public bool CloseAfterLaunch { get; set; }
        public bool StartWithWindows { get; set; }
        public bool SeparateGameDirs { get; set; }
        public string LastTab { get; set; } = "Home";
        public string LastServerId { get; set; } = string.Empty;
        public List<string> FavoriteServerIds { get; set; } = new();
        public string ClientVersion { get; set; } = string.Empty;
        public bool RememberMe { get; set; }
        public string SavedEmail { get; set; } = string.Empty;
        /// <summary>Пароль хранится только в виде, который возвращает CredentialService.Protect.</summary>
        public string SavedPasswordProtected { get; set; } = string.Empty;

        public string? GetSavedPassword() => CredentialService.Unprotect(SavedPasswordProtected);
        public void SetSavedPassword(string password) => SavedPasswordProtected = CredentialService.Protect(password);

        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(LauncherDir);
            Directory.CreateDirectory(GameDataDir);
            Directory.CreateDirectory(LogsDir);
        }

        /// <summary>
        /// A missing or unreadable file gives the defaults, as AccountStore does.
        /// </summary>
        public static LauncherSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath)) ?? new LauncherSettings();
            }
            catch { }
            return new LauncherSettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(LauncherDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
