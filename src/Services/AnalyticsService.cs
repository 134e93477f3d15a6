/*
 * Sends usage events to the backend's analytics/events endpoint through ApiService and keeps every
 * failure from reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GameLauncher.Services;

namespace GameLauncher.Services
{
    public class AnalyticsService
    {
        private readonly ApiService _api;

        public AnalyticsService(ApiService api)
        {
            _api = api;
        }

        public async Task SendEventAsync(string eventType, string launcherVersion, string? userId = null, 
            string? osPlatform = null, Dictionary<string, object>? metadata = null)
        {
            try
            {
                // Property names go out exactly as written here, because PostAsync serializes the
                // body with default options; a missing osPlatform is filled in from the running
                // system.
                var eventData = new
                {
                    eventType,
                    launcherVersion,
                    userId,
                    osPlatform = osPlatform ?? GetOsPlatform(),
                    metadata
                };

                await _api.PostAsync<object>("analytics/events", eventData);
            }
            catch
            {
                // Игнорируем ошибки аналитики, чтобы не мешать работе лаунчера
            }
        }

        /// <summary>
        /// Any system that is neither Windows nor macOS is reported as LINUX.
        /// </summary>
        private static string GetOsPlatform()
        {
            if (OperatingSystem.IsWindows()) return "WINDOWS";
            if (OperatingSystem.IsMacOS()) return "MACOS";
            return "LINUX";
        }
    }
}
