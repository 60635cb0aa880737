using Brimevan.Rm.MobileHub.Service.Licensing;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Protects secrets at rest with the same DPAPI (current user) protection as the licence key.
/// </summary>
public static class SecretProtector
{
    public static string Protect(string plain) => LicenseStore.Protect(plain);

    /// <summary>
    /// False for a value that is not protected data of this user (for example a plain value from
    /// an older settings file); the caller then keeps the raw value.
    /// </summary>
    public static bool TryUnprotect(string protectedValue, out string plaintext)
    {
        try
        {
            plaintext = LicenseStore.Unprotect(protectedValue);
            return true;
        }
        catch (Exception ex) when (ex is FormatException || ex is System.Security.Cryptography.CryptographicException)
        {
            plaintext = "";
            return false;
        }
    }
}
