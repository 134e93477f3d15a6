using System.Collections.Generic;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    /// <summary>
    /// The player's profile, activities and linked accounts. Reads return null or an empty list on
    /// failure, as ApiService.GetAsync does; writes let ApiService's exception through, so callers
    /// can show the server's message.
    /// </summary>
    public class ProfileService
    {
        private readonly ApiService _api;
        private readonly LogService _log;

        public ProfileService(ApiService api, LogService log)
        {
            _api = api;
            _log = log;
        }

        public Task<ProfileInfo?> GetProfileAsync() => _api.GetAsync<ProfileInfo>("profile");

        public async Task<List<UserActivity>> GetActivitiesAsync(int limit)
            => await _api.GetAsync<List<UserActivity>>($"profile/activities?limit={limit}") ?? new List<UserActivity>();

        public async Task<ProfileInfo?> UpdateProfileAsync(UpdateProfileRequest request)
        {
            var profile = await _api.PutAsync<ProfileInfo>("profile", request);
            _log.Info($"Профиль обновлён: {request.Username}");
            return profile;
        }

        public async Task ChangePasswordAsync(ChangePasswordRequest request)
        {
            await _api.PostAsync<object>("profile/change-password", request);
            _log.Info("Пароль изменён");
        }

        public async Task<List<LinkedAccount>> GetLinkedAccountsAsync()
            => await _api.GetAsync<List<LinkedAccount>>("profile/linked-accounts") ?? new List<LinkedAccount>();

        public async Task AddLinkedAccountAsync(AddAccountRequest request)
        {
            await _api.PostAsync<LinkedAccount>("profile/linked-accounts", request);
            _log.Info($"Связан аккаунт {request.Email}");
        }
    }
}
