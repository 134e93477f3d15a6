using System;
using System.Windows;
using GameLauncher.Services;
using GameLauncher.ViewModels;

namespace GameLauncher.Views
{
    public partial class MainWindow : Window
    {
        // Вкладка модов работает со своей view model, не с MainViewModel
        private readonly ModsTabViewModel _modsViewModel =
            new(new ModService(App.Api), new LogService("https://launcher.example/api/v1"));
        private bool _modsLoaded;

        public MainWindow()
        {
            InitializeComponent();
            ModsTabView.DataContext = _modsViewModel;
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Load the mods list once
            if (_modsLoaded) return;
            _modsLoaded = true;
            _modsViewModel.LoadCommand.Execute(null);
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            if (DataContext is MainViewModel vm) _ = vm.DisconnectWebSocketAsync();
        }
    }
}
