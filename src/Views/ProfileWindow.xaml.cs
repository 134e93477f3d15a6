/*
 * Shows and edits the signed-in user's profile in a two-tab window. Once the window has loaded,
 * LoadProfileAsync fetches the profile through ProfileService and fills both the read-only labels
 * and the edit fields, while SetActiveTab switches between the profile and security panels.
 * SaveProfile_Click and ChangePassword_Click check their inputs locally, send a request through
 * the same service and report the outcome through ShowStatus, whose banner hides itself after five
 * seconds. All three flows share _currentProfile and the status banner, and each handler catches
 * its own exceptions and turns them into a status message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using GameLauncher.Services;
using GameLauncher.Models;

namespace GameLauncher.Views
{
    public partial class ProfileWindow : Window
    {
        private readonly ProfileService _profileService;
        private readonly LogService _log;
        /// <summary>
        /// Last profile returned by the server; set by the load, replaced after a successful save,
        /// and null until one has been received.
        /// </summary>
        private ProfileInfo? _currentProfile;
        /// <summary>
        /// Tab button currently painted as selected; SetActiveTab repaints it with the idle colours
        /// before highlighting the new one.
        /// </summary>
        private System.Windows.Controls.Button? _activeTab;
        /// <summary>
        /// The auto-hide timer of the message shown last; a new message stops it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _statusTimer;

        public ProfileWindow()
        {
            InitializeComponent();
            
            // Инициализация сервисов
            _log = new LogService("https://launcher.example/api/v1");
            // The profile service uses the shared App.Api client and reports through this window's
            // own logger.
            _profileService = new ProfileService(App.Api, _log);
            
            // Устанавливаем активной первую вкладку
            _activeTab = ProfileTab;
            
            // Loading waits for Loaded so that the named controls exist and the window is on
            // screen before the first request.
            Loaded += ProfileWindow_Loaded;
        }

        /// <summary>
        /// Declared async void because it is an event handler; LoadProfileAsync catches its own
        /// exceptions, so none escape from here.
        /// </summary>
        private async void ProfileWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Показываем вкладку профиля после загрузки
            SetActiveTab(ProfileTab, "Profile");
            
            await LoadProfileAsync();
        }

        private async Task LoadProfileAsync()
        {
            try
            {
                // The loading banner is set directly rather than through ShowStatus, so no
                // auto-hide timer runs and it stays until the load finishes one way or the other.
                StatusMessage.Text = "Загрузка профиля...";
                StatusBorder.Background = new SolidColorBrush(Color.FromRgb(137, 180, 250));
                StatusBorder.Visibility = Visibility.Visible;
                
                _currentProfile = await _profileService.GetProfileAsync();
                
                if (_currentProfile != null)
                {
                    UsernameText.Text = _currentProfile.Username;
                    EmailText.Text = _currentProfile.Email;
                    // The edit fields start from the same values, so saving without changes sends
                    // the current username and email back.
                    UsernameInput.Text = _currentProfile.Username;
                    EmailInput.Text = _currentProfile.Email;
                    
                    // Генерация аватара из первых букв
                    AvatarInitials.Text = GetInitials(_currentProfile.Username);
                    
                    // Установка роли
                    RoleText.Text = GetRoleText(_currentProfile.Role);
                    RoleText.Foreground = GetRoleBrush(_currentProfile.Role);
                    
                    // Only a successful load hides the banner; the null and exception paths
                    // replace it with an error that hides itself.
                    StatusBorder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ShowStatus("⚠️ Не удалось загрузить профиль", false);
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"❌ Ошибка загрузки профиля: {ex.Message}", false);
            }
        }
        
        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button)
            {
                // A button without a Tag yields an empty string, which highlights the button but
                // matches no case in SetActiveTab, leaving both panels hidden.
                string tag = button.Tag?.ToString() ?? "";
                SetActiveTab(button, tag);
            }
        }
        
        /// <summary>
        /// Hides both panels first, so afterwards exactly one is visible for the tags Profile and
        /// Security, and none for any other tag.
        /// </summary>
        private void SetActiveTab(System.Windows.Controls.Button button, string tag)
        {
            // Скрываем все контенты
            ProfileContent.Visibility = Visibility.Collapsed;
            SecurityContent.Visibility = Visibility.Collapsed;
            
            // Сбрасываем стили кнопок
            if (_activeTab != null)
            {
                // The earlier button goes back to the idle colours; on the first call from Loaded
                // this is ProfileTab itself, which is then repainted as active below.
                _activeTab.Background = new SolidColorBrush(Color.FromRgb(49, 50, 68));
                _activeTab.Foreground = new SolidColorBrush(Color.FromRgb(166, 173, 200));
            }
            
            // Устанавливаем активную кнопку
            _activeTab = button;
            // The active tab gets a diagonal green gradient from the top-left to the bottom-right
            // corner, with white text.
            button.Background = new LinearGradientBrush(
                Color.FromRgb(45, 122, 45),
                Color.FromRgb(61, 154, 61),
                new Point(0, 0),
                new Point(1, 1)
            );
            button.Foreground = Brushes.White;
            
            // Показываем соответствующий контент
            switch (tag)
            {
                case "Profile":
                    ProfileContent.Visibility = Visibility.Visible;
                    break;
                case "Security":
                    SecurityContent.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Async void click handler; the try covers the awaited request, so a failed save shows its
        /// exception message instead of escaping.
        /// </summary>
        private async void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string username = UsernameInput.Text.Trim();
                string email = EmailInput.Text.Trim();

                // Checked after trimming, so a field holding only spaces counts as empty and
                // nothing is sent.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email))
                {
                    ShowStatus("Заполните все поля", false);
                    return;
                }

                // Создаем объект для обновления
                var updateRequest = new UpdateProfileRequest
                {
                    Username = username,
                    Email = email
                };

                // Отправляем обновление
                var updatedProfile = await _profileService.UpdateProfileAsync(updateRequest);
                
                // A null result leaves the labels and the status untouched; on success the labels
                // and avatar initials follow the values the server returned, not the typed ones,
                // and the role text stays as loaded.
                if (updatedProfile != null)
                {
                    _currentProfile = updatedProfile;
                    UsernameText.Text = updatedProfile.Username;
                    EmailText.Text = updatedProfile.Email;
                    AvatarInitials.Text = GetInitials(updatedProfile.Username);
                    ShowStatus("✅ Профиль успешно обновлен!", true);
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"❌ Ошибка: {ex.Message}", false);
            }
        }

        private async void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // PasswordBox.Password returns the entered text, or an empty string when the box
                // is empty.
                string currentPassword = CurrentPasswordInput.Password;
                string newPassword = NewPasswordInput.Password;
                string confirmPassword = ConfirmPasswordInput.Password;

                // Валидация
                if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(newPassword))
                {
                    ShowStatus("Заполните все поля", false);
                    return;
                }

                // Exact, case-sensitive comparison; because the new password is already known to
                // be non-empty, an empty confirmation fails here.
                if (newPassword != confirmPassword)
                {
                    ShowStatus("Пароли не совпадают", false);
                    return;
                }

                // Length counts UTF-16 characters: "abc12" (5) is rejected and "abc123" (6)
                // passes.
                if (newPassword.Length < 6)
                {
                    ShowStatus("Пароль должен быть не менее 6 символов", false);
                    return;
                }

                // Создаем запрос
                var request = new ChangePasswordRequest
                {
                    CurrentPassword = currentPassword,
                    NewPassword = newPassword
                };

                // If this call throws, the fields are not cleared and the exception message goes
                // to the banner, so the user can correct the input and retry.
                await _profileService.ChangePasswordAsync(request);
                
                // Очищаем поля после успешного изменения
                CurrentPasswordInput.Clear();
                NewPasswordInput.Clear();
                ConfirmPasswordInput.Clear();
                
                ShowStatus("✅ Пароль успешно изменен!", true);
            }
            catch (Exception ex)
            {
                ShowStatus($"❌ {ex.Message}", false);
            }
        }

        /// <summary>
        /// Green for success, pink for failure. Each call stops the previous 5-second timer and
        /// starts its own, so a newer message stays its full 5 seconds.
        /// </summary>
        private void ShowStatus(string message, bool isSuccess)
        {
            StatusMessage.Text = message;
            StatusBorder.Background = new SolidColorBrush(
                isSuccess ? 
                Color.FromRgb(166, 227, 161) : 
                Color.FromRgb(243, 139, 168)
            );
            StatusBorder.Visibility = Visibility.Visible;
            
            // Автоматически скрываем через 5 секунд
            _statusTimer?.Stop();
            // The Tick lambda captures the local copy, so each handler stops its own timer even
            // after _statusTimer points at a newer one.
            var timer = _statusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            timer.Tick += (s, e) =>
            {
                StatusBorder.Visibility = Visibility.Collapsed;
                // Stopping inside Tick makes each timer fire only once.
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Takes the first letter of each of the first two space-separated words, otherwise the
        /// first two characters: "john doe" gives "JD", "  ann   lee " gives "AL" because empty
        /// entries are dropped, "alex" gives "AL" and "a" gives "A".
        /// </summary>
        private string GetInitials(string name)
        {
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                return $"{parts[0][0]}{parts[1][0]}".ToUpper();
            }
            return name.Length >= 2 ? name.Substring(0, 2).ToUpper() : name[0].ToString().ToUpper();
        }
        
        /// <summary>
        /// Exact, case-sensitive match; any other value, including null or a lowercase "admin",
        /// falls through to the plain user label.
        /// </summary>
        private string GetRoleText(string role)
        {
            return role switch
            {
                "ADMIN" => "👑 Администратор",
                "MODERATOR" => "🛡️ Модератор",
                _ => "Пользователь"
            };
        }
        
        /// <summary>
        /// Uses the same keys as GetRoleText, so label and colour always agree; each call creates a
        /// new brush.
        /// </summary>
        private Brush GetRoleBrush(string role)
        {
            return role switch
            {
                "ADMIN" => new SolidColorBrush(Color.FromRgb(249, 226, 175)), // Желтый для админа
                "MODERATOR" => new SolidColorBrush(Color.FromRgb(137, 180, 250)), // Синий для модера
                _ => new SolidColorBrush(Color.FromRgb(166, 227, 161)) // Зеленый для пользователя
            };
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the left button starts a drag, since DragMove requires the left mouse button to
            // be down.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
