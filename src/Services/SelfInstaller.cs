using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    /// <summary>
    /// Keeps the launcher installed at one place, LauncherSettings.LauncherDir/MiveLio.exe. A copy
    /// started from anywhere else fetches the server's current build, puts it there and starts it.
    /// </summary>
    public class SelfInstaller
    {
        private readonly ApiService _api;
        private readonly string _baseUrl;
        private readonly LogService _log = new("https://launcher.example/api/v1");

        public SelfInstaller(ApiService api, string baseUrl)
        {
            _api = api;
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// True lets start-up go on; false means the installed copy was started and this one
        /// should shut down. Whatever goes wrong is logged and returns true.
        /// </summary>
        public async Task<bool> CheckAndInstallAsync()
        {
            var target = Path.Combine(LauncherSettings.LauncherDir, "MiveLio.exe");
            var current = Environment.ProcessPath;
            if (current != null && string.Equals(Path.GetFullPath(current), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                var updater = new AutoUpdater(_api, _log);
                var info = await updater.CheckForUpdateAsync("1.9.10");
                if (info == null || string.IsNullOrEmpty(info.FileUrl))
                {
                    _log.Info("Сервер не предлагает сборку лаунчера, запускается текущая копия");
                    return true;
                }

                var downloaded = await updater.DownloadUpdateAsync(info.FileUrl);
                var hash = await updater.ComputeSha256Async(downloaded);
                if (!hash.Equals(info.FileHash.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    _log.Error($"SHA-256 лаунчера не совпадает: ожидалось {info.FileHash}, получено {hash}");
                    File.Delete(downloaded);
                    return true;
                }

                Directory.CreateDirectory(LauncherSettings.LauncherDir);
                File.Copy(downloaded, target, true);
                File.Delete(downloaded);
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = LauncherSettings.LauncherDir });
                _log.Info($"Лаунчер {info.LatestVersion} установлен в {target} и запущен");
                return false;
            }
            catch (Exception ex)
            {
                _log.Error("Ошибка установки лаунчера: " + ex.Message);
                return true;
            }
        }
    }
}
