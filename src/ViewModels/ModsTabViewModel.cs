/*
 * Fills a bindable list of mods for a tab, either with the result of a fixed all-mods request or
 * with search results for the current query, and exposes loading and error state alongside it.
 * Both commands follow the same sequence: raise IsLoading, clear ErrorMessage, await the service,
 * replace the list contents, and on an exception set a fixed message and log the exception text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Models;
using GameLauncher.Services;
using System.Collections.ObjectModel;

namespace GameLauncher.ViewModels
{
    public partial class ModsTabViewModel : ObservableObject
    {
        private readonly ModService _mods;
        private readonly LogService _log;

        /// <summary>
        /// The toolkit generates a public IsLoading property from this field that raises change
        /// notifications when set.
        /// </summary>
        [ObservableProperty] private bool isLoading;

        public ObservableCollection<Mod> Mods { get; } = new();

        [ObservableProperty]
        private string searchQuery = string.Empty;

        [ObservableProperty]
        private string errorMessage = string.Empty;

        public ModsTabViewModel(ModService mods, LogService log)
        {
            _mods = mods;
            _log = log;
        }

        [RelayCommand]
        public async Task LoadAsync()
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                // The list is cleared only after this call returns, so if it throws, the
                // previously shown mods stay visible next to the error message.
                var response = await _mods.GetAllModsAsync(1);
                Mods.Clear();
                // A null response or a null Mods collection leaves the list empty instead of
                // throwing.
                if (response?.Mods != null)
                {
                    foreach (var mod in response.Mods)
                        Mods.Add(mod);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Не удалось загрузить моды";
                _log.Error($"Моды: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task SearchAsync()
        {
            // A blank or whitespace-only query falls back to the full load, so clearing the search
            // box restores the unfiltered list; LoadAsync sets and resets IsLoading itself, hence
            // the early return.
            if (string.IsNullOrWhiteSpace(SearchQuery))
            {
                await LoadAsync();
                return;
            }

            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                var results = await _mods.SearchModsAsync(SearchQuery);
                Mods.Clear();
                if (results != null)
                {
                    foreach (var mod in results)
                        Mods.Add(mod);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Не удалось выполнить поиск";
                _log.Error($"Поиск модов: {ex.Message}");
            }
            finally
            {
                // Runs after success and failure alike, so the loading flag never stays set.
                IsLoading = false;
            }
        }
    }
}
