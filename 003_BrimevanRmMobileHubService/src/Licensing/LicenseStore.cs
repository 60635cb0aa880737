/*
 * Reads and writes a LicenseConfig as indented UTF-8 JSON in license.json under a given folder.
 * Static helpers encrypt and decrypt a string with Windows DPAPI for the current user and carry
 * the result as Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Licensing;

/// <summary>
/// Persists license-server configuration locally. The auth token is stored
/// DPAPI-encrypted (CurrentUser scope) so it never sits on disk in plain form.
/// </summary>
public sealed class LicenseStore
{
    private readonly string _configPath;

    public LicenseStore(string rootPath)
    {
        // Creating the folder up front lets Save write without checking; CreateDirectory does
        // nothing if the folder already exists.
        Directory.CreateDirectory(rootPath);
        _configPath = Path.Combine(rootPath, "license.json");
    }

    public bool Exists() => File.Exists(_configPath);

    public LicenseConfig? Load()
    {
        if (!File.Exists(_configPath)) return null;
        try
        {
            var json = File.ReadAllText(_configPath, Encoding.UTF8);
            return JsonSerializer.Deserialize<LicenseConfig>(json);
        }
        catch
        {
            // Unreadable or malformed JSON is treated the same as a missing file.
            return null;
        }
    }

    public void Save(LicenseConfig cfg)
    {
        var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
        // Replaces the whole file with the serialized config.
        File.WriteAllText(_configPath, json, Encoding.UTF8);
    }

    /// <summary>Protect a token at rest for the current Windows user.</summary>
    public static string Protect(string plain)
    {
        // Empty input maps to empty output without calling DPAPI; Unprotect mirrors this.
        if (string.IsNullOrEmpty(plain)) return "";
        var bytes = Encoding.UTF8.GetBytes(plain);
        // CurrentUser scope ties the ciphertext to this Windows account, so Unprotect fails with
        // an exception under another account.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return "";
        // Text that is not valid Base64 throws here before decryption is tried.
        var protectedBytes = Convert.FromBase64String(base64);
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }
}
