/*
 * Starts the launcher: it installs crash handlers, prepares the data directories and the account
 * store, and loads settings, replacing a stored local API address with the defaults. It then
 * applies any update left pending from a previous run before creating the shared API and auth
 * services. The self-installer can end startup at that point; otherwise a launcher update check
 * runs, and either the main window or the login window opens depending on whether the user is
 * already authenticated. Api, Auth and Accounts are static so other windows and handlers can reach
 * them. Mandatory updates hold startup in a modal dialog, while optional ones are parked in
 * application properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GameLauncher.Models;
using GameLauncher.Services;
using GameLauncher.ViewModels;

namespace GameLauncher;

/// <summary>
/// Главное приложение WPF
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned in OnStartup only after any pending update has been handled; the null! initializer
    /// only silences nullable warnings, so code that can run earlier, such as ReportCrash, checks
    /// for null itself.
    /// </summary>
    public static ApiService Api { get; private set; } = null!;
    public static AuthService Auth { get; private set; } = null!;
    /// <summary>
    /// Created early in OnStartup, before settings are loaded or any service exists.
    /// </summary>
    public static AccountStore Accounts { get; private set; } = null!;

    /// <summary>
    /// Declared async void because it overrides the startup hook; exceptions thrown after an await
    /// surface on the dispatcher, where the handlers from SetupCrashHandlers receive them.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Глобальный обработчик необработанных исключений
        SetupCrashHandlers();

        // Гарантируем существование директорий данных
        LauncherSettings.EnsureDirectories();

        // Инициализируем хранилище аккаунтов
        Accounts = new AccountStore();

        // Инициализируем сервисы
        // Загружаем настройки
        var settings = LauncherSettings.Load();
        
        // Если сохранён старый адрес localhost/127.0.0.1 — автоматически заменяем на актуальный
        if (settings.ApiBaseUrl.Contains("localhost") || settings.ApiBaseUrl.Contains("127.0.0.1"))
        {
            // A fresh LauncherSettings supplies the default URLs. Only ApiBaseUrl is tested, but
            // WebSocketUrl is replaced along with it regardless of its own value, and both are
            // saved together.
            var defaultSettings = new LauncherSettings();
            settings.ApiBaseUrl = defaultSettings.ApiBaseUrl;
            settings.WebSocketUrl = defaultSettings.WebSocketUrl;
            settings.Save();
        }
        
        // Если есть ожидающее обновление - применяем его
        if (!string.IsNullOrEmpty(settings.PendingUpdatePath) && File.Exists(settings.PendingUpdatePath))
        {
            // ApplyPendingUpdateAsync catches its own errors, so execution continues past it after
            // a failure; clearing the path and hash below stops the next start from retrying the
            // same file.
            await ApplyPendingUpdateAsync(settings.PendingUpdatePath, settings.PendingUpdateHash);

            // Удачное обновление завершает процесс; сюда доходим только после ошибки
            settings.PendingUpdatePath = string.Empty;
            settings.PendingUpdateHash = string.Empty;
            settings.Save();
        }

        // Read after the rewrite above, so the services use the corrected address.
        var baseUrl = settings.ApiBaseUrl;

        // Auth wraps this same ApiService instance, so both share one base URL.
        Api = new ApiService(baseUrl);
        Auth = new AuthService(Api);

        // Проверяем и скачиваем актуальный лаунчер с сервера (самообновление).
        var selfInstaller = new SelfInstaller(Api, baseUrl);
        // A false result ends the application here, before any update check or window appears.
        if (!await selfInstaller.CheckAndInstallAsync())
        {
            Shutdown();
            return;
        }

        // Проверяем обновления лаунчера
        await CheckLauncherUpdateAsync();

        // Проверяем авторизацию
        if (Auth.IsAuthenticated())
        {
            // Отправляем событие запуска
            SendLaunchEventAsync();
            
            // Reached only when Auth reports an existing session; otherwise the login window is
            // shown instead.
            ShowMainWindow();
        }
        else
        {
            ShowLoginWindow();
        }
    }

    /// <summary>
    /// Asks AutoUpdater whether a newer launcher exists. A mandatory update opens a blocking dialog
    /// before startup continues, and an optional one is stored under the "PendingUpdate"
    /// application property. Any exception, including network failures, is swallowed so startup
    /// proceeds.
    /// </summary>
    private static async Task CheckLauncherUpdateAsync()
    {
        try
        {
            var log = new LogService("https://launcher.example/api/v1");
            var autoUpdater = new AutoUpdater(Api, log);
            // The same version literal also appears in ReportCrash and SendLaunchEventAsync;
            // changing one without the others makes the update check and the analytics report
            // different versions.
            var updateInfo = await autoUpdater.CheckForUpdateAsync("1.9.10", "WINDOWS");

            // Comparing with true treats both a null result and NeedsUpdate false as no update.
            if (updateInfo?.NeedsUpdate == true)
            {
                if (updateInfo.IsMandatory)
                {
                    await ShowMandatoryUpdateDialogAsync(autoUpdater, updateInfo, log);
                }
                else
                {
                    Current.Properties["PendingUpdate"] = updateInfo;
                }
            }
        }
        catch (Exception)
        {
            // Игнорируем ошибки проверки
        }
    }

    /// <summary>
    /// Builds a borderless, topmost modal window in code. WPF requires WindowStyle.None when
    /// AllowsTransparency is set, and the transparent background lets the Border's rounded corners
    /// show. The window has no close control: the click handler either hands off to
    /// VerifyAndApplyUpdate or shuts the application down on failure.
    /// </summary>
    private static async Task ShowMandatoryUpdateDialogAsync(AutoUpdater updater, LauncherUpdateInfo updateInfo, LogService log)
    {
        var dialog = new Window
        {
            Title = "Обязательное обновление",
            Width = 500,
            Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true
        };

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(32)
        };

        var stackPanel = new StackPanel();

        var title = new TextBlock
        {
            Text = "🔄 Обязательное обновление",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 16)
        };

        // The size in MB divides FileSize by 1024 twice, so 52428800 bytes shows as 50.0 MB.
        var message = new TextBlock
        {
            Text = $"Доступна новая версия лаунчера: {updateInfo.LatestVersion}\n\n" +
                   $"Текущая версия: {updateInfo.CurrentVersion}\n" +
                   $"Размер: {updateInfo.FileSize / 1024.0 / 1024.0:F1} MB\n\n" +
                   $"Это обновление обязательно для продолжения работы.",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(166, 173, 200)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };

        // A ProgressBar's default Maximum is 100, which matches the percent values written into
        // Value below.
        var progressBar = new ProgressBar
        {
            Height = 8,
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed
        };

        var statusText = new TextBlock
        {
            Text = "",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(108, 112, 134)),
            Margin = new Thickness(0, 0, 0, 16),
            Visibility = Visibility.Collapsed
        };

        var updateButton = new Button
        {
            Content = "Обновить сейчас",
            Height = 40,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(45, 122, 45)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };

        updateButton.Click += async (s, e) =>
        {
            // Disabling the button first keeps a second click from starting a parallel download.
            updateButton.IsEnabled = false;
            progressBar.Visibility = Visibility.Visible;
            statusText.Visibility = Visibility.Visible;

            try
            {
                // Dispatcher.Invoke moves each status or progress update onto the dialog's UI
                // thread, whatever thread the updater raises the event on.
                updater.OnStatus += status => dialog.Dispatcher.Invoke(() => statusText.Text = status);
                updater.OnProgress += progress => dialog.Dispatcher.Invoke(() => progressBar.Value = progress);

                // Progress<T> created here captures the UI context, so its callback already runs
                // on that thread, and the Invoke inside it executes directly.
                var progressReport = new Progress<(double Percent, string Speed)>(p =>
                {
                    dialog.Dispatcher.Invoke(() =>
                    {
                        progressBar.Value = p.Percent;
                        statusText.Text = $"⬇️ Скачивание: {p.Percent:F0}% ({p.Speed})";
                    });
                });
                // The returned local path is then checked against FileHash before the update is
                // applied.
                var filePath = await updater.DownloadUpdateAsync(updateInfo.FileUrl, progressReport);

                await updater.VerifyAndApplyUpdate(filePath, updateInfo.FileHash);
            }
            catch (Exception ex)
            {
                log.Error("Ошибка обновления: " + ex.Message);
                MessageBox.Show(
                    $"Не удалось установить обновление:\n{ex.Message}\n\nЛаунчер будет закрыт.",
                    "Ошибка обновления",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Exit code 1 ends the process because the launcher cannot continue without this
                // mandatory update.
                Current.Shutdown(1);
            }
        };

        stackPanel.Children.Add(title);
        stackPanel.Children.Add(message);
        stackPanel.Children.Add(progressBar);
        stackPanel.Children.Add(statusText);
        stackPanel.Children.Add(updateButton);

        border.Child = stackPanel;
        dialog.Content = border;
        // ShowDialog blocks the awaiting OnStartup until the dialog closes or the application
        // shuts down.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Применение отложенного обновления.
    /// </summary>
    private static async Task ApplyPendingUpdateAsync(string updatePath, string expectedHash)
    {
        // Declared outside the try block so the catch can close the window.
        Window? progressWindow = null;
        try
        {
            var log = new LogService("https://launcher.example/api/v1");
            var autoUpdater = new AutoUpdater(Api, log);
            
            // Показываем окно прогресса обновления
            progressWindow = new Window
            {
                Title = "Применение обновления",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };
            
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 46)),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(32)
            };
            
            var stackPanel = new StackPanel();
            
            var title = new TextBlock
            {
                Text = "🔄 Применение обновления",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            
            var statusText = new TextBlock
            {
                Text = "Подготовка...",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(166, 173, 200)),
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            
            stackPanel.Children.Add(title);
            stackPanel.Children.Add(statusText);
            
            border.Child = stackPanel;
            progressWindow.Content = border;
            // Show is non-modal, so the await below runs while the window displays status text.
            progressWindow.Show();
            
            // Подписываемся на статус обновления
            autoUpdater.OnStatus += (msg) => progressWindow.Dispatcher.Invoke(() => statusText.Text = msg);

            // Применяем обновление
            await autoUpdater.VerifyAndApplyUpdate(updatePath, expectedHash);
        }
        catch (Exception ex)
        {
            // Окно прогресса может быть единственным открытым: при ShutdownMode.OnLastWindowClose
            // его закрытие завершило бы приложение, а запуск должен продолжиться
            var shutdownMode = Current.ShutdownMode;
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            progressWindow?.Close();
            // The previous mode is restored right away, so later windows follow the normal
            // shutdown rule.
            Current.ShutdownMode = shutdownMode;
            MessageBox.Show($"Не удалось применить обновление:\n{ex.Message}\n\nЛаунчер запустится в текущей версии.",
                "Ошибка обновления", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Setting Current.MainWindow makes this window the one WPF treats as the main window,
    /// including for the OnMainWindowClose shutdown mode.
    /// </summary>
    public static void ShowMainWindow()
    {
        var mainWindow = new Views.MainWindow();
        mainWindow.DataContext = new MainViewModel(Auth, Api);
        Current.MainWindow = mainWindow;
        mainWindow.Show();
    }

    /// <summary>
    /// Returns at once for a null view model. Otherwise it waits two seconds and runs the view
    /// model's update command only when AutoUpdateLauncher is on; errors are logged, not shown.
    /// </summary>
    private static async Task CheckLauncherUpdateOnStartupAsync(MainViewModel? viewModel)
    {
        if (viewModel == null) return;
        try
        {
            // Ждём загрузку главного окна
            await Task.Delay(2000);
            // Проверяем обновления
            if (viewModel.AutoUpdateLauncher)
            {
                await viewModel.CheckLauncherUpdateCommand.ExecuteAsync(null);
            }
        }
        catch (Exception ex)
        {
            var log = new LogService("https://launcher.example/api/v1");
            log.Error("Ошибка автопроверки обновлений: " + ex.Message);
        }
    }

    public static void ShowLoginWindow()
    {
        // Settings are reloaded on every call, so the login window sees values saved during
        // startup.
        var settings = LauncherSettings.Load();
        var loginWindow = new Views.LoginWindow();
        loginWindow.DataContext = new LoginViewModel(Auth, settings);
        loginWindow.Show();
    }

    /// <summary>
    /// Installs three hooks, and each one logs and calls ReportCrash. Only the dispatcher hook
    /// shows a message, and only it and the task hook can stop the failure; an AppDomain unhandled
    /// exception still ends the process.
    /// </summary>
    private static void SetupCrashHandlers()
    {
        var log = new LogService("https://launcher.example/api/v1");

        // WPF Dispatcher необработанные исключения
        Current.DispatcherUnhandledException += (sender, e) =>
        {
            log.Error($"[CRASH UI] {e.Exception.GetType().Name}: {e.Exception.Message}\n{e.Exception.StackTrace}");
            ReportCrash(e.Exception);
            e.Handled = true; // Не даём приложению упасть полностью
            MessageBox.Show(
                $"Произошла ошибка:\n{e.Exception.Message}\n\nПодробности записаны в лог.",
                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // AppDomain необработанные исключения
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // ExceptionObject may be something other than an Exception; ex is then null, the log
            // line prints empty parts, and ReportCrash returns early.
            var ex = e.ExceptionObject as Exception;
            log.Error($"[CRASH DOMAIN] {ex?.GetType().Name}: {ex?.Message}\n{ex?.StackTrace}");
            ReportCrash(ex);
        };

        // Task необработанные исключения (async без await)
        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            log.Error($"[CRASH TASK] {e.Exception.GetType().Name}: {e.Exception.Message}");
            ReportCrash(e.Exception);
            // Marking the exception observed keeps it from being escalated when the task is
            // finalized.
            e.SetObserved();
        };
    }

    private static void ReportCrash(Exception? ex)
    {
        // Api is still null for crashes that happen before OnStartup creates the services, so
        // nothing is sent then.
        if (ex == null || Api == null) return;
        try
        {
            var analytics = new AnalyticsService(Api);
            // The send task is discarded, so the catch below only covers synchronous failures
            // while the call starts.
            _ = analytics.SendEventAsync(
                eventType: "CRASH",
                launcherVersion: "1.9.10",
                userId: Auth?.CurrentUser?.Id,
                metadata: new Dictionary<string, object>
                {
                    ["type"] = ex.GetType().Name,
                    ["message"] = ex.Message,
                    ["stackTrace"] = ex.StackTrace?.Split('\n').Take(10).ToArray() ?? Array.Empty<string>()
                });
        }
        catch
        {
            // Не роняем приложение если аналитика упала
        }
    }

    /// <summary>
    /// Sends a LAUNCH analytics event; any failure is swallowed so it cannot affect startup.
    /// </summary>
    private static async Task SendLaunchEventAsync()
    {
        try
        {
            var analytics = new AnalyticsService(Api);
            await analytics.SendEventAsync(eventType: "LAUNCH", launcherVersion: "1.9.10", userId: Auth.CurrentUser?.Id, metadata: null);
        }
        catch
        {
            // Не роняем приложение если аналитика не работает
        }
    }
}
