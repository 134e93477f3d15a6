/*
 * Runs the login and registration screen. The constructor loads saved accounts into a list and, if
 * remember-me is on, fills in the email and password from settings. LoginWithAccount fills the
 * fields from a chosen saved account and then calls LoginAsync. LoginAsync checks the input and
 * calls the auth service to register or log in, depending on IsRegisterMode. On success it saves
 * the remember-me choice, upserts the user into App.Accounts as the active account, and replaces
 * the login window with the main window. Failures are shown through ErrorMessage, with exception
 * text passed through FriendlyError first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Models;
using GameLauncher.Services;
using GameLauncher.Views;

namespace GameLauncher.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        private readonly AuthService _authService;
        private readonly LauncherSettings _settings;

        [ObservableProperty] private string email = string.Empty;
        [ObservableProperty] private string password = string.Empty;
        [ObservableProperty] private string username = string.Empty;
        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private string errorMessage = string.Empty;
        [ObservableProperty] private bool isRegisterMode;

        // Запомнить меня — если включено, при открытии лаунчера поля входа
        // заполняются сохранёнными email и паролем.
        [ObservableProperty] private bool rememberMe;

        /// <summary>Сохранённые аккаунты пользователя; список на экране входа.</summary>
        public ObservableCollection<LauncherAccount> Accounts { get; } = new();
        /// <summary>
        /// This is computed rather than observable, so any code that changes Accounts must raise
        /// its change notice by hand, as RemoveAccount does.
        /// </summary>
        public bool HasAccounts => Accounts.Count > 0;

        public LoginViewModel(AuthService authService, LauncherSettings settings)
        {
            _authService = authService;
            _settings    = settings;

            // Подгружаем сохранённые аккаунты для списка на экране входа.
            foreach (var a in App.Accounts.GetAll())
                Accounts.Add(a);

            // This is assigned before the prefill check below because that check reads the
            // property.
            RememberMe = _settings.RememberMe;
            // Автозаполнение только если включён «Запомнить меня».
            if (RememberMe && !string.IsNullOrEmpty(_settings.SavedEmail))
            {
                Email    = _settings.SavedEmail;
                // A missing saved password becomes empty, which LoginAsync then rejects as an
                // unfilled field.
                Password = _settings.GetSavedPassword() ?? string.Empty;
            }
        }

        [RelayCommand]
        public async Task LoginWithAccount(LauncherAccount? acc)
        {
            if (acc is null) return;

            Email    = acc.Email;
            Password = App.Accounts.GetPassword(acc.Id) ?? string.Empty;
            // Вход из списка аккаунтов — считаем, что пользователь хочет помнить;
            // пароль подтянулся из хранилища компьютера — флаг включаем.
            RememberMe   = true;
            // Register mode is cleared so that LoginAsync takes the login branch rather than
            // registering this account again.
            IsRegisterMode = false;

            // The fields are filled before this check, so the user sees the email already entered
            // and only has to type the password.
            if (string.IsNullOrEmpty(Password))
            {
                // Пароль не сохранён на этом ПК — пользователю нужно ввести его вручную
                ErrorMessage = "Введите пароль для этого аккаунта.";
                return;
            }

            await LoginAsync();
        }

        [RelayCommand]
        public void RemoveAccount(LauncherAccount? acc)
        {
            if (acc is null) return;
            // The account is removed from the persistent store first and then from the on-screen
            // collection bound to the list.
            App.Accounts.Remove(acc.Id);
            Accounts.Remove(acc);
            // A manual notice is needed because HasAccounts is derived from Accounts.Count.
            OnPropertyChanged(nameof(HasAccounts));
        }

        [RelayCommand]
        public async Task LoginAsync()
        {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
        ErrorMessage = "Заполните все поля";
        return;
        }

        // The finally block resets the loading flag on every path from here, including exceptions.
        // The early return above never sets it.
        IsLoading    = true;
        ErrorMessage = string.Empty;

        try
        {
        bool ok = IsRegisterMode
        ? await _authService.RegisterAsync(Email, Username, Password)
        : await _authService.LoginAsync(Email, Password);

                // A false result means the service rejected the request without throwing. Thrown
                // errors go to the catch block instead.
                if (ok)
                {
                    // Сохраняем выбор «Запомнить меня» и учётные данные.
                    _settings.RememberMe = RememberMe;
                    if (RememberMe)
                    {
                        _settings.SavedEmail = Email;
                        _settings.SetSavedPassword(Password);
                    }
                    else
                    {
                        // Пользователь снял галочку — стираем прежде сохранённые данные.
                        _settings.SavedEmail = string.Empty;
                        // Saving an empty string overwrites any password stored earlier.
                        _settings.SetSavedPassword(string.Empty);
                    }
                    // Settings are persisted once, after both the flag and the credentials are
                    // updated.
                    _settings.Save();

                    // Текущий пользователь добавляется в список локальных аккаунтов
                    // и становится активным.
                    var me = _authService.CurrentUser;
                    if (me != null)
                    {
                        // The typed password is stored with the account, which is what lets
                        // LoginWithAccount later read it back through GetPassword.
                        var acc = App.Accounts.Upsert(
                            me.Id,
                            !string.IsNullOrEmpty(me.Email) ? me.Email : Email,
                            me.Username,
                            Password,
                            me.Role,
                            me.AvatarUrl);
                        // Whatever Upsert returns for this id becomes the active account.
                        App.Accounts.ActiveId = acc.Id;
                    }

                    // The login window is looked up before the main window opens, and it is closed
                    // only after ShowMainWindow has run.
                    var loginWnd = Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
                    App.ShowMainWindow();
                    loginWnd?.Close();
                }
                else
                {
                    ErrorMessage = IsRegisterMode
                        ? "Ошибка регистрации. Возможно пользователь уже существует."
                        : "Неверный email или пароль.";
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = FriendlyError(ex.Message, IsRegisterMode);
            }
            finally
            {
                IsLoading = false;
            }
        }

        // Переводит технические сообщения об ошибках в понятные пользователю.
        private static string FriendlyError(string? raw, bool isRegister)
        {
            // A null message becomes empty and is lowercased with the invariant culture, so every
            // substring check below ignores case.
            var lower = (raw ?? string.Empty).ToLowerInvariant();
            // The checks run in order and the first match wins. For example, "Connection timed
            // out" contains "connection", so it gets the no-connection text rather than the
            // timeout text.
            if (lower.Contains("не удалось подключиться") ||
                lower.Contains("connection") ||
                lower.Contains("connect") ||
                lower.Contains("no such host") ||
                lower.Contains("name or service") ||
                lower.Contains("target machine actively refused") ||
                lower.Contains("unreachable"))
                return "Нет связи с сервером. Проверьте подключение к интернету.";
            if (lower.Contains("время ожидания") ||
                lower.Contains("timeout") ||
                lower.Contains("timed out") ||
                lower.Contains("canceled") ||
                lower.Contains("cancelled"))
                return "Сервер не отвечает. Попробуйте позже.";
            // A plain "password" match is enough here, so any message that mentions a password
            // maps to wrong credentials.
            if (lower.Contains("invalid credentials") ||
                lower.Contains("unauthorized") ||
                lower.Contains("401") ||
                lower.Contains("неверн") ||
                lower.Contains("password") || lower.Contains("credential"))
                return "Неверный email или пароль.";
            if (lower.Contains("already exists") ||
                lower.Contains("conflict") ||
                lower.Contains("409") ||
                lower.Contains("уже сущест") ||
                lower.Contains("duplicate"))
                return "Пользователь с таким email или именем уже существует.";
            // Status codes are matched as bare substrings, so a message such as "error 4001" also
            // counts as a 400.
            if (lower.Contains("400") || lower.Contains("bad request") || lower.Contains("validation"))
                return isRegister
                    ? "Проверьте правильность заполнения полей."
                    : "Проверьте правильность введённых данных.";
            if (lower.Contains("500") || lower.Contains("502") || lower.Contains("503") ||
                lower.Contains("internal server") || lower.Contains("ошибка сервера"))
                return "Ошибка сервера. Попробуйте позже.";
            // The fallback wording depends on whether the user was registering or logging in.
            return isRegister
                ? "Не удалось зарегистрироваться. Попробуйте ещё раз."
                : "Не удалось войти. Попробуйте ещё раз.";
        }
    }
}
