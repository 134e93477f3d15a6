/*
 * Encrypts and decrypts strings with Windows DPAPI for the current user, carrying the encrypted
 * bytes as Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GameLauncher.Services;

/// Защитное хранение пароля через DPAPI (привязка к Windows-пользователю).
public static class CredentialService
{
    /// <summary>
    /// Empty or null input gives an empty string rather than an encrypted value.
    /// </summary>
    public static string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        var data = Encoding.UTF8.GetBytes(plainText);
        var protectedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    /// <summary>
    /// Bad Base64 or any decryption failure, such as data protected by another user, returns null,
    /// as does empty input.
    /// </summary>
    public static string? Unprotect(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText)) return null;
        try
        {
            var data = Convert.FromBase64String(encryptedText);
            var unprotected = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotected);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Проверка — защищена ли строка через DPAPI.</summary>
    public static bool IsProtected(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        try
        {
            ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return true;
        }
        catch { return false; }
    }
}
