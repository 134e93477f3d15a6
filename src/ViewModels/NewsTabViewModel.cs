/*
 * Loads news items from the game API into a bindable list, exposing a loading flag and an error
 * message. One command clears the error, fetches, replaces the list, and on an exception sets a
 * fixed message and logs the exception text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Models;
using GameLauncher.Services;
using System.Collections.ObjectModel;

namespace GameLauncher.ViewModels
{
    public partial class NewsTabViewModel : ObservableObject
    {
        private readonly GameApiService _api;
        private readonly LogService _log;

        [ObservableProperty] private bool isLoading;

        public ObservableCollection<NewsItem> News { get; } = new();

        [ObservableProperty]
        private string errorMessage = string.Empty;

        public NewsTabViewModel(GameApiService api, LogService log)
        {
            _api = api;
            _log = log;
        }

        [RelayCommand]
        public async Task LoadAsync()
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                var news = await _api.GetNewsAsync();
                // Clearing happens only after the fetch succeeds, so a failed request keeps the
                // earlier items.
                News.Clear();
                foreach (var item in news)
                    News.Add(item);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Не удалось загрузить новости";
                _log.Error($"Новости: {ex.Message}");
            }
            finally
            {
                // Resets the flag whether the fetch succeeded or threw.
                IsLoading = false;
            }
        }
    }
}
