/*
 * Backs the play tab of a game launcher: it loads the client folder, Java memory and Java path
 * from the shared settings, checks whether the client files are present, and launches or stops the
 * game through the Java service. Client files are installed or updated from a server manifest or a
 * full archive, or copied from a local source folder. Delete and reinstall both ask for
 * confirmation first. Service events can arrive off the UI thread, so they are marshalled through
 * Dispatch before they touch bound properties. InitializeAsync is expected to run once before the
 * commands are used, because it fills ClientPath and ClientInstalled, which every command relies
 * on.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Models;
using GameLauncher.Services;
using WinForms = System.Windows.Forms;

namespace GameLauncher.ViewModels;

public partial class PlayTabViewModel : ObservableObject
{
    private readonly AuthService _auth;
    private readonly ClientService _client;
    private readonly JavaService _java;
    private readonly GameApiService _gameApi;
    private readonly LogService _log;
    private readonly LauncherSettings _settings;

    public ObservableCollection<string> Logs { get; } = new();

    [ObservableProperty] private double downloadProgress;
    [ObservableProperty] private bool isDownloading;
    [ObservableProperty] private bool isGameRunning;
    /// <summary>
    /// The source generator turns each of these fields into a bindable property; later status
    /// writes, including every AddLog call, overwrite this initial text.
    /// </summary>
    [ObservableProperty] private string statusMessage = "Готов к запуску";
    [ObservableProperty] private bool hasUpdate;
    [ObservableProperty] private string updateVersion = string.Empty;
    /// <summary>
    /// The text and colour always change together: the Java service's started event switches them
    /// to the stop state, and its exited event switches them back.
    /// </summary>
    [ObservableProperty] private string launchButtonText = "ИГРАТЬ";
    [ObservableProperty] private string launchButtonColor = "#2D7A2D";
    [ObservableProperty] private bool clientInstalled;
    [ObservableProperty] private GameServer? selectedServer;

    [ObservableProperty] private string clientPath = string.Empty;
    [ObservableProperty] private int javaMemory = 1024;
    [ObservableProperty] private string javaPath = string.Empty;

    public PlayTabViewModel(
        AuthService auth,
        ClientService client,
        JavaService java,
        GameApiService gameApi,
        LogService log,
        LauncherSettings settings)
    {
        _auth = auth;
        _client = client;
        _java = java;
        _gameApi = gameApi;
        _log = log;
        _settings = settings;

        // Each handler wraps its work in Dispatch so that collection and property changes happen
        // on the UI thread, even when a service raises its event from a worker thread.
        _client.OnStatus += msg => Dispatch(() => AddLog(msg));
        _client.OnProgress += p => Dispatch(() => DownloadProgress = p);

        _java.OnLog += msg => Dispatch(() => AddLog(msg));
        _java.OnStarted += () => Dispatch(() =>
        {
            IsGameRunning = true;
            LaunchButtonText = "СТОП";
            LaunchButtonColor = "#7A2D2D";
        });
        _java.OnExited += _ => Dispatch(() =>
        {
            IsGameRunning = false;
            LaunchButtonText = "ИГРАТЬ";
            LaunchButtonColor = "#2D7A2D";
            StatusMessage = "Игра завершена";
        });
    }

    /// <summary>
    /// Order matters here: the folders and paths must be set before UpdateClientInstalled can look
    /// for files, and servers.dat is cleaned only when the client is present.
    /// </summary>
    public async Task InitializeAsync()
    {
        LauncherSettings.EnsureDirectories();
        ClientPath = string.IsNullOrWhiteSpace(_settings.ClientPath)
            ? LauncherSettings.DefaultClientDir
            : _settings.ClientPath;
        JavaMemory = _settings.JavaMemoryMb;
        JavaPath = _settings.JavaPath;
        UpdateClientInstalled();

        // СБРОС servers.dat ПРИ КАЖДОМ ВХОДЕ
        if (ClientInstalled)
        {
            _java.CleanServersDatFromPath(ClientPath);
            AddLog("🔄 Список серверов очищен автоматически");
        }

        await CheckUpdateAsync();
    }

    /// <summary>
    /// A null server clears the selection but keeps the last saved id in the settings, so the
    /// earlier choice is still remembered after a restart.
    /// </summary>
    public void SetSelectedServer(GameServer? server)
    {
        SelectedServer = server;
        if (server != null)
        {
            _settings.LastServerId = server.Id;
            _settings.Save();
        }
    }

    /// <summary>
    /// The toolkit generates a command from this wrapper named after the method without its Async
    /// suffix; it launches whatever server is currently selected.
    /// </summary>
    [RelayCommand]
    private async Task LaunchAsync() => await LaunchAsync(SelectedServer);

    /// <summary>
    /// Works as a toggle: while the game is running, the same call stops it. Otherwise it checks
    /// that the client is installed and that a user is signed in, in that order, before starting
    /// anything.
    /// </summary>
    public async Task LaunchAsync(GameServer? server)
    {
        if (IsGameRunning)
        {
            _java.Stop();
            return;
        }

        if (!ClientInstalled)
        {
            StatusMessage = "⚠️ Клиент не установлен";
            return;
        }

        var user = _auth.CurrentUser;
        if (user == null)
        {
            StatusMessage = "Требуется авторизация";
            return;
        }

        // With no server, an empty address is passed on; a server with Host "play.example" and
        // Port 25565 becomes "play.example:25565".
        var serverAddress = server != null ? $"{server.Host}:{server.Port}" : string.Empty;
        StatusMessage = "Запуск игры...";
        // After this point, only the Java service's started or exited events change the button
        // text again.
        LaunchButtonText = "Запуск...";

        await _java.LaunchAsync(
            user,
            ClientPath,
            _settings,
            serverAddress);
    }

    /// <summary>
    /// A manifest that lists at least one file is preferred and is synced file by file. When the
    /// manifest is null or empty, the code falls back to downloading the whole client from the
    /// latest-version URL.
    /// </summary>
    [RelayCommand]
    private async Task InstallOrUpdateAsync()
    {
        IsDownloading = true;
        DownloadProgress = 0;
        StatusMessage = "Проверка обновлений клиента...";

        try
        {
            var manifest = await _gameApi.GetManifestAsync();
            if (manifest != null && manifest.Files.Count > 0)
            {
                await _client.SyncWithManifestAsync(
                    manifest,
                    ClientPath,
                    new Progress<double>(p =>
                    {
                        DownloadProgress = p;
                        StatusMessage = $"Обновление: {p:F0}%";
                    }));

                // The stored version changes only when the server reports a non-blank one, so a
                // blank value keeps the old version for the next update check.
                if (!string.IsNullOrWhiteSpace(manifest.Version))
                {
                    _settings.ClientVersion = manifest.Version;
                    _settings.Save();
                }
            }
            else
            {
                var latest = await _gameApi.GetLatestVersionAsync();
                if (latest?.FileUrl == null)
                    throw new Exception("Не удалось получить данные обновления");

                await _client.DownloadClientAsync(
                    latest.FileUrl,
                    ClientPath,
                    new Progress<double>(p =>
                    {
                        DownloadProgress = p;
                        StatusMessage = $"Скачивание: {p:F0}%";
                    }));

                if (!string.IsNullOrWhiteSpace(latest.LatestVersion))
                {
                    _settings.ClientVersion = latest.LatestVersion;
                    _settings.Save();
                }
            }

            UpdateClientInstalled();
            StatusMessage = "✅ Клиент готов";
        }
        catch (Exception ex)
        {
            StatusMessage = "❌ Ошибка: " + ex.Message;
            _log.Error(ex.Message);
        }
        finally
        {
            IsDownloading = false;
            DownloadProgress = 0;
        }
    }

    /// <summary>
    /// Goes up four levels from the application's base directory. For a base of C:\a\b\c\d\e\ this
    /// resolves to C:\a\brarero\client\LavaServer.
    /// </summary>
    private static string LocalSourcePath => Path.GetFullPath(Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "brarero", "client", "LavaServer"));

    [RelayCommand]
    private async Task InstallFromLocalAsync()
    {
        var sourcePath = LocalSourcePath;

        // This check is done before the busy state is set, so a missing source folder never shows
        // a progress bar.
        if (!Directory.Exists(sourcePath))
        {
            StatusMessage = "❌ Папка brarero/client/LavaServer не найдена";
            _log.Error($"Путь не найден: {sourcePath}");
            return;
        }

        IsDownloading = true;
        DownloadProgress = 0;

        try
        {
            await _client.InstallFromLocalAsync(
                sourcePath,
                ClientPath,
                new Progress<double>(p =>
                {
                    DownloadProgress = p;
                    StatusMessage = $"Установка: {p:F0}%";
                }));

            UpdateClientInstalled();
            StatusMessage = "✅ Клиент установлен";
        }
        catch (Exception ex)
        {
            StatusMessage = "❌ Ошибка: " + ex.Message;
            _log.Error(ex.Message);
        }
        finally
        {
            IsDownloading = false;
            DownloadProgress = 0;
        }
    }

    [RelayCommand]
    private void BrowseClientPath()
    {
        // Opens at the current client path; creating a new folder is allowed from the dialog
        // itself.
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Выберите папку для клиента Valtator",
            SelectedPath = ClientPath,
            ShowNewFolderButton = true
        };
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            // The new path is saved at once without needing Save Settings, and the folder is
            // created so the install check works on a real directory.
            ClientPath = dialog.SelectedPath;
            _settings.ClientPath = ClientPath;
            _settings.Save();
            Directory.CreateDirectory(ClientPath);
            UpdateClientInstalled();
            AddLog("📁 Папка клиента: " + ClientPath);
        }
    }

    [RelayCommand]
    private void SaveSettings()
    {
        _settings.ClientPath = ClientPath;
        _settings.JavaMemoryMb = JavaMemory;
        _settings.JavaPath = JavaPath;
        _settings.Save();
        StatusMessage = "✅ Настройки сохранены";
        AddLog("✅ Настройки сохранены");
        // This runs last, so if files are missing, its warning replaces the "saved" status.
        UpdateClientInstalled();
    }

    [RelayCommand]
    private void OpenClientFolder()
    {
        if (Directory.Exists(ClientPath))
            System.Diagnostics.Process.Start("explorer.exe", new[] { ClientPath });
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        // The logs folder is created first so that Explorer always has a folder to open.
        Directory.CreateDirectory(LauncherSettings.LogsDir);
        System.Diagnostics.Process.Start("explorer.exe", LauncherSettings.LogsDir);
    }

    [RelayCommand]
    private void CleanServersDat()
    {
        _java.CleanServersDatFromPath(ClientPath);
        StatusMessage = "✅ Файлы servers.dat очищены";
    }

    [RelayCommand]
    private async Task DeleteClientAsync()
    {
        try
        {
            AddLog("🔄 Запрос на удаление клиента...");
            
            // The message box is modal and blocks until the user answers; any answer other than
            // Yes cancels the delete.
            var result = System.Windows.MessageBox.Show(
                "Вы уверены, что хотите удалить клиент? Все файлы будут удалены.",
                "Подтверждение удаления",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            AddLog($"Результат диалога: {result}");

            if (result != System.Windows.MessageBoxResult.Yes)
            {
                AddLog("Удаление отменено пользователем");
                return;
            }

            if (Directory.Exists(ClientPath))
            {
                StatusMessage = "Удаление клиента...";
                AddLog($"Удаление папки: {ClientPath}");
                
                // The recursive delete runs on the thread pool so that a large client folder does
                // not freeze the UI.
                await Task.Run(() => Directory.Delete(ClientPath, true));
                
                // An empty folder is created again so ClientPath stays valid.
                // UpdateClientInstalled then reports the missing items and sets ClientInstalled to
                // false.
                Directory.CreateDirectory(ClientPath);
                UpdateClientInstalled();
                StatusMessage = "✅ Клиент удален";
                AddLog("✅ Клиент успешно удален");
            }
            else
            {
                StatusMessage = "⚠️ Папка клиента не найдена";
                AddLog($"⚠️ Папка не найдена: {ClientPath}");
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "❌ Ошибка удаления: " + ex.Message;
            AddLog($"❌ Ошибка: {ex.Message}");
            _log.Error("Ошибка удаления клиента: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ReinstallClientAsync()
    {
        try
        {
            AddLog("🔄 Запрос на переустановку клиента...");
            
            var result = System.Windows.MessageBox.Show(
                "Переустановить клиент? Текущая версия будет удалена и установлена заново.",
                "Подтверждение переустановки",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            AddLog($"Результат диалога: {result}");

            if (result != System.Windows.MessageBoxResult.Yes)
            {
                AddLog("Переустановка отменена пользователем");
                return;
            }

            // Без папки-источника установка прервётся, поэтому старый клиент в этом случае не удаляется
            if (!Directory.Exists(LocalSourcePath))
            {
                StatusMessage = "❌ Папка brarero/client/LavaServer не найдена";
                AddLog($"❌ Переустановка отменена, путь не найден: {LocalSourcePath}");
                return;
            }

            // Удаляем старый клиент
            if (Directory.Exists(ClientPath))
            {
                try
                {
                    StatusMessage = "Удаление старого клиента...";
                    AddLog($"Удаление папки: {ClientPath}");
                    
                    // If this delete fails, the method returns before installing, so a
                    // half-deleted folder is never copied over.
                    await Task.Run(() => Directory.Delete(ClientPath, true));
                    
                    Directory.CreateDirectory(ClientPath);
                    AddLog("✅ Старый клиент удален");
                }
                catch (Exception ex)
                {
                    StatusMessage = "❌ Ошибка удаления: " + ex.Message;
                    AddLog($"❌ Ошибка удаления: {ex.Message}");
                    return;
                }
            }

            // Устанавливаем нового клиента
            AddLog("Начинаем установку клиента...");
            // InstallFromLocalAsync handles its own copy errors and sets the status itself. The
            // outer catch here mainly covers the dialog and the steps before it.
            await InstallFromLocalAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "❌ Ошибка: " + ex.Message;
            AddLog($"❌ Ошибка переустановки: {ex.Message}");
            _log.Error("Ошибка переустановки клиента: " + ex.Message);
        }
    }

    private async Task CheckUpdateAsync()
    {
        // A null result is treated the same as "no update needed", so HasUpdate is cleared.
        var update = await _gameApi.CheckUpdateAsync(_settings.ClientVersion);
        if (update?.NeedsUpdate == true)
        {
            HasUpdate = true;
            UpdateVersion = update.LatestVersion;
            AddLog($"🔔 Доступно обновление клиента {UpdateVersion}");
        }
        else
        {
            HasUpdate = false;
            UpdateVersion = string.Empty;
        }
    }

    private void UpdateClientInstalled()
    {
        // The client counts as installed only when the service finds no missing items. For
        // example, two missing items are joined as "a, b" in the warning.
        var missing = _client.GetMissingClientItems(ClientPath);

        ClientInstalled = missing.Count == 0;
        if (!ClientInstalled)
        {
            StatusMessage = "⚠️ Клиент не установлен: " + string.Join(", ", missing);
        }
    }

    private void AddLog(string msg)
    {
        // Every log entry also becomes the current status. Entries are added newest first, and
        // once the list has more than 300 entries the oldest one, at the end, is removed.
        StatusMessage = msg;
        Logs.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {msg}");
        if (Logs.Count > 300)
            Logs.RemoveAt(Logs.Count - 1);
    }

    private static void Dispatch(Action action)
    {
        // Invoke is synchronous, so the calling service thread waits until the UI thread has run
        // the action. If there is no current Application, the action is skipped.
        System.Windows.Application.Current?.Dispatcher.Invoke(action);
    }
}
