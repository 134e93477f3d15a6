/*
 * Keeps the launcher's saved accounts and the active account id in a JSON file under the launcher
 * directory. The file is loaded once in the constructor and rewritten in full after every change.
 * Reads work on the in-memory StoreData, while Upsert, Touch, Remove and the ActiveId setter each
 * change it and then call Save. Passwords are stored only as the output of
 * CredentialService.Protect and are turned back through Unprotect on request. GameDirFor maps an
 * account id to its own game instance folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    /// <summary>
    /// Локальное хранилище аккаунтов (email + пароль-в-DPAPI + role).
    /// </summary>
    public class AccountStore
    {
        private static string FilePath => Path.Combine(LauncherSettings.LauncherDir, "accounts.json");

        private class StoreData
        {
            public string ActiveId { get; set; } = string.Empty;
            public List<LauncherAccount> Accounts { get; set; } = new();
        }

        private StoreData _data = new();

        public AccountStore() => Load();

        /// <summary>
        /// A missing file keeps the empty store, and unreadable or malformed JSON or a literal null
        /// also resets to an empty store instead of throwing.
        /// </summary>
        private void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    _data = JsonSerializer.Deserialize<StoreData>(json) ?? new StoreData();
                }
            }
            catch { _data = new StoreData(); }
        }

        /// <summary>
        /// Write errors are swallowed, so after a failed save the data in memory and the file on
        /// disk differ until the next successful Save.
        /// </summary>
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(LauncherSettings.LauncherDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_data,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Returns a new list sorted most recently used first; callers may reorder it freely, but
        /// its items are the stored account objects themselves.
        /// </summary>
        public List<LauncherAccount> GetAll() => new(_data.Accounts.OrderByDescending(a => a.LastUsedAt));
        public LauncherAccount? Get(string id) => _data.Accounts.FirstOrDefault(a => a.Id == id);
        public LauncherAccount? GetByEmail(string email) => _data.Accounts
            .FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

        public string ActiveId
        {
            get => _data.ActiveId;
            // Saves at once without checking the id against stored accounts, so Active returns
            // null for an unknown id.
            set { _data.ActiveId = value; Save(); }
        }

        public LauncherAccount? Active => !string.IsNullOrEmpty(_data.ActiveId) ? Get(_data.ActiveId) : null;

        public LauncherAccount Upsert(string id, string email, string username, string plainPassword, string role, string avatarUrl)
        {
            // Matching by id first and then by email (ignoring case) means a sign-in that brings a
            // new id for a known email updates that entry and overwrites its Id instead of adding
            // a duplicate.
            var existing = Get(id) ?? GetByEmail(email);
            if (existing == null)
            {
                existing = new LauncherAccount { Id = id };
                _data.Accounts.Add(existing);
            }
            existing.Id = id;
            existing.Email = email;
            existing.Username = username;
            // An empty password keeps the previously stored one, so refreshing a profile without a
            // password keeps the saved credential; likewise a null avatarUrl keeps the old avatar.
            if (!string.IsNullOrEmpty(plainPassword))
                existing.EncryptedPassword = CredentialService.Protect(plainPassword);
            existing.Role = role;
            if (avatarUrl != null) existing.AvatarUrl = avatarUrl;
            existing.LastUsedAt = DateTime.Now;
            Save();
            return existing;
        }

        public void Touch(string id)
        {
            var a = Get(id);
            if (a != null) { a.LastUsedAt = DateTime.Now; Save(); }
        }

        public void Remove(string id)
        {
            _data.Accounts.RemoveAll(a => a.Id == id);
            // Clearing ActiveId together with the account keeps a removed account's id out of the
            // saved file.
            if (_data.ActiveId == id) _data.ActiveId = string.Empty;
            Save();
        }

        public string GetPassword(string id) => CredentialService.Unprotect(Get(id)?.EncryptedPassword ?? "");

        public static string GameDirFor(string accountId)
        {
            // Every character that is not a letter or digit becomes an underscore and a null id
            // becomes "default", so "ab-12.c" maps to the folder instances/ab_12_c.
            var safe = new string((accountId ?? "default").Select(c =>
                char.IsLetterOrDigit(c) ? c : '_').ToArray());
            return Path.Combine(LauncherSettings.GameDataDir, "instances", safe);
        }
    }
}
