/*
 * Stores JSON-serialized objects as one file per key under a cache folder in the launcher
 * directory. Every operation maps the key through GetCacheFilePath to its file. Save, Load, Clear
 * and ClearAll swallow errors, so a failed read shows up as default and a failed write or delete
 * is silent.
 */
using System;
using System.IO;
using System.Text.Json;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    public class CacheService
    {
        /// <summary>
        /// Static, so every instance shares the same folder.
        /// </summary>
        private static readonly string CacheDir = Path.Combine(LauncherSettings.LauncherDir, "cache");

        public CacheService()
        {
            Directory.CreateDirectory(CacheDir);
        }

        public void Save<T>(string key, T data)
        {
            try
            {
                var filePath = GetCacheFilePath(key);
                var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json);
            }
            catch { }
        }

        public T? Load<T>(string key)
        {
            try
            {
                var filePath = GetCacheFilePath(key);
                if (!File.Exists(filePath))
                    return default;

                var json = File.ReadAllText(filePath);
                // Property names match case-insensitively, so JSON casing need not match the
                // target type.
                return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch
            {
                return default;
            }
        }

        public bool Exists(string key)
        {
            return File.Exists(GetCacheFilePath(key));
        }

        public void Clear(string key)
        {
            try
            {
                var filePath = GetCacheFilePath(key);
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch { }
        }

        public void ClearAll()
        {
            try
            {
                if (Directory.Exists(CacheDir))
                {
                    // Only .json files are removed; one failed delete stops the loop, since the
                    // try covers all of it.
                    foreach (var file in Directory.GetFiles(CacheDir, "*.json"))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch { }
        }

        private static string GetCacheFilePath(string key)
        {
            // Each invalid file-name character becomes "_", so "user/profile" maps to
            // "user_profile.json", and distinct keys can share one file.
            var fileName = string.Join("_", key.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(CacheDir, $"{fileName}.json");
        }
    }
}
