/*
 * Backs the servers tab. LoadAsync fills the observable Servers list from GameApiService and picks
 * a selection, and a 30-second timer refreshes each server's online state and player counts in
 * place. Picking or connecting to a server stores its id in LauncherSettings so the next load can
 * restore it. Connecting also hands the server to the ConnectRequested subscriber.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Models;
using GameLauncher.Services;

namespace GameLauncher.ViewModels
{
    public partial class ServersTabViewModel : ObservableObject
    {
        private readonly GameApiService _api;
        private readonly LogService _log;
        private readonly LauncherSettings _settings;
        private System.Timers.Timer? _statusUpdateTimer;

        [ObservableProperty] private GameServer? selectedServer;
        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private string statusMessage = string.Empty;

        public ObservableCollection<GameServer> Servers { get; } = new();

        public event Func<GameServer, Task>? ConnectRequested;
        public event Action<GameServer>? SelectedServerChanged;

        public ServersTabViewModel(GameApiService api, LogService log, LauncherSettings settings)
        {
            _api = api;
            _log = log;
            _settings = settings;

            // Обновляем статус каждые 30 секунд
            _statusUpdateTimer = new System.Timers.Timer(30000);
            // The timer does not wait for the pass, so a slow status pass can overlap the next
            // tick. The tick fires on a thread-pool thread; the pass is handed to the UI thread,
            // where LoadAsync changes the collection.
            _statusUpdateTimer.Elapsed += (s, e) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(UpdateServerStatusAsync);
            _statusUpdateTimer.Start();
        }

        /// <summary>
        /// Runs whenever the generated SelectedServer property changes value and forwards the new
        /// value to SelectedServerChanged subscribers.
        /// </summary>
        partial void OnSelectedServerChanged(GameServer? value) => SelectedServerChanged?.Invoke(value!);

        [RelayCommand]
        public async Task LoadAsync()
        {
            IsLoading = true;
            StatusMessage = "Загрузка серверов...";
            try
            {
                var servers = await _api.GetServersAsync();
                // Clear and Add go on the UI thread; the status pass walks a copy of the list, so
                // a refill between its requests does not break it.
                Servers.Clear();
                foreach (var s in servers) Servers.Add(s);

                // Выбираем последний или первый онлайн
                if (!string.IsNullOrEmpty(_settings.LastServerId))
                {
                    // The order of choice is the saved server, then the first online one, then the
                    // first in the list; with A offline, B online and a saved id no longer
                    // present, B is chosen.
                    SelectedServer = Servers.FirstOrDefault(s => s.Id == _settings.LastServerId)
                                  ?? Servers.FirstOrDefault(s => s.IsOnline)
                                  ?? Servers.FirstOrDefault();
                }
                else
                {
                    SelectedServer = Servers.FirstOrDefault(s => s.IsOnline) ?? Servers.FirstOrDefault();
                }

                // After a load that found servers, the status text is emptied.
                StatusMessage = Servers.Count == 0 ? "Серверы не найдены" : "";
            }
            catch (Exception ex)
            {
                StatusMessage = "Не удалось загрузить серверы";
                _log.Error($"Серверы: {ex.Message}");
            }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Unlike the automatic choice in LoadAsync, an explicit pick is written to settings at
        /// once.
        /// </summary>
        [RelayCommand]
        private void SelectServer(GameServer server)
        {
            SelectedServer = server;
            _settings.LastServerId = server.Id;
            _settings.Save();
        }

        [RelayCommand]
        private async Task ConnectAsync(GameServer server)
        {
            SelectServer(server);
            
            // With no subscriber, the command only selects and saves the server.
            if (ConnectRequested != null)
            {
                await ConnectRequested.Invoke(server);
            }
        }

        private async Task UpdateServerStatusAsync()
        {
            try
            {
                // Servers are queried one after another, so one pass lasts as long as all status
                // requests together.
                foreach (var server in Servers.ToList())
                {
                    try
                    {
                        var status = await _api.GetServerStatusAsync(server.Id);
                        // A null status keeps the previous values; updating the GameServer objects
                        // instead of the collection leaves the current selection in place.
                        if (status != null)
                        {
                            server.IsOnline = status.Online;
                            server.CurrentPlayers = status.Players.Online;
                            server.MaxPlayers = status.Players.Max;
                        }
                    }
                    catch
                    {
                        // Игнорируем ошибки для отдельных серверов
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Ошибка обновления статуса серверов: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops further ticks; nothing in this class restarts the timer afterwards.
        /// </summary>
        public void Dispose()
        {
            _statusUpdateTimer?.Stop();
            _statusUpdateTimer?.Dispose();
        }
    }
}
