/*
 * Copies the view model's log text to the clipboard on request and reports success or failure in a
 * message box.
 */
using System.Windows;
using System.Windows.Controls;
using System;

namespace GameLauncher.Views.Tabs
{
    public partial class LogsTab : UserControl
    {
        public LogsTab()
        {
            InitializeComponent();
        }
        
        private void CopyLogsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing happens, not even a message, unless the DataContext is a MainViewModel.
                if (this.DataContext is ViewModels.MainViewModel vm)
                {
                    // Any exception from the clipboard call skips the success box and shows the
                    // error box instead.
                    Clipboard.SetText(vm.LogsText);
                    MessageBox.Show("Логи скопированы в буфер обмена!", "Успешно", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка копирования: {ex.Message}", "Ошибка", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
