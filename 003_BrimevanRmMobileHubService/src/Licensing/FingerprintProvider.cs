/*
 * Builds a machine fingerprint. It reads the registry MachineGuid, falling back to the machine
 * name when the read fails or yields nothing, then trims, lowercases and SHA-256 hashes that value
 * into 64 lowercase hex characters.
 */
using System;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace Brimevan.Rm.MobileHub.Service.Licensing
{
    public static class FingerprintProvider
    {
        public static string GetFingerprint()
        {
            string raw = TryReadMachineGuid() ?? Environment.MachineName;
            // Normalizing first makes case or padding differences in the source value produce the
            // same hash.
            string normalized = raw.Trim().ToLowerInvariant();
            return Sha256Hex(normalized);
        }

        private static string? TryReadMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static string Sha256Hex(string input)
        {
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
