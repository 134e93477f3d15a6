using System.ComponentModel;
using System.Windows;
using GameLauncher.ViewModels;

namespace GameLauncher.Views
{
    public partial class LoginWindow : Window
    {
        private LoginViewModel? _vm;
        // True while code writes PasswordBox, so PasswordChanged does not write back
        private bool _syncingPassword;

        public LoginWindow()
        {
            InitializeComponent();
            // App sets DataContext after construction
            DataContextChanged += LoginWindow_DataContextChanged;
        }

        private void LoginWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = DataContext as LoginViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += Vm_PropertyChanged;
                PushPasswordToBox();
            }
        }

        // View model -> PasswordBox (Remember Me restore, saved account picked)
        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LoginViewModel.Password)) PushPasswordToBox();
        }

        private void PushPasswordToBox()
        {
            var password = _vm?.Password ?? string.Empty;
            if (PasswordInput.Password == password) return;
            _syncingPassword = true;
            PasswordInput.Password = password;
            _syncingPassword = false;
        }

        // PasswordBox -> view model
        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingPassword || _vm == null) return;
            _vm.Password = PasswordInput.Password;
        }
    }
}
