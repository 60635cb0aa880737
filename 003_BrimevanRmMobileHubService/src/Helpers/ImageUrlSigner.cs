using System.Security.Cryptography;
using System.Text;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

// Builds and verifies signed image URLs. Each URL carries a signature: an HMAC-SHA256
// of "{shopfrontId}:{stockId}", keyed by a per-install secret kept beside the application.
// The image handler verifies the signature before serving anything.
public static class ImageUrlSigner
{
    private const string SecretFileName = "image-sign.key";

    // One signing key per install, shared by every shopfront. It is created on first use
    // when no usable key file exists.
    private static readonly string SecretFilePath = Path.Combine(AppContext.BaseDirectory, SecretFileName);
    private static readonly object _lock = new object();
    private static byte[]? _secret;

    public static string Sign(string shopfrontId, int stockId)
    {
        using var hmac = new HMACSHA256(GetSecret());
        byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(BuildPayload(shopfrontId, stockId)));
        // URL-safe Base64 without padding. '+' and '/' become '-' and '_', and the 44-character
        // encoding of the 32-byte MAC becomes 43 characters.
        return Convert.ToBase64String(mac).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    public static bool Verify(string shopfrontId, int stockId, string? signature)
    {
        if (string.IsNullOrEmpty(signature))
            return false;
        // A signature matches only in exactly the unpadded URL-safe form Sign produces.
        string expected = Sign(shopfrontId, stockId);
        // FixedTimeEquals returns false straight away when the lengths differ. Equal-length inputs
        // are compared in time that does not depend on where they differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature));
    }

    private static string BuildPayload(string shopfrontId, int stockId)
    {
        return $"{shopfrontId}:{stockId}";
    }

    // Loaded once and cached, since the handler verifies on every image request.
    private static byte[] GetSecret()
    {
        // Double-checked locking. The unlocked read serves the cached key, and the locked re-check
        // stops two threads from generating different keys.
        if (_secret is not null)
            return _secret;

        lock (_lock)
        {
            if (_secret is not null)
                return _secret;

            if (File.Exists(SecretFilePath))
            {
                try
                {
                    _secret = File.ReadAllBytes(SecretFilePath);
                    // A key file shorter than 32 bytes counts as unusable and is replaced.
                    if (_secret.Length >= 32)
                        return _secret;
                }
                catch (Exception ex)
                {
                    // Unreadable or locked: regenerate rather than failing every image request.
                    Logger.LogError(ex, "Image signing secret could not be read; regenerating.");
                }
            }

            // A new key means every URL signed with an earlier key fails verification.
            _secret = RandomNumberGenerator.GetBytes(32);
            try
            {
                File.WriteAllBytes(SecretFilePath, _secret);
            }
            catch (Exception ex)
            {
                // The in-memory secret serves this process's lifetime; signed URLs just
                // won't survive a restart.
                Logger.LogError(ex, "Image signing secret could not be persisted; using in-memory only.");
            }
            return _secret;
        }
    }
}
