/*
 * Modal dialog that collects an email, a password and an optional nickname. Add validates the
 * input and sets DialogResult to true; the caller checks ShowDialog's result and then reads the
 * trimmed values through the properties.
 */
using System.Windows;
using System.Windows.Input;

namespace GameLauncher.Views;

/// <summary>
/// Диалог добавления email-аккаунта в мультиаккаунт.
/// </summary>
public partial class AddAccountDialog : Window
{
    /// <summary>
    /// Trimmed on every read; the password is returned unchanged.
    /// </summary>
    public string Email => EmailInput.Text.Trim();
    public string Password => PasswordInput.Password;
    /// <summary>
    /// Blank or whitespace-only input yields null rather than an empty nickname.
    /// </summary>
    public string? Nickname => string.IsNullOrWhiteSpace(NicknameInput.Text) ? null : NicknameInput.Text.Trim();

    public AddAccountDialog()
    {
        InitializeComponent();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only for the left button, because WPF throws if that button is not
        // pressed.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only email or password is rejected and the dialog stays open.
        if (string.IsNullOrWhiteSpace(EmailInput.Text))
        {
            MessageBox.Show("Введите email", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(PasswordInput.Password))
        {
            MessageBox.Show("Введите пароль", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // True becomes ShowDialog's return value, telling the caller to read the entered values.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
