using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    public class ModService
    {
        private readonly ApiService _api;

        public ModService(ApiService api)
        {
            _api = api;
        }

        public Task<ModsResponse?> GetAllModsAsync(int page) => _api.GetAsync<ModsResponse>($"mods?page={page}");

        public Task<List<Mod>?> SearchModsAsync(string query)
            => _api.GetAsync<List<Mod>>($"mods/search?q={Uri.EscapeDataString(query)}");
    }
}
