/*
 * Drives the launcher's main window. At startup it loads profile, news, servers, activity and
 * update data, and it runs the commands that install, check, repair and launch the game client.
 * Service events and API results pass through Dispatch, so bound properties and collections are
 * changed on the UI thread. Long operations follow one pattern: BeginOperation, then
 * UpdateOperation, then CompleteOperation or FailOperation, with ResetOperation in a finally block
 * only if the operation is still open. While IsDownloading is true, status changes leave the
 * progress panel alone. Settings live in one LauncherSettings instance that many commands change
 * and save, and AddLog both appends a timestamped line and replaces StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Models;
using GameLauncher.Services;
using GameLauncher.Views;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace GameLauncher.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Provides CurrentUser, which feeds the shown name and role, the launch call, the guard before
    /// the token lookup and the analytics user id; Logout also goes through it.
    /// </summary>
    private readonly AuthService _auth;
    /// <summary>
    /// Created from the ApiService passed in; it supplies the news, server, manifest, update-check
    /// and game-token calls used below and raises OnOfflineMode.
    /// </summary>
    private readonly GameApiService _gameApi;
    /// <summary>
    /// Its SyncWithManifestAsync and IsInstalled back the install, download and install-state
    /// checks; it reports through OnStatus, OnProgress and OnSyncProgress, which the constructor
    /// routes to the UI.
    /// </summary>
    private readonly ClientService _clientService;
    /// <summary>
    /// Used to launch and stop the game and to clean servers.dat; its OnStarted and OnExited events
    /// switch IsGameRunning and the launch button between play and stop.
    /// </summary>
    private readonly JavaService _javaService;
    private readonly LogService _log;
    /// <summary>
    /// Real-time channel opened by ConnectWebSocketAsync after the startup loads; its four events
    /// are handled by the On... methods below.
    /// </summary>
    private readonly NotificationClient _notificationClient;
    /// <summary>
    /// Used both for the file check before launch and for re-hashing files written during repair.
    /// </summary>
    private readonly IntegrityChecker _integrityChecker;
    /// <summary>
    /// Loaded once in the constructor and shared by every command; commands change fields on it and
    /// call Save, so this one instance holds the values that get persisted and the values the
    /// constructor first shows.
    /// </summary>
    private LauncherSettings _settings;

    /// <summary>
    /// Each [ObservableProperty] field becomes a public property with change notification, plus an
    /// optional partial On...Changed hook; this class implements the hooks for StatusMessage and
    /// ServerSearchText only.
    /// </summary>
    [ObservableProperty] private string username = string.Empty;
    [ObservableProperty] private string userRole = string.Empty;
    /// <summary>
    /// Overwritten in the constructor from the saved LastTab.
    /// </summary>
    [ObservableProperty] private string currentTab = "News";
    /// <summary>
    /// Every AddLog call replaces this text too, and OnStatusMessageChanged copies it into the
    /// operation panel whenever no operation is open.
    /// </summary>
    [ObservableProperty] private string statusMessage = "Готов к запуску";
    /// <summary>
    /// The Operation* texts and DownloadProgress make up the progress panel; they are written only
    /// by BeginOperation, UpdateOperation, CompleteOperation, FailOperation, ResetOperation, the
    /// StatusMessage hook and the OnProgress handlers.
    /// </summary>
    [ObservableProperty] private string operationTitle = "Лаунчер готов";
    [ObservableProperty] private string operationSubtitle = "Можно запускать игру";
    [ObservableProperty] private string operationPhase = "Ожидание";
    [ObservableProperty] private string operationSpeed = "-";
    [ObservableProperty] private string operationSizeText = "-";
    [ObservableProperty] private string operationFileText = "-";
    [ObservableProperty] private string operationPercentText = "0%";
    /// <summary>
    /// Meant as 0 to 100; UpdateOperation clamps it, while the OnProgress handlers assign the
    /// reported value directly.
    /// </summary>
    [ObservableProperty] private double downloadProgress;
    /// <summary>
    /// True only while InitAsync runs; during that time the status hook shows the loading phase
    /// word instead of the idle one.
    /// </summary>
    [ObservableProperty] private bool isLoading;
    /// <summary>
    /// Marks an operation as open: while true the status hook leaves the panel alone, and the
    /// finally blocks call ResetOperation only if it is still true.
    /// </summary>
    [ObservableProperty] private bool isDownloading;
    /// <summary>
    /// When true, the launch command stops the game instead of starting it.
    /// </summary>
    [ObservableProperty] private bool isGameRunning;
    /// <summary>
    /// Set both by CheckUpdateAsync and by the UpdateAvailable notification; UpdateVersion holds
    /// the version whichever of them ran last reported.
    /// </summary>
    [ObservableProperty] private bool hasUpdate;
    [ObservableProperty] private string updateVersion = string.Empty;
    [ObservableProperty] private string launchButtonText = "ИГРАТЬ";
    [ObservableProperty] private string launchButtonColor = "#2D7A2D";
    [ObservableProperty] private bool clientInstalled;
    [ObservableProperty] private GameServer? selectedServer;
    [ObservableProperty] private bool isWebSocketConnected;
    [ObservableProperty] private bool hasNewsNotification;
    [ObservableProperty] private bool isOfflineMode;
    /// <summary>
    /// Drives the launcher update banner; LauncherUpdateInfo holds the data that
    /// UpdateLauncherAsync and DownloadUpdateInBackgroundAsync need, and both return early when it
    /// is null.
    /// </summary>
    [ObservableProperty] private bool hasLauncherUpdate;
    [ObservableProperty] private LauncherUpdateInfo? launcherUpdateInfo;
    /// <summary>
    /// The player fields are copied from the ProfileInfo in LoadProfileAsync and keep these
    /// defaults if no profile is loaded.
    /// </summary>
    [ObservableProperty] private int playerLevel = 1;
    [ObservableProperty] private int playerCurrentXP;
    [ObservableProperty] private int playerTotalXP;
    [ObservableProperty] private int playerPlayTimeMinutes;
    [ObservableProperty] private int playerAchievements;
    [ObservableProperty] private int playerProgressPercent;
    [ObservableProperty] private string playerPlayTimeFormatted = "0ч";
    [ObservableProperty] private ProfileInfo? playerProfile;

    // Settings fields
    [ObservableProperty] private string clientPath = string.Empty;
    /// <summary>
    /// Copied from _settings in the constructor and written back only by SaveSettings, except
    /// ClientPath, which BrowseClientPath also saves at once.
    /// </summary>
    [ObservableProperty] private int javaMemory = 1024;
    [ObservableProperty] private string javaPath = string.Empty;
    [ObservableProperty] private bool autoUpdateLauncher = true;
    [ObservableProperty] private bool closeAfterLaunch;
    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private bool separateGameDirs;

    // Server search and filtering
    [ObservableProperty] private string serverSearchText = string.Empty;
    [ObservableProperty] private bool showOnlyFavorites;
    [ObservableProperty] private bool showOnlyOnline;

    /// <summary>
    /// Servers is the full list, favorites first, then by name; FilteredServers is rebuilt from it
    /// by ApplyServerFilters and holds the same instances, so a change to a server object shows in
    /// both.
    /// </summary>
    public ObservableCollection<GameServer> Servers { get; } = new();
    public ObservableCollection<GameServer> FilteredServers { get; } = new();
    public ObservableCollection<NewsItem> News { get; } = new();
    /// <summary>
    /// AddLog appends timestamped lines here and drops the oldest once there are more than 1000.
    /// </summary>
    public ObservableCollection<string> Logs { get; } = new();
    public ObservableCollection<UserActivity> Activities { get; } = new();

    /// <summary>
    /// Rebuilt on every read by joining all entries; AddLog raises its change notification by hand
    /// because nothing else tells the view that it depends on Logs.
    /// </summary>
    public string LogsText => string.Join(Environment.NewLine, Logs);

    /// <summary>
    /// Builds its own services from the given ApiService, copies saved settings into the bound
    /// fields, subscribes to every service event, and then starts InitAsync without awaiting it.
    /// </summary>
    public MainViewModel(AuthService auth, ApiService api)
    {
        _auth = auth;
        // The log service is built with a fixed endpoint and shared with ClientService,
        // JavaService and the helpers created later.
        _log = new LogService("https://launcher.example/api/v1");
        _gameApi = new GameApiService(api);
        _clientService = new ClientService(api, _log);
        _javaService = new JavaService(_log);
        _notificationClient = new NotificationClient();
        _integrityChecker = new IntegrityChecker();
        // Settings must be loaded before the field copies below and before InitAsync, which reads
        // ClientPath and the WebSocket URL.
        _settings = LauncherSettings.Load();

        // Falls back to a default name and the USER role when nobody is signed in.
        Username = auth.CurrentUser?.Username ?? "Игрок";
        UserRole = auth.CurrentUser?.Role ?? "USER";
        ClientPath = _settings.ClientPath;
        JavaMemory = _settings.JavaMemoryMb;
        JavaPath = _settings.JavaPath;
        AutoUpdateLauncher = _settings.AutoUpdateLauncher;
        CloseAfterLaunch = _settings.CloseAfterLaunch;
        StartWithWindows = _settings.StartWithWindows;
        SeparateGameDirs = _settings.SeparateGameDirs;
        // Only four tab names are restored; any other saved value, including an empty one or News,
        // opens Home.
        CurrentTab = _settings.LastTab is "Home" or "Profile" or "Logs" or "Settings" ? _settings.LastTab : "Home";

        // Service events are wrapped in Dispatch so bound state changes on the UI thread; status
        // lines go to AddLog, which also shows them as the current status.
        _clientService.OnStatus += msg => Dispatch(() =>
        {
            AddLog(msg);
        });
        // The raw percentage from the client service, not clamped here.
        _clientService.OnProgress += p => Dispatch(() => DownloadProgress = p);
        _clientService.OnSyncProgress += p => Dispatch(() =>
        {
            // Builds the panel texts from one sync snapshot; the phase word depends on whether a
            // file is being downloaded at that moment.
            var phase = p.IsDownloadingFile ? "Скачивание" : "Проверка";
            // The counter names the file in progress: with 4 of 10 processed and a current file it
            // shows 5, without a current file it shows 4, and Math.Min holds it at 10 once all are
            // processed.
            var currentIndex = string.IsNullOrWhiteSpace(p.CurrentFile) ? p.ProcessedFiles : Math.Min(p.TotalFiles, p.ProcessedFiles + 1);
            var filesText = p.TotalFiles > 0 ? $"{currentIndex} / {p.TotalFiles} файлов" : "файлы готовятся";
            // Byte totals are preferred; when the total size is unknown, the size slot repeats the
            // file counter, for example 5 / 10 файлов.
            var sizeText = p.TotalBytes > 0 ? $"{FormatBytes(p.CompletedBytes)} / {FormatBytes(p.TotalBytes)}" : filesText;
            // Speed is shown only while a file downloads, for example 1572864 bytes per second
            // gives 1.5 MB/с; the file slot gets the short name from ShortFileName.
            UpdateOperation(p.Percent, $"{phase} клиента: {filesText}", phase, p.IsDownloadingFile ? $"{FormatBytes((long)p.SpeedBytesPerSecond)}/с" : "-", sizeText, ShortFileName(p.CurrentFile));
        });

        _javaService.OnLog += msg => Dispatch(() =>
        {
            AddLog(msg);
        });
        // Turns the launch button into a stop button and records the session start.
        _javaService.OnStarted += () => Dispatch(() =>
        {
            IsGameRunning = true;
            LaunchButtonText = "СТОП";
            LaunchButtonColor = "#7A2D2D";
            // Закрыть лаунчер если включено
            if (CloseAfterLaunch)
            {
                // Hides instead of closing, so the exit handler can bring the same window back;
                // the current CloseAfterLaunch value is read, which may differ from the saved one.
                App.Current?.MainWindow?.Hide();
            }
            // Отправляем аналитику SESSION_START
            _ = SendAnalyticsEventAsync("SESSION_START");
        });
        // Restores the launch button and status when the game process ends, for any exit code.
        _javaService.OnExited += code => Dispatch(() =>
        {
            IsGameRunning = false;
            LaunchButtonText = "ИГРАТЬ";
            LaunchButtonColor = "#2D7A2D";
            StatusMessage = "Игра завершена";
            
            // Показать лаунчер если было закрыто
            if (CloseAfterLaunch)
            {
                // Show followed by Activate brings the hidden window back and to the front.
                App.Current?.MainWindow?.Show();
                App.Current?.MainWindow?.Activate();
            }
            
            // Отправляем аналитику SESSION_END
            _ = SendAnalyticsEventAsync("SESSION_END");
        });

        // Notification events go to named methods, each of which dispatches its own work to the UI
        // thread.
        _notificationClient.UpdateAvailable += OnUpdateAvailable;
        _notificationClient.ServerStatusChanged += OnServerStatusChanged;
        _notificationClient.NewsPublished += OnNewsPublished;
        _notificationClient.ConnectionStatusChanged += OnConnectionStatusChanged;

        // The offline flag is mirrored in both directions, but a message is logged only when going
        // offline.
        _gameApi.OnOfflineMode += isOffline => Dispatch(() =>
        {
            IsOfflineMode = isOffline;
            if (isOffline)
            {
                AddLog("⚠️ Офлайн режим: используются кешированные данные");
                StatusMessage = "⚠️ Офлайн режим";
            }
        });

        // Started last so every handler is already attached; InitAsync catches its own exceptions,
        // so the task is not awaited.
        _ = InitAsync();
    }

    /// <summary>
    /// Keeps the panel in step with plain status messages when no operation is open; an Ошибка
    /// phase is kept, so a failure stays visible until a new operation, a progress update with a
    /// phase, or a completion sets another.
    /// </summary>
    partial void OnStatusMessageChanged(string value)
    {
        if (!IsDownloading)
        {
            OperationSubtitle = value;
            if (OperationPhase != "Ошибка")
            {
                // After CompleteOperation, the next AddLog with a different message replaces
                // Готово with the idle or loading word.
                OperationPhase = IsLoading ? "Загрузка" : "Ожидание";
            }
        }
    }

    /// <summary>
    /// Opens an operation: IsDownloading is set first so that the StatusMessage assignment at the
    /// end skips the idle branch of the hook, then every panel text is reset.
    /// </summary>
    private void BeginOperation(string title, string subtitle, string phase = "Подготовка")
    {
        IsDownloading = true;
        DownloadProgress = 0;
        OperationTitle = title;
        OperationSubtitle = subtitle;
        OperationPhase = phase;
        OperationSpeed = "-";
        OperationSizeText = "-";
        OperationFileText = "-";
        OperationPercentText = "0%";
        StatusMessage = subtitle;
    }

    /// <summary>
    /// Percent is clamped to 0 to 100 and shown without decimals, for example 37.6 becomes 38%; any
    /// text argument that is null or blank keeps the current value, so callers can report a
    /// percentage alone.
    /// </summary>
    private void UpdateOperation(double percent, string? subtitle = null, string? phase = null, string? speed = null, string? size = null, string? file = null)
    {
        DownloadProgress = Math.Clamp(percent, 0, 100);
        OperationPercentText = $"{DownloadProgress:F0}%";
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            OperationSubtitle = subtitle;
            // While an operation is open, the hook ignores this status change, so the subtitle set
            // just above stays.
            StatusMessage = subtitle;
        }
        if (!string.IsNullOrWhiteSpace(phase))
        {
            OperationPhase = phase;
        }
        if (!string.IsNullOrWhiteSpace(speed))
        {
            OperationSpeed = speed;
        }
        if (!string.IsNullOrWhiteSpace(size))
        {
            OperationSizeText = size;
        }
        if (!string.IsNullOrWhiteSpace(file))
        {
            OperationFileText = file;
        }
    }

    /// <summary>
    /// Ends an operation as done: all texts are set while IsDownloading is still true and only then
    /// is it cleared, so the hook does not rewrite them; OperationSizeText keeps its last value.
    /// </summary>
    private void CompleteOperation(string message)
    {
        DownloadProgress = 100;
        OperationPercentText = "100%";
        OperationPhase = "Готово";
        OperationSubtitle = message;
        OperationSpeed = "-";
        OperationFileText = "-";
        StatusMessage = message;
        IsDownloading = false;
    }

    /// <summary>
    /// Marks the operation failed but leaves the progress bar and size text where they stopped; the
    /// Ошибка phase then survives later status changes through the hook.
    /// </summary>
    private void FailOperation(string message)
    {
        OperationPhase = "Ошибка";
        OperationSubtitle = message;
        OperationSpeed = "-";
        StatusMessage = message;
        IsDownloading = false;
    }

    /// <summary>
    /// Called from finally blocks only when an operation is still open; it clears progress and the
    /// detail texts but leaves title, subtitle and phase.
    /// </summary>
    private void ResetOperation()
    {
        IsDownloading = false;
        DownloadProgress = 0;
        OperationPercentText = "0%";
        OperationSpeed = "-";
        OperationSizeText = "-";
        OperationFileText = "-";
    }

    /// <summary>
    /// Returns only the last path part, for example mods/a.jar gives a.jar; blank input gives -,
    /// and a path ending in a separator, which has no file name, is returned unchanged.
    /// </summary>
    private static string ShortFileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "-";
        var name = Path.GetFileName(path);
        return string.IsNullOrWhiteSpace(name) ? path : name;
    }

    /// <summary>
    /// Checks that path resolves inside baseDir after normalising both, with an empty base meaning
    /// the working directory. The added trailing separator keeps C:\Game2 from matching C:\Game,
    /// and C:\Game\..\x resolves to C:\x and fails; case is ignored.
    /// </summary>
    private static bool IsInsideFolder(string baseDir, string path)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar) && !root.EndsWith(Path.AltDirectorySeparatorChar))
            root += Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(path);
        return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Binary units with one decimal: 1536 gives 1.5 KB and 1048576 gives 1.0 MB; the decimal
    /// separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        // The long literal keeps the 1 GB bound from being computed in int.
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:F1} MB";
        return $"{bytes / 1024.0 / 1024.0 / 1024.0:F1} GB";
    }

    /// <summary>
    /// Startup load, run once from the constructor. Install state is read first, the profile load
    /// runs unawaited, and four other loads run together; the pending-update and WebSocket steps
    /// wait for them, and the final status depends on the install check.
    /// </summary>
    private async Task InitAsync()
    {
        IsLoading = true;
        StatusMessage = "Загрузка...";

        try
        {
            // Проверяем наличие клиента
            ClientInstalled = _clientService.IsInstalled(ClientPath);

            // Загружаем данные параллельно
            _ = LoadProfileAsync();

            // The news and server loads have no handler of their own, so an exception from them
            // lands in the catch below and skips the update and WebSocket steps; awaiting
            // Task.WhenAll rethrows the first failure.
            await Task.WhenAll(LoadNewsAsync(), LoadServersAsync(), LoadActivitiesAsync(), CheckUpdateAsync());

            // Проверяем pending update
            if (App.Current.Properties.Contains("PendingUpdate"))
            {
                // The pending update is read from the application's property bag; a value of
                // another type is treated as absent.
                LauncherUpdateInfo = App.Current.Properties["PendingUpdate"] as LauncherUpdateInfo;
                if (LauncherUpdateInfo != null)
                {
                    HasLauncherUpdate = true;
                    AddLog($"🔔 Доступно обновление лаунчера {LauncherUpdateInfo.LatestVersion}");

                    // Если включено авто-обновление, сразу начинаем скачивание в фоне
                    if (AutoUpdateLauncher && !LauncherUpdateInfo.IsMandatory)
                    {
                        AddLog("⬇️ Автоматическое скачивание обновления в фоне...");
                        // Runs unawaited; mandatory updates never reach this call and only raise
                        // the banner.
                        _ = DownloadUpdateInBackgroundAsync();
                    }
                }
            }

            // Подключаем WebSocket
            await ConnectWebSocketAsync();
            
            // This last status replaces whatever the loads and AddLog calls left, so it reflects
            // the install check made at the start.
            if (!ClientInstalled)
            {
                StatusMessage = "⚠️ Клиент не установлен — перейди в Настройки";
            }
            else
            {
                StatusMessage = "Готов к запуску";
            }
        }
        catch (Exception ex)
        {
            AddLog($"⚠️ Ошибка инициализации: {ex.Message}");
            StatusMessage = "⚠️ Ошибка загрузки данных";
            _log.Error($"InitAsync error: {ex.Message}");
        }
        finally
        {
            // Cleared on success and on failure, so the status hook stops using the loading phase
            // word.
            IsLoading = false;
        }
    }

    // ========== WEBSOCKET REAL-TIME ==========

    private async Task ConnectWebSocketAsync()
    {
        // Connects only for a signed-in user with a stored access token; without one it logs and
        // returns, and any connection error is logged instead of thrown.
        try
        {
            var token = _auth.CurrentUser != null ? GetJwtToken() : null;
            if (string.IsNullOrEmpty(token))
            {
                AddLog("⚠️ Не удалось получить токен для WebSocket");
                return;
            }

            AddLog($"🔌 Подключение к WebSocket...");
            // The URL comes from settings and the token from the local token file, not from
            // AuthService.
            await _notificationClient.ConnectAsync(_settings.WebSocketUrl, token);
        }
        catch (Exception ex)
        {
            AddLog($"⚠️ Ошибка подключения WebSocket: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads tokens.json in the launcher folder and returns its AccessToken string; a missing file,
    /// bad JSON or missing property all give null.
    /// </summary>
    private string? GetJwtToken()
    {
        var tokenPath = Path.Combine(LauncherSettings.LauncherDir, "tokens.json");
        if (!File.Exists(tokenPath)) return null;
        
        try
        {
            var json = File.ReadAllText(tokenPath);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // TryGetProperty matches the name exactly, so a key with other casing counts as
            // missing.
            if (doc.RootElement.TryGetProperty("AccessToken", out var token))
                return token.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Client update notice from the real-time channel; it sets the same HasUpdate flag as
    /// CheckUpdateAsync and logs the changed-file count and size in MB.
    /// </summary>
    private void OnUpdateAvailable(object? sender, UpdateAvailableArgs e)
    {
        Dispatch(() =>
        {
            HasUpdate = true;
            UpdateVersion = e.Version;
            AddLog($"🔔 Доступно обновление клиента {e.Version} ({e.ChangedFilesCount} файлов, {e.TotalSize / 1024 / 1024:F1} MB)");
            StatusMessage = $"Доступно обновление {e.Version}";
        });
    }

    private void OnServerStatusChanged(object? sender, ServerStatusArgs e)
    {
        Dispatch(() =>
        {
            // Matches by Id and changes the existing server object in place, so both collections
            // show the new state; unknown ids are ignored.
            var server = Servers.FirstOrDefault(s => s.Id == e.ServerId);
            if (server != null)
            {
                server.IsOnline = e.IsOnline;
                server.CurrentPlayers = e.CurrentPlayers;
                server.MaxPlayers = e.MaxPlayers;
                AddLog($"🖥️ Сервер {e.Name}: {(e.IsOnline ? "онлайн" : "оффлайн")} ({e.CurrentPlayers}/{e.MaxPlayers})");
            }
        });
    }

    private void OnNewsPublished(object? sender, NewsPublishedArgs e)
    {
        Dispatch(() =>
        {
            // The badge stays until SwitchTab opens News; the whole list is reloaded without
            // awaiting.
            HasNewsNotification = true;
            AddLog($"📰 Новая новость: {e.Title}");
            _ = LoadNewsAsync();
        });
    }

    /// <summary>
    /// Mirrors the channel state into IsWebSocketConnected and logs each change.
    /// </summary>
    private void OnConnectionStatusChanged(object? sender, bool isConnected)
    {
        Dispatch(() =>
        {
            IsWebSocketConnected = isConnected;
            AddLog(isConnected ? "✅ WebSocket подключен" : "❌ WebSocket отключен");
        });
    }

    /// <summary>
    /// Closes the real-time channel; errors are logged, not thrown.
    /// </summary>
    public async Task DisconnectWebSocketAsync()
    {
        try
        {
            await _notificationClient.DisconnectAsync();
            AddLog("🔌 WebSocket отключен");
        }
        catch (Exception ex)
        {
            AddLog($"⚠️ Ошибка отключения WebSocket: {ex.Message}");
        }
    }

    /// <summary>
    /// No error handling here: during startup InitAsync catches failures. The collection is cleared
    /// and refilled on the UI thread.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        var news = await _gameApi.GetNewsAsync();
        Dispatch(() =>
        {
            News.Clear();
            foreach (var n in news)
                News.Add(n);
        });
    }

    /// <summary>
    /// Creates its own ProfileService on the shared App.Api; a null profile leaves the player
    /// fields at their defaults, and errors go only to the log service, not to the on-screen log.
    /// </summary>
    private async Task LoadProfileAsync()
    {
        try
        {
            var profileService = new ProfileService(App.Api, _log);
            var profile = await profileService.GetProfileAsync();
            
            if (profile != null)
            {
                Dispatch(() =>
                {
                    PlayerProfile = profile;
                    PlayerLevel = profile.Level;
                    PlayerCurrentXP = profile.CurrentXP;
                    PlayerTotalXP = profile.TotalXP;
                    PlayerPlayTimeMinutes = profile.PlayTimeMinutes;
                    PlayerAchievements = profile.Achievements;
                    PlayerProgressPercent = profile.ProgressPercent;
                    PlayerPlayTimeFormatted = profile.PlayTimeFormatted;
                    AddLog($"✅ Профиль загружен: {profile.Username} (Уровень {profile.Level})");
                });
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to load profile: {ex.Message}");
        }
    }

    private async Task LoadActivitiesAsync()
    {
        try
        {
            var profileService = new ProfileService(App.Api, _log);
            // Passes 10 to the service; the collection is replaced even when the result is empty,
            // and only a non-empty result is logged.
            var activities = await profileService.GetActivitiesAsync(10);
            
            Dispatch(() =>
            {
                Activities.Clear();
                foreach (var activity in activities)
                    Activities.Add(activity);
                
                if (activities.Count > 0)
                {
                    AddLog($"✅ Загружено {activities.Count} записей активности");
                }
            });
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to load activities: {ex.Message}");
        }
    }

    /// <summary>
    /// Marks favorites from saved ids, orders favorites first and then by name, rebuilds the
    /// filtered view and chooses a selection. Errors are not caught here.
    /// </summary>
    private async Task LoadServersAsync()
    {
        var servers = await _gameApi.GetServersAsync();
        Dispatch(() =>
        {
            Servers.Clear();
            foreach (var s in servers)
            {
                // Favorite flags are set before sorting because the order depends on them.
                s.IsFavorite = _settings.FavoriteServerIds.Contains(s.Id);
            }
            foreach (var s in servers.OrderByDescending(x => x.IsFavorite).ThenBy(x => x.Name))
                Servers.Add(s);
            
            ApplyServerFilters();
            
            // Выбрать последний сервер или первый онлайн
            if (!string.IsNullOrEmpty(_settings.LastServerId))
            {
                // A saved server that is gone falls back to the first online one; with none online
                // the selection becomes null.
                var last = Servers.FirstOrDefault(s => s.Id == _settings.LastServerId)
                    ?? Servers.FirstOrDefault(s => s.IsOnline);
                SelectedServer = last;
            }
            else
            {
                SelectedServer = Servers.FirstOrDefault(s => s.IsOnline);
            }
        });
    }

    /// <summary>
    /// The filters combine with AND, and the deferred query is enumerated only after
    /// FilteredServers is cleared. Search is case-insensitive over name and description; a null
    /// description never matches, and sky matches a server named SkyBlock.
    /// </summary>
    private void ApplyServerFilters()
    {
        FilteredServers.Clear();
        
        var filtered = Servers.AsEnumerable();
        
        // Фильтр по избранному
        if (ShowOnlyFavorites)
        {
            filtered = filtered.Where(s => s.IsFavorite);
        }
        
        // Фильтр по онлайн
        if (ShowOnlyOnline)
        {
            filtered = filtered.Where(s => s.IsOnline);
        }
        
        // Поиск по названию и описанию
        if (!string.IsNullOrWhiteSpace(ServerSearchText))
        {
            // ToLower uses the current culture on both sides, so the search text and server texts
            // are lowered the same way.
            var searchLower = ServerSearchText.ToLower();
            filtered = filtered.Where(s =>
                s.Name.ToLower().Contains(searchLower) ||
                (s.Description?.ToLower().Contains(searchLower) ?? false));
        }
        
        foreach (var server in filtered)
        {
            FilteredServers.Add(server);
        }
    }

    partial void OnServerSearchTextChanged(string value)
    {
        ApplyServerFilters();
    }

    [RelayCommand]
    private void ToggleShowOnlyFavorites()
    {
        // Flipping the flag does not refilter by itself, hence the explicit call.
        ShowOnlyFavorites = !ShowOnlyFavorites;
        ApplyServerFilters();
        AddLog($"Фильтр избранных: {(ShowOnlyFavorites ? "включен" : "выключен")}");
    }

    [RelayCommand]
    private void ToggleShowOnlyOnline()
    {
        ShowOnlyOnline = !ShowOnlyOnline;
        ApplyServerFilters();
        AddLog($"Фильтр онлайн: {(ShowOnlyOnline ? "включен" : "выключен")}");
    }

    /// <summary>
    /// Compares a fixed current version string with the server's; on NeedsUpdate it raises the same
    /// HasUpdate flag the client-update notice uses. A null result is ignored.
    /// </summary>
    private async Task CheckUpdateAsync()
    {
        var update = await _gameApi.CheckUpdateAsync("1.9.10");
        if (update?.NeedsUpdate == true)
        {
            HasUpdate = true;
            UpdateVersion = update.LatestVersion;
            AddLog($"🔔 Доступно обновление лаунчера {update.LatestVersion}");
        }
    }

    /// <summary>
    /// Works as a toggle: while the game runs it stops it. Otherwise it installs a missing client,
    /// checks files against the manifest, picks a server, gets a game token and starts the process;
    /// each failed step returns before the launch.
    /// </summary>
    [RelayCommand]
    private async Task LaunchAsync()
    {
        if (IsGameRunning)
        {
            _javaService.Stop();
            return;
        }

        if (!ClientInstalled)
        {
            StatusMessage = "⚠️ Клиент не установлен. Начинаю установку...";
            // The install reports its own failures; this only checks the resulting flag.
            await InstallClientAsync();

            if (!ClientInstalled)
            {
                StatusMessage = "❌ Не удалось установить клиент";
                SwitchTab("Settings");
                return;
            }
        }

        // Проверка целостности клиента перед запуском
        try
        {
            BeginOperation("Проверка клиента", "Получение манифеста клиента...", "Подготовка");
            AddLog("📡 Получение манифеста клиента...");
            
            // Without a manifest the check is skipped and the launch goes on.
            var manifest = await _gameApi.GetManifestAsync();
            if (manifest == null)
            {
                AddLog("⚠️ Не удалось получить манифест, пропускаем проверку целостности");
                CompleteOperation("Проверка целостности пропущена");
            }
            else
            {
                AddLog($"✅ Манифест получен: версия {manifest.Version}, файлов: {manifest.Files.Count}");
                UpdateOperation(0, "Проверка файлов клиента...", "Проверка", "-", $"{manifest.Files.Count} файлов", "-");
                
                var integrityProgress = new Progress<IntegrityProgress>(p =>
                {
                    Dispatch(() =>
                    {
                        // Percent of files checked, for example 30 of 120 gives 25; a zero total
                        // gives 0.
                        var percent = p.Total > 0 ? (p.Checked / (double)p.Total) * 100 : 0;
                        var currentFile = ShortFileName(p.CurrentFile);
                        UpdateOperation(percent, $"Проверка файлов: {p.Checked} / {p.Total}", "Проверка", "-", $"{p.Checked} / {p.Total} файлов", currentFile);
                    });
                });
                
                var integrityResult = await _integrityChecker.CheckAsync(ClientPath, manifest, integrityProgress);
                
                // Any mismatch blocks the launch: up to ten names are logged with a count of the
                // rest, and repair is offered. The method returns after the dialog whether or not
                // repair runs, so the user must launch again.
                if (!integrityResult.IsValid)
                {
                    FailOperation($"Обнаружены несоответствия: {integrityResult.MismatchedFiles.Count} файлов");
                    AddLog($"❌ Проверка целостности не пройдена: {integrityResult.MismatchedFiles.Count} файлов не совпадают");
                    
                    // Показываем список несоответствующих файлов
                    foreach (var file in integrityResult.MismatchedFiles.Take(10))
                    {
                        AddLog($"  - {file}");
                    }
                    
                    // For example, 14 mismatches log ten names and a line for the other 4.
                    if (integrityResult.MismatchedFiles.Count > 10)
                    {
                        AddLog($"  ... и ещё {integrityResult.MismatchedFiles.Count - 10} файлов");
                    }
                    
                    // Предлагаем восстановить
                    var repairResult = MessageBox.Show(
                        $"Обнаружены несоответствия в {integrityResult.MismatchedFiles.Count} файлах клиента.\n\n" +
                        "Запуск игры заблокирован для предотвращения проблем.\n\n" +
                        "Хотите восстановить клиент? (Будут загружены только изменённые файлы)",
                        "Проверка целостности не пройдена",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    
                    if (repairResult == MessageBoxResult.Yes)
                    {
                        await RepairClientAsync(integrityResult.MismatchedFiles, manifest);
                    }
                    
                    return;
                }
                
                AddLog("✅ Проверка целостности пройдена успешно");
                CompleteOperation("Файлы клиента проверены");
            }
        }
        catch (Exception ex)
        {
            // An exception during the check is not a mismatch: the user chooses whether to launch
            // anyway.
            AddLog($"⚠️ Ошибка проверки целостности: {ex.Message}");
            FailOperation("Ошибка проверки целостности");
            _log.Error($"Integrity check error: {ex.Message}");
            
            // Спрашиваем пользователя, продолжать или нет
            var continueResult = MessageBox.Show(
                $"Не удалось проверить целостность файлов:\n{ex.Message}\n\nПродолжить запуск игры?",
                "Ошибка проверки",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            
            if (continueResult != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var user = _auth.CurrentUser;
        // The target is the selection, else the first online server, else the first in the list;
        // with an empty list the address stays empty.
        var server = SelectedServer ?? Servers.FirstOrDefault(s => s.IsOnline) ?? Servers.FirstOrDefault();
        var serverIp = server != null ? $"{server.Host}:{server.Port}" : "";

        if (server != null)
        {
            AddLog($"🌐 Подключение к серверу: {server.Name} ({serverIp})");
        }

        StatusMessage = "Авторизация для входа на сервер...";
        AddLog("🔐 Запрос игрового токена...");

        // Получаем игровой токен (авторизация для входа на сервер)
        var hwid = GetHardwareId();
        // The hardware id is sent with the token request; a missing token and a server-reported
        // error each stop the launch.
        var gameToken = await _gameApi.RequestGameTokenAsync(hwid);

        if (gameToken == null || string.IsNullOrEmpty(gameToken.Token))
        {
            AddLog("❌ Не удалось получить игровой токен. Войдите в аккаунт заново.");
            StatusMessage = "Ошибка авторизации";
            LaunchButtonText = "Играть";
            return;
        }

        // A token can arrive together with an Error text, which also blocks entry.
        if (!string.IsNullOrEmpty(gameToken.Error))
        {
            AddLog($"❌ Доступ запрещён: {gameToken.Error}");
            StatusMessage = "Доступ запрещён";
            LaunchButtonText = "Играть";
            return;
        }

        AddLog($"✅ Игровой токен получен (действителен {gameToken.ExpiresIn} сек)");

        // Запуск игры
        StatusMessage = "Запуск игры...";
        LaunchButtonText = "Запуск...";

        var gameDir = string.Empty;
        // A per-account game folder is used only when separate folders are on and an account is
        // active; otherwise an empty string is passed.
        if (_settings.SeparateGameDirs && !string.IsNullOrEmpty(App.Accounts.ActiveId))
        {
            gameDir = AccountStore.GameDirFor(App.Accounts.ActiveId);
        }

        // ClientPath and the whole settings object go to the launch; state changes after the start
        // come back through OnStarted and OnExited.
        await _javaService.LaunchAsync(user!, ClientPath, _settings, serverIp, gameDir, _settings.SeparateGameDirs);
    }

    /// <summary>
    /// Hashes machine name, user name, processor count and OS platform with SHA-256 and keeps the
    /// first 32 of the 64 upper-case hex characters. The same inputs always give the same id; any
    /// exception returns UNKNOWN.
    /// </summary>
    private static string GetHardwareId()
    {
        // Простая генерация HWID на основе компьютера и пользователя
        try
        {
            var machineName = Environment.MachineName;
            var userName = Environment.UserName;
            var cpuCount = Environment.ProcessorCount.ToString();
            var osId = Environment.OSVersion.Platform.ToString();
            
            // Создаём уникальный идентификатор
            var combined = $"{machineName}|{userName}|{cpuCount}|{osId}";
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(combined));
            return Convert.ToHexString(bytes)[..32]; // Первые 32 символа hex
        }
        catch
        {
            return "UNKNOWN";
        }
    }

    /// <summary>
    /// A second command name for the same launch logic.
    /// </summary>
    [RelayCommand]
    private async Task LaunchGameAsync()
    {
        await LaunchAsync();
    }

    /// <summary>
    /// Saves the chosen server as the last one before launching, so LoadServersAsync selects it on
    /// the next start; this is the only place LastServerId is written.
    /// </summary>
    [RelayCommand]
    private async Task ConnectToServer(GameServer server)
    {
        SelectedServer = server;
        _settings.LastServerId = server.Id;
        _settings.Save();
        await LaunchAsync();
    }

    /// <summary>
    /// Toggles the favorite flag and the saved id, saves, then rebuilds Servers in favorite-first
    /// order and refreshes the filtered view.
    /// </summary>
    [RelayCommand]
    private void ToggleFavorite(GameServer server)
    {
        if (server.IsFavorite)
        {
            _settings.FavoriteServerIds.Remove(server.Id);
            server.IsFavorite = false;
            AddLog($"⭐ Сервер {server.Name} удалён из избранного");
        }
        else
        {
            _settings.FavoriteServerIds.Add(server.Id);
            server.IsFavorite = true;
            AddLog($"⭐ Сервер {server.Name} добавлен в избранное");
        }

        _settings.Save();
        
        // Перемещаем избранные наверх
        var ordered = Servers.OrderByDescending(s => s.IsFavorite).ThenBy(s => s.Name).ToList();
        // Очистка списка сбрасывает выбор в ComboBox, поэтому возвращаем выбранный сервер
        var selected = SelectedServer;
        Servers.Clear();
        foreach (var s in ordered) Servers.Add(s);
        SelectedServer = selected;
        ApplyServerFilters();
    }

    /// <summary>
    /// Downloads each mismatched file again, checks its hash with one retry, and counts only
    /// verified files. Files missing from the manifest, resolving outside the client folder or
    /// failing twice are skipped, so the count can end below the total, which picks the warning
    /// dialog.
    /// </summary>
    private async Task RepairClientAsync(List<string> mismatchedFiles, ClientManifest manifest)
    {
        BeginOperation("Восстановление клиента", "Подготовка восстановления файлов...", "Подготовка");
        AddLog($"🔧 Начинаем восстановление: {mismatchedFiles.Count} файлов");
        
        try
        {
            var totalFiles = mismatchedFiles.Count;
            var downloadedFiles = 0;
            
            foreach (var filePath in mismatchedFiles)
            {
                // Looked up by exact path string, so the mismatch list and the manifest must use
                // the same form.
                var manifestFile = manifest.Files.FirstOrDefault(f => f.Path == filePath);
                if (manifestFile == null)
                {
                    AddLog($"⚠️ Файл {filePath} не найден в манифесте, пропускаем");
                    continue;
                }
                
                try
                {
                    var fullPath = Path.Combine(ClientPath, filePath);
                    // Rejects manifest paths that resolve outside ClientPath, such as ones with ..
                    // segments, before any folder is created or file written.
                    if (!IsInsideFolder(ClientPath, fullPath))
                    {
                        AddLog($"⚠️ Путь {filePath} выходит за пределы папки клиента, пропускаем");
                        continue;
                    }
                    var directory = Path.GetDirectoryName(fullPath);
                    
                    // Создаём директорию если не существует
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    
                    AddLog($"📥 Загрузка: {filePath}");
                    // Shows progress before the download: with 2 of 8 verified the bar is at 25
                    // while the text names file 3 of 8.
                    UpdateOperation(totalFiles > 0 ? (double)downloadedFiles / totalFiles * 100 : 0, $"Восстановление файлов: {downloadedFiles + 1} / {totalFiles}", "Скачивание", "-", $"{downloadedFiles} / {totalFiles} файлов", ShortFileName(filePath));
                    
                    // A new client with a ten-minute timeout is created for each file and disposed
                    // at the end of its iteration; the whole file is held in memory before it is
                    // written.
                    using var httpClient = new System.Net.Http.HttpClient();
                    httpClient.Timeout = TimeSpan.FromMinutes(10);
                    
                    var fileData = await httpClient.GetByteArrayAsync(manifestFile.Url);
                    await File.WriteAllBytesAsync(fullPath, fileData);
                    
                    // Проверяем хеш после загрузки
                    var hashLen = manifestFile.Hash?.Length ?? 64;
                    // The hash is computed with the length of the expected hash, or 64 when the
                    // manifest gives none, and compared ignoring case.
                    var actualHash = await _integrityChecker.ComputeHashAsync(fullPath, hashLen);
                    if (!string.Equals(actualHash, manifestFile.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        AddLog($"❌ Хеш не совпадает для {filePath}, повторная попытка...");
                        
                        // Повторная попытка
                        File.Delete(fullPath);
                        // The second download replaces the file; a second mismatch leaves that
                        // file in place and moves on without counting it.
                        fileData = await httpClient.GetByteArrayAsync(manifestFile.Url);
                        await File.WriteAllBytesAsync(fullPath, fileData);
                        
                        actualHash = await _integrityChecker.ComputeHashAsync(fullPath, hashLen);
                        if (!string.Equals(actualHash, manifestFile.Hash, StringComparison.OrdinalIgnoreCase))
                        {
                            AddLog($"❌ Не удалось восстановить {filePath} после повторной попытки");
                            continue;
                        }
                    }
                    
                    // Only verified files raise the count that drives the percentage and the final
                    // dialog.
                    downloadedFiles++;
                    UpdateOperation(totalFiles > 0 ? (double)downloadedFiles / totalFiles * 100 : 100, $"Восстановление файлов: {downloadedFiles} / {totalFiles}", "Проверка", "-", $"{downloadedFiles} / {totalFiles} файлов", ShortFileName(filePath));
                    AddLog($"✅ Восстановлен: {filePath}");
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and the loop goes on with the next.
                    AddLog($"❌ Ошибка загрузки {filePath}: {ex.Message}");
                    _log.Error($"Repair download error for {filePath}: {ex.Message}");
                }
            }
            
            // Reported as completed even when some files failed; the dialog below tells the two
            // cases apart.
            CompleteOperation($"Восстановление завершено: {downloadedFiles}/{totalFiles} файлов");
            AddLog($"✅ Восстановление завершено: {downloadedFiles} из {totalFiles} файлов успешно загружены");
            
            if (downloadedFiles < totalFiles)
            {
                MessageBox.Show(
                    $"Восстановлено {downloadedFiles} из {totalFiles} файлов.\n\n" +
                    "Некоторые файлы не удалось загрузить. Проверьте логи для деталей.",
                    "Восстановление завершено с ошибками",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(
                    "Все файлы успешно восстановлены!\n\nТеперь вы можете запустить игру.",
                    "Восстановление завершено",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            FailOperation($"Ошибка восстановления: {ex.Message}");
            AddLog($"❌ Критическая ошибка восстановления: {ex.Message}");
            _log.Error($"Repair error: {ex.Message}");
            
            MessageBox.Show(
                $"Произошла ошибка при восстановлении клиента:\n{ex.Message}",
                "Ошибка восстановления",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Completion and failure already cleared IsDownloading, so the reset runs only if
            // neither did.
            if (IsDownloading)
            {
                ResetOperation();
            }
        }
    }

    /// <summary>
    /// Creates the client folder, fetches the manifest, rejects an empty one or one with files
    /// lacking URLs, syncs files through the client service and saves the manifest version.
    /// Progress arrives both through the percentage reporter and through the more detailed
    /// OnSyncProgress event.
    /// </summary>
    [RelayCommand]
    private async Task InstallClientAsync()
    {
        BeginOperation("Установка клиента", "Подготовка установки клиента...", "Подготовка");
        var cts = new CancellationTokenSource();
        // Progress<T> posts callbacks to the context it was created on, and UpdateOperation with
        // only a percentage keeps the other panel texts.
        var progress = new Progress<double>(p => UpdateOperation(p));

        try
        {
            Directory.CreateDirectory(ClientPath);
            UpdateOperation(0, "Получение манифеста клиента...", "Подготовка", "-", "-", "-");
            AddLog("📡 Получение манифеста клиента...");
            var manifest = await _gameApi.GetManifestAsync();
            if (manifest == null || manifest.Files.Count == 0)
            {
                FailOperation("Не удалось получить манифест клиента");
                AddLog("❌ Манифест клиента пустой или недоступен");
                return;
            }

            // Проверим что хоть какие-то ссылки есть
            var missing = manifest.Files.Where(f => string.IsNullOrWhiteSpace(f.Url)).Take(5).Select(f => f.Path).ToList();
            if (missing.Count > 0)
            {
                FailOperation("В манифесте нет ссылок на файлы");
                AddLog("❌ В манифесте клиента есть файлы без URL:");
                foreach (var p in missing) AddLog($"  - {p}");
                return;
            }

            AddLog($"📦 Установка клиента версии {manifest.Version}: {manifest.Files.Count} файлов");
            await _clientService.SyncWithManifestAsync(manifest, ClientPath, progress, cts.Token);

            // Сохраняем версию установленного клиента
            if (!string.IsNullOrWhiteSpace(manifest.Version))
            {
                // The version is stored only when the manifest names one.
                _settings.ClientVersion = manifest.Version;
                _settings.Save();
            }

            // Install state is checked again after the sync; the operation is marked complete
            // either way and only the log line differs.
            ClientInstalled = _clientService.IsInstalled(ClientPath);

            CompleteOperation("Клиент установлен");
            AddLog(ClientInstalled ? "✅ Клиент успешно установлен" : "⚠️ Клиент скачан, но базовая проверка установки не пройдена");
        }
        catch (Exception ex)
        {
            FailOperation($"Ошибка установки: {ex.Message}");
            AddLog($"❌ Ошибка установки: {ex.Message}");
            _log.Error(ex.Message);
        }
        finally
        {
            if (IsDownloading)
            {
                ResetOperation();
            }
        }
    }

    /// <summary>
    /// Same flow as InstallClientAsync with its own texts, but without the check for files lacking
    /// URLs.
    /// </summary>
    [RelayCommand]
    private async Task DownloadClientAsync()
    {
        BeginOperation("Скачивание клиента", "Подготовка скачивания клиента...", "Подготовка");
        var cts = new CancellationTokenSource();
        var progress = new Progress<double>(p => UpdateOperation(p));

        try
        {
            Directory.CreateDirectory(ClientPath);
            UpdateOperation(0, "Получение манифеста клиента...", "Подготовка", "-", "-", "-");
            AddLog("📡 Получение манифеста клиента...");
            var manifest = await _gameApi.GetManifestAsync();
            if (manifest == null || manifest.Files.Count == 0)
            {
                FailOperation("Не удалось получить манифест клиента");
                AddLog("❌ Манифест клиента пустой или недоступен");
                return;
            }

            AddLog($"📦 Скачивание клиента версии {manifest.Version}: {manifest.Files.Count} файлов");
            await _clientService.SyncWithManifestAsync(manifest, ClientPath, progress, cts.Token);

            // Сохраняем версию установленного клиента
            if (!string.IsNullOrWhiteSpace(manifest.Version))
            {
                _settings.ClientVersion = manifest.Version;
                _settings.Save();
            }

            ClientInstalled = _clientService.IsInstalled(ClientPath);

            CompleteOperation("Клиент скачан и установлен");
            AddLog(ClientInstalled ? "✅ Клиент успешно скачан и установлен" : "⚠️ Клиент скачан, но базовая проверка установки не пройдена");
        }
        catch (Exception ex)
        {
            FailOperation($"Ошибка скачивания: {ex.Message}");
            AddLog($"❌ Ошибка скачивания: {ex.Message}");
            _log.Error(ex.Message);
        }
        finally
        {
            if (IsDownloading)
            {
                ResetOperation();
            }
        }
    }

    /// <summary>
    /// Uses the Windows Forms folder dialog; on OK the new path is saved at once and the install
    /// state is checked again.
    /// </summary>
    [RelayCommand]
    private void BrowseClientPath()
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Выберите папку для клиента Valtator",
            SelectedPath = ClientPath
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            ClientPath = dialog.SelectedPath;
            _settings.ClientPath = ClientPath;
            _settings.Save();
            ClientInstalled = _clientService.IsInstalled(ClientPath);
            AddLog($"📁 Папка клиента: {ClientPath}");
        }
    }

    /// <summary>
    /// Copies all seven settings fields back, saves, checks the install again, then writes or
    /// removes the autostart entry.
    /// </summary>
    [RelayCommand]
    private void SaveSettings()
    {
        _settings.ClientPath = ClientPath;
        _settings.JavaMemoryMb = JavaMemory;
        _settings.JavaPath = JavaPath;
        _settings.AutoUpdateLauncher = AutoUpdateLauncher;
        _settings.CloseAfterLaunch = CloseAfterLaunch;
        _settings.StartWithWindows = StartWithWindows;
        _settings.SeparateGameDirs = SeparateGameDirs;
        _settings.Save();

        StatusMessage = "✅ Настройки сохранены";
        AddLog("✅ Настройки сохранены");
        ClientInstalled = _clientService.IsInstalled(ClientPath);

        // Автозапуск вместе с Windows: значение в HKCU\...\Run
        try
        {
            // CreateSubKey opens the per-user Run key, creating it if needed; the value is the
            // quoted path of the running executable so spaces in it work, and DeleteValue with
            // false does nothing when the value is absent.
            using var runKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (StartWithWindows)
                runKey.SetValue("MiveLio", $"\"{Environment.ProcessPath}\"");
            else
                runKey.DeleteValue("MiveLio", false);
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка настройки автозапуска: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks in order: an empty path warns, a missing folder can be created and opened, otherwise
    /// Explorer opens the folder.
    /// </summary>
    [RelayCommand]
    private void OpenClientFolder()
    {
        try
        {
            if (string.IsNullOrEmpty(ClientPath))
            {
                AddLog("⚠️ Путь к клиенту не указан");
                StatusMessage = "⚠️ Путь к клиенту не указан";
                MessageBox.Show("Путь к клиенту не указан.\nУкажите путь в настройках.", "Папка не найдена", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!Directory.Exists(ClientPath))
            {
                AddLog($"⚠️ Папка не существует: {ClientPath}");
                StatusMessage = "⚠️ Папка клиента не существует";
                
                var result = MessageBox.Show(
                    $"Папка клиента не существует:\n{ClientPath}\n\nСоздать папку?",
                    "Папка не найдена",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.Yes)
                {
                    Directory.CreateDirectory(ClientPath);
                    AddLog($"✅ Папка создана: {ClientPath}");
                    Process.Start("explorer.exe", ClientPath);
                }
                return;
            }

            // Открываем папку
            Process.Start("explorer.exe", ClientPath);
            AddLog($"📁 Открыта папка: {ClientPath}");
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка открытия папки: {ex.Message}");
            StatusMessage = $"❌ Ошибка: {ex.Message}";
            MessageBox.Show($"Не удалось открыть папку:\n{ex.Message}", "Ошибка", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The logs folder is created first, so Explorer has a folder to open.
    /// </summary>
    [RelayCommand]
    private void OpenLogsFolder()
    {
        try
        {
            Directory.CreateDirectory(LauncherSettings.LogsDir);
            Process.Start("explorer.exe", LauncherSettings.LogsDir);
            AddLog($"📄 Открыта папка логов: {LauncherSettings.LogsDir}");
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка открытия папки логов: {ex.Message}");
            StatusMessage = $"❌ Ошибка: {ex.Message}";
            MessageBox.Show($"Не удалось открыть папку логов:\n{ex.Message}", "Ошибка", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Needs an existing client folder; the cleanup itself is done by the Java service.
    /// </summary>
    [RelayCommand]
    private void CleanServersDat()
    {
        try
        {
            if (string.IsNullOrEmpty(ClientPath) || !Directory.Exists(ClientPath))
            {
                AddLog("⚠️ Папка клиента не найдена");
                StatusMessage = "⚠️ Папка клиента не найдена";
                MessageBox.Show("Папка клиента не найдена.\nУкажите правильный путь в настройках.", "Ошибка", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _javaService.CleanServersDatFromPath(ClientPath);
            StatusMessage = "✅ Файлы servers.dat очищены";
            AddLog("✅ Файлы servers.dat очищены");
            MessageBox.Show("Файлы servers.dat успешно очищены.\n\nТеперь при запуске игры список серверов будет пустым.", "Успешно", 
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка очистки servers.dat: {ex.Message}");
            StatusMessage = $"❌ Ошибка: {ex.Message}";
            MessageBox.Show($"Не удалось очистить servers.dat:\n{ex.Message}", "Ошибка", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// After confirmation, deletes the client folder recursively and recreates it empty, so
    /// ClientPath stays an existing folder; ClientInstalled is cleared without checking again.
    /// </summary>
    [RelayCommand]
    private async Task DeleteClientAsync()
    {
        try
        {
            AddLog($"🔄 Запрос на удаление клиента...");
            
            // Простой диалог подтверждения с русским текстом
            var result = MessageBox.Show(
                "Вы уверены, что хотите удалить клиент? Все файлы будут удалены.",
                "Подтверждение удаления",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            
            AddLog($"Результат диалога: {result}");
            
            if (result != MessageBoxResult.Yes)
            {
                AddLog("Удаление отменено пользователем");
                return;
            }
            
            // Удаляем папку
            if (Directory.Exists(ClientPath))
            {
                StatusMessage = "Удаление клиента...";
                AddLog($"Удаление папки: {ClientPath}");
                
                // Task.Run moves the recursive delete off the UI thread.
                await Task.Run(() => Directory.Delete(ClientPath, true));
                
                // Создаём пустую папку обратно
                Directory.CreateDirectory(ClientPath);
                
                ClientInstalled = false;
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
            StatusMessage = $"❌ Ошибка удаления: {ex.Message}";
            AddLog($"❌ Ошибка: {ex.Message}");
            _log.Error($"Ошибка удаления клиента: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes the folder as DeleteClientAsync does, stopping if that fails, then runs the install;
    /// a missing folder goes straight to the install.
    /// </summary>
    [RelayCommand]
    private async Task ReinstallClientAsync()
    {
        try
        {
            AddLog($"🔄 Запрос на переустановку клиента...");
            
            // Простой диалог подтверждения с русским текстом
            var result = MessageBox.Show(
                "Переустановить клиент? Текущая версия будет удалена и установлена заново.",
                "Подтверждение переустановки",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            
            AddLog($"Результат диалога: {result}");
            
            if (result != MessageBoxResult.Yes)
            {
                AddLog("Переустановка отменена пользователем");
                return;
            }
            
            // Удаляем папку
            if (Directory.Exists(ClientPath))
            {
                try
                {
                    StatusMessage = "Удаление старого клиента...";
                    AddLog($"Удаление папки: {ClientPath}");
                    
                    await Task.Run(() => Directory.Delete(ClientPath, true));
                    
                    // Создаём папку обратно
                    Directory.CreateDirectory(ClientPath);
                    
                    AddLog("✅ Старый клиент удален");
                }
                catch (Exception ex)
                {
                    StatusMessage = $"❌ Ошибка удаления: {ex.Message}";
                    AddLog($"❌ Ошибка удаления: {ex.Message}");
                    return;
                }
            }
            
            // Запускаем установку
            AddLog("Начинаем установку клиента...");
            await InstallClientAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ Ошибка: {ex.Message}";
            AddLog($"❌ Ошибка переустановки: {ex.Message}");
            _log.Error($"Ошибка переустановки клиента: {ex.Message}");
        }
    }

    /// <summary>
    /// Saves each tab switch so the constructor can restore it; opening News clears the news badge.
    /// </summary>
    [RelayCommand]
    private void SwitchTab(string tab)
    {
        CurrentTab = tab;
        _settings.LastTab = tab;
        _settings.Save();
        
        // Сбрасываем уведомления при переходе на вкладку
        if (tab == "News") HasNewsNotification = false;
    }

    /// <summary>
    /// Opens the login window before closing the main windows; the ToList copy keeps the closing
    /// windows from changing the collection being iterated.
    /// </summary>
    [RelayCommand]
    private void Logout()
    {
        _auth.Logout();
        App.ShowLoginWindow();
        
        foreach (var win in Application.Current.Windows.OfType<MainWindow>().ToList())
            win.Close();
    }

    /// <summary>
    /// Downloads and applies the known launcher update while the progress panel shows it. The
    /// banner is hidden during the run and shown again on failure.
    /// </summary>
    [RelayCommand]
    private async Task UpdateLauncherAsync()
    {
        if (LauncherUpdateInfo == null) return;

        try
        {
            HasLauncherUpdate = false;
            BeginOperation("Обновление лаунчера", "Скачивание обновления лаунчера...", "Скачивание");
            AddLog("🔄 Начинаем обновление лаунчера...");

            // A new updater per call; its status and progress events are routed to the UI through
            // Dispatch.
            var autoUpdater = new AutoUpdater(App.Api, _log);
            autoUpdater.OnStatus += msg => Dispatch(() =>
            {
                StatusMessage = msg;
                AddLog(msg);
            });
            autoUpdater.OnProgress += p => Dispatch(() =>
            {
                DownloadProgress = p;
            });

            var tempPath = await autoUpdater.DownloadUpdateAsync(
                LauncherUpdateInfo.FileUrl,
                new Progress<(double Percent, string SpeedText)>(p => Dispatch(() =>
                {
                    // Bytes are estimated from the percentage: a 52428800-byte file at 40% shows
                    // 20.0 MB / 50.0 MB, and an unknown size shows -.
                    var downloadedBytes = LauncherUpdateInfo.FileSize > 0
                        ? (long)(LauncherUpdateInfo.FileSize * Math.Clamp(p.Percent, 0, 100) / 100.0)
                        : 0;
                    UpdateOperation(
                        p.Percent,
                        $"Скачивание лаунчера {LauncherUpdateInfo.LatestVersion}",
                        "Скачивание",
                        p.SpeedText,
                        LauncherUpdateInfo.FileSize > 0 ? $"{FormatBytes(downloadedBytes)} / {FormatBytes(LauncherUpdateInfo.FileSize)}" : "-",
                        "MiveLio.exe");
                })));

            UpdateOperation(100, "Проверка и установка обновления...", "Установка", "-", "-", "MiveLio.exe");
            // Checking the download against the expected hash and installing it are left to the
            // updater.
            await autoUpdater.VerifyAndApplyUpdate(tempPath, LauncherUpdateInfo.FileHash);
        }
        catch (Exception ex)
        {
            FailOperation($"Ошибка обновления: {ex.Message}");
            AddLog($"❌ Ошибка обновления лаунчера: {ex.Message}");
            _log.Error($"Launcher update error: {ex.Message}");
            MessageBox.Show(
                $"Не удалось установить обновление:\n{ex.Message}",
                "Ошибка обновления",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            HasLauncherUpdate = true;
        }
        finally
        {
            if (IsDownloading)
            {
                ResetOperation();
            }
        }
    }

    [RelayCommand]
    private void DismissLauncherUpdate()
    {
        HasLauncherUpdate = false;
        AddLog("ℹ️ Уведомление об обновлении лаунчера скрыто");
    }

    /// <summary>
    /// Manual check with a fixed current version and platform. A null answer counts as failure; a
    /// newer version stores the info, shows the banner and asks, running the update on Yes and,
    /// with auto-update on, a background download on No.
    /// </summary>
    [RelayCommand]
    private async Task CheckLauncherUpdateAsync()
    {
        try
        {
            BeginOperation("Проверка обновлений", "Проверка обновлений лаунчера...", "Проверка");
            AddLog("🔍 Проверка обновлений лаунчера...");

            var autoUpdater = new AutoUpdater(App.Api, _log);
            // The version and platform strings are fixed here.
            var updateInfo = await autoUpdater.CheckForUpdateAsync("1.9.10", "WINDOWS");
            
            if (updateInfo == null)
            {
                AddLog("⚠️ Не удалось проверить обновления");
                FailOperation("Не удалось проверить обновления");
                MessageBox.Show(
                    "Не удалось связаться с сервером обновлений.\nПроверьте подключение к интернету.",
                    "Ошибка проверки обновлений",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (updateInfo.NeedsUpdate)
            {
                LauncherUpdateInfo = updateInfo;
                HasLauncherUpdate = true;
                AddLog($"✅ Найдено обновление: {updateInfo.LatestVersion}");
                CompleteOperation($"Доступно обновление {updateInfo.LatestVersion}");
                
                var result = MessageBox.Show(
                    $"Доступна новая версия лаунчера: {updateInfo.LatestVersion}\n\n" +
                    $"Текущая версия: {updateInfo.CurrentVersion}\n" +
                    $"Размер: {updateInfo.FileSize / 1024.0 / 1024.0:F1} MB\n\n" +
                    $"Changelog:\n{updateInfo.Changelog}\n\n" +
                    "Обновить сейчас?",
                    "Доступно обновление",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                
                if (result == MessageBoxResult.Yes)
                {
                    // UpdateLauncherAsync opens its own operation after the completed check.
                    await UpdateLauncherAsync();
                }
                else if (AutoUpdateLauncher)
                {
                    // Если включено авто-обновление, скачиваем в фоне
                    _ = DownloadUpdateInBackgroundAsync();
                }
            }
            else
            {
                AddLog($"✅ У вас установлена последняя версия: 1.9.10");
                CompleteOperation("Установлена последняя версия лаунчера");
            }
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка проверки обновлений: {ex.Message}");
            FailOperation("Ошибка проверки обновлений");
            _log.Error($"Check launcher update error: {ex.Message}");
            
            MessageBox.Show(
                $"Произошла ошибка при проверке обновлений:\n{ex.Message}",
                "Ошибка",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Background download and staging of a launcher update.
    /// The update is applied at the next launcher start.
    /// </summary>
    private async Task DownloadUpdateInBackgroundAsync()
    {
        if (LauncherUpdateInfo == null) return;

        try
        {
            AddLog($"📥 Скачивание обновления {LauncherUpdateInfo.LatestVersion} в фоне...");

            var autoUpdater = new AutoUpdater(App.Api, _log);
            // No panel operation is opened here, so only log lines report progress.
            var tempPath = await autoUpdater.DownloadUpdateAsync(
                LauncherUpdateInfo.FileUrl,
                new Progress<(double Percent, string SpeedText)>(p =>
                {
                    // Logs only when the reported percent is an exact multiple of 25, for example
                    // 50 but not 49.7.
                    if (p.Percent % 25 == 0) // Log only at every 25% to avoid spam
                        AddLog($"📥 Скачано: {p.Percent:F0}%");
                }));

            // Verifying hash of the downloaded file
            var actualHash = await autoUpdater.ComputeSha256Async(tempPath);
            // The file's SHA-256 is compared with the expected hash ignoring case; on mismatch the
            // file is deleted and nothing is saved.
            if (!string.Equals(actualHash, LauncherUpdateInfo.FileHash, StringComparison.OrdinalIgnoreCase))
            {
                AddLog("❌ Хеш обновления не совпадает, удаляем файл");
                File.Delete(tempPath);
                return;
            }

            // Saving pending update path in settings
            _settings.PendingUpdatePath = tempPath;
            _settings.PendingUpdateHash = LauncherUpdateInfo.FileHash;
            _settings.Save();

            AddLog($"✅ Обновление {LauncherUpdateInfo.LatestVersion} скачано");
            AddLog("ℹ️ Обновление будет применено при следующем запуске лаунчера");
            StatusMessage = $"✅ Обновление {LauncherUpdateInfo.LatestVersion} готово к установке";
            // The banner comes back once the update is staged.
            HasLauncherUpdate = true;
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка фонового скачивания обновления: {ex.Message}");
            _log.Error($"Background update download error: {ex.Message}");
        }
    }

    /// <summary>
    /// After confirmation, ends every process named java or javaw on the machine, not only the game
    /// started here, waiting up to five seconds each, then deletes servers.dat in the client folder
    /// and in a fixed folder under roaming application data.
    /// </summary>
    [RelayCommand]
    private async Task ForceRestartGameAsync()
    {
        try
        {
            var result = MessageBox.Show(
                "Принудительно завершить все процессы Java и очистить список серверов?\n\n" +
                "Это действие:\n" +
                "• Завершит все запущенные процессы Java\n" +
                "• Удалит файл servers.dat\n" +
                "• Очистит список серверов в игре",
                "Подтверждение",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                AddLog("Принудительный перезапуск отменен");
                return;
            }

            AddLog("🔄 Принудительный перезапуск игры...");

            // Принудительно завершаем все процессы Java
            var javaProcesses = Process.GetProcessesByName("java");
            var javawProcesses = Process.GetProcessesByName("javaw");
            var killedCount = 0;

            foreach (var proc in javaProcesses.Concat(javawProcesses))
            {
                try
                {
                    proc.Kill();
                    proc.WaitForExit(5000);
                    AddLog($"✅ Завершен процесс Java (PID: {proc.Id})");
                    killedCount++;
                }
                catch (Exception ex)
                {
                    AddLog($"⚠️ Не удалось завершить процесс {proc.Id}: {ex.Message}");
                }
            }

            if (killedCount == 0)
            {
                AddLog("ℹ️ Процессы Java не найдены");
            }

            // Ждём немного перед очисткой
            await Task.Delay(1000);

            // Очищаем servers.dat из всех возможных мест
            var serversDatPaths = new[]
            {
                Path.Combine(ClientPath, "servers.dat"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "servers.dat")
            };

            // Read-only is cleared before deleting; each file's failure is logged on its own, and
            // the counts go into the summary dialog.
            var deletedCount = 0;
            foreach (var path in serversDatPaths)
            {
                if (File.Exists(path))
                {
                    try
                    {
                        var fileInfo = new FileInfo(path);
                        fileInfo.IsReadOnly = false;
                        File.Delete(path);
                        AddLog($"🗑️ Удален {path}");
                        deletedCount++;
                    }
                    catch (Exception ex)
                    {
                        AddLog($"⚠️ Не удалось удалить {path}: {ex.Message}");
                    }
                }
            }

            if (deletedCount == 0)
            {
                AddLog("ℹ️ Файлы servers.dat не найдены");
            }

            AddLog("✅ Готово! Теперь можно запустить игру заново");
            StatusMessage = "✅ Игра перезапущена, servers.dat очищен";

            MessageBox.Show(
                $"Операция завершена:\n\n" +
                $"• Завершено процессов Java: {killedCount}\n" +
                $"• Удалено файлов servers.dat: {deletedCount}\n\n" +
                $"Теперь можно запустить игру заново.",
                "Успешно",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка: {ex.Message}");
            StatusMessage = $"❌ Ошибка: {ex.Message}";
            MessageBox.Show(
                $"Произошла ошибка:\n{ex.Message}",
                "Ошибка",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the profile window modally; errors are logged and shown.
    /// </summary>
    [RelayCommand]
    private void OpenProfile()
    {
        try
        {
            AddLog("👤 Открытие профиля...");
            var profileWindow = new Views.ProfileWindow();
            profileWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка открытия профиля: {ex.Message}");
            MessageBox.Show($"Не удалось открыть профиль:\n{ex.Message}", "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the same profile window as OpenProfile.
    /// </summary>
    [RelayCommand]
    private void ChangePassword()
    {
        AddLog("🔑 Открытие профиля для смены пароля...");
        OpenProfile();
    }

    /// <summary>
    /// Sends email, password and nickname from the dialog to the profile service only when the
    /// dialog returns true.
    /// </summary>
    [RelayCommand]
    private async Task AddAccountAsync()
    {
        try
        {
            AddLog("➕ Добавление нового аккаунта...");
            
            var dialog = new Views.AddAccountDialog();
            if (dialog.ShowDialog() == true)
            {
                var profileService = new ProfileService(App.Api, _log);
                var request = new AddAccountRequest
                {
                    Email = dialog.Email,
                    Password = dialog.Password,
                    Nickname = dialog.Nickname
                };
                
                await profileService.AddLinkedAccountAsync(request);
                AddLog("✅ Аккаунт успешно добавлен!");
                
                MessageBox.Show(
                    "Аккаунт успешно добавлен!\n\nТеперь вы можете переключаться между аккаунтами.",
                    "Успех",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка добавления аккаунта: {ex.Message}");
            MessageBox.Show($"Не удалось добавить аккаунт:\n{ex.Message}", "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads linked accounts, shows a message when there are none, and otherwise opens the
    /// selection dialog; a selection is logged and shown by nickname, or by username when no
    /// nickname is set.
    /// </summary>
    [RelayCommand]
    private async Task SwitchAccountAsync()
    {
        try
        {
            AddLog("🔄 Загрузка связанных аккаунтов...");
            
            var profileService = new ProfileService(App.Api, _log);
            var accounts = await profileService.GetLinkedAccountsAsync();
            
            if (accounts.Count == 0)
            {
                AddLog("ℹ️ Нет связанных аккаунтов");
                MessageBox.Show(
                    "У вас нет связанных аккаунтов.\n\nДобавьте дополнительные аккаунты через меню профиля.",
                    "Нет аккаунтов",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            
            var dialog = new Views.SwitchAccountDialog(accounts);
            if (dialog.ShowDialog() == true && dialog.SelectedAccount != null)
            {
                var selectedAccount = dialog.SelectedAccount;
                AddLog($"🔄 Переключение на аккаунт: {selectedAccount.User.Username}");
                
                MessageBox.Show(
                    $"Переключение на аккаунт:\n{selectedAccount.Nickname ?? selectedAccount.User.Username}\n\nФункция будет полностью реализована в следующей версии.",
                    "Переключение аккаунта",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            AddLog($"❌ Ошибка: {ex.Message}");
            MessageBox.Show($"Не удалось загрузить аккаунты:\n{ex.Message}", "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Every log line also becomes the status, which through the hook can become the panel subtitle
    /// when no operation is open. Entries get an HH:mm:ss stamp, and past 1000 entries the oldest
    /// is removed.
    /// </summary>
    private void AddLog(string msg)
    {
        StatusMessage = msg;
        Logs.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
        if (Logs.Count > 1000)
            Logs.RemoveAt(0);
        
        OnPropertyChanged(nameof(LogsText));
    }

    /// <summary>
    /// Runs the action synchronously on the UI thread; if there is no current application, nothing
    /// runs.
    /// </summary>
    private static void Dispatch(Action action)
        => Application.Current?.Dispatcher.Invoke(action);

    /// <summary>
    /// Sent unawaited from the game start and exit handlers, with a fixed version string and the
    /// user id, which is null when nobody is signed in.
    /// </summary>
    private async Task SendAnalyticsEventAsync(string eventType)
    {
        try
        {
            var analytics = new AnalyticsService(App.Api);
            await analytics.SendEventAsync(
                eventType,
                "1.9.10",
                userId: _auth.CurrentUser?.Id);
        }
        catch
        {
            // Ошибка отправки аналитики не должна блокировать основную работу
        }
    }
}
