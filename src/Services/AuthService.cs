/*
 * Keeps the signed-in user for the launcher and persists its tokens between runs. The constructor
 * reads tokens.json from the launcher directory, hands the access token to ApiService and rebuilds
 * the user from the JWT payload. Login stores the returned user and token in the same two places
 * and writes the file, while logout clears all three. CurrentUser and IsAuthenticated read only
 * the in-memory user, so a stored token that yields no profile leaves the launcher signed out.
 */
using GameLauncher.Models;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace GameLauncher.Services
{
    public class AuthService
    {
        private readonly ApiService _api;
        private readonly string _tokenPath;
        private User? _currentUser;

        public User? CurrentUser => _currentUser;

        public AuthService(ApiService api)
        {
            _api = api;
            _tokenPath = Path.Combine(LauncherSettings.LauncherDir, "tokens.json");
            // Runs during construction, so a saved session is restored before any caller can check
            // IsAuthenticated.
            LoadTokens();
        }

        public bool IsAuthenticated() => _currentUser != null;

        public async Task<bool> LoginAsync(string email, string password)
        {
            try
            {
                var request = new LoginRequest { Email = email, Password = password };
                var response = await _api.PostAsync<LoginResponse>("auth/login/launcher", request);
                
                // A null response is a plain failure; exceptions from PostAsync are rethrown
                // unchanged to the caller.
                if (response == null) return false;

                _currentUser = response.User;
                _api.SetToken(response.AccessToken);
                // The user and API token are set before the file is written, so if saving throws,
                // the in-memory session is already active.
                SaveTokens(response.AccessToken, response.RefreshToken);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<bool> RegisterAsync(string email, string username, string password)
        {
            // Регистрация через обычный API
            try
            {
                var request = new RegisterRequest { Email = email, Username = username, Password = password };
                // The returned user is discarded; the result reported is that of the follow-up
                // login with the same credentials.
                await _api.PostAsync<User>("auth/register", request);
                // После успешной регистрации автоматически входим
                return await LoginAsync(email, password);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Logout()
        {
            _currentUser = null;
            _api.ClearToken();
            DeleteTokens();
        }

        private void SaveTokens(string accessToken, string refreshToken)
        {
            Directory.CreateDirectory(LauncherSettings.LauncherDir);
            var data = new { AccessToken = accessToken, RefreshToken = refreshToken };
            // Overwrites any previous file; the property names match TokenData, so LoadTokens can
            // read them back.
            File.WriteAllText(_tokenPath, JsonSerializer.Serialize(data));
        }

        private void LoadTokens()
        {
            if (!File.Exists(_tokenPath)) return;
            // A read or JSON error deletes the file, so the next start begins without a session;
            // UserFromJwt catches its own errors and returns null instead.
            try
            {
                var json = File.ReadAllText(_tokenPath);
                var data = JsonSerializer.Deserialize<TokenData>(json);
                if (data?.AccessToken != null)
                {
                    // The token is given to the API before decoding, so it stays set even when
                    // UserFromJwt returns null for an expired or unreadable token.
                    _api.SetToken(data.AccessToken);
                    _currentUser = UserFromJwt(data.AccessToken);
                }
            }
            catch { DeleteTokens(); }
        }

        private void DeleteTokens()
        {
            if (File.Exists(_tokenPath)) File.Delete(_tokenPath);
        }

        private class TokenData
        {
            public string AccessToken { get; set; } = string.Empty;
            public string RefreshToken { get; set; } = string.Empty;
        }

        /// <summary>
        /// Декодирует payload JWT без сторонних библиотек, чтобы восстановить
        /// профиль пользователя из accessToken при старте лаунчера.
        /// </summary>
        private static User? UserFromJwt(string token)
        {
            try
            {
                var parts = token.Split('.');
                if (parts.Length < 2) return null;

                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Base64url drops padding. A remainder of 2 gets "==", 3 gets "=", and 0 needs
                // none. A remainder of 1 is invalid, so FromBase64String throws and the method
                // returns null. For example, a 22-character payload becomes 24 characters.
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }

                var json = Convert.FromBase64String(payload);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // exp is in Unix seconds; a token without exp is treated as never expiring.
                if (root.TryGetProperty("exp", out var exp) &&
                    DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()) < DateTimeOffset.UtcNow)
                {
                    return null; // Токен истёк
                }

                var user = new User();
                if (root.TryGetProperty("sub", out var sub))
                    user.Id = sub.ValueKind == JsonValueKind.Number ? sub.GetInt64().ToString() : (sub.GetString() ?? "");
                if (root.TryGetProperty("username", out var username))
                    user.Username = username.GetString() ?? "";
                if (root.TryGetProperty("role", out var role))
                    user.Role = role.GetString() ?? "USER";

                // Without a usable sub, the token restores no session.
                return string.IsNullOrEmpty(user.Id) ? null : user;
            }
            catch
            {
                return null; // Битый/чужой формат → просто не восстанавливаем сессию
            }
        }
    }
}
