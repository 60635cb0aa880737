using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Represents a paired mobile device and its authentication configuration.
/// Each device has a unique API key for authentication and can manage one cash drawer.
/// </summary>
public class PairedDeviceConfig
{
    /// <summary>
    /// Unique identifier for the device (GUID)
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Display name of the device (e.g., "My Android Phone")
    /// </summary>
    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Type of device: "Android", "iOS", or "Mobile"
    /// </summary>
    [JsonPropertyName("deviceType")]
    public string DeviceType { get; set; } = "Mobile";

    /// <summary>
    /// Pairing code generated for this device (should be randomized for each pairing)
    /// </summary>
    [JsonPropertyName("pairingCode")]
    public string PairingCode { get; set; } = string.Empty;

    /// <summary>
    /// Shared API key for this device (encrypted at rest, used for HTTP authentication)
    /// </summary>
    [JsonPropertyName("apiKey")]
    [JsonConverter(typeof(EncryptedStringJsonConverter))]
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Whether this device is enabled (can be used to disable without deleting)
    /// </summary>
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Timestamp when pairing occurred
    /// </summary>
    [JsonPropertyName("datePaired")]
    public DateTime DatePaired { get; set; } = DateTime.Now;

    /// <summary>
    /// Last time this device successfully connected to the API
    /// </summary>
    [JsonPropertyName("lastConnected")]
    public DateTime? LastConnected { get; set; }

    /// <summary>
    /// IP address last used by this device (for monitoring)
    /// </summary>
    [JsonPropertyName("ipAddress")]
    public string? IpAddress { get; set; }
    
    /// <summary>
    /// Expiration time for pairing code (codes should expire after short time, e.g., 5 minutes)
    /// </summary>
    [JsonPropertyName("pairingCodeExpiresAt")]
    public DateTime? PairingCodeExpiresAt { get; set; }
    
    /// <summary>
    /// Shopfront ID this device is allowed to access.
    /// </summary>
    [JsonPropertyName("allowedShopfrontId")]
    public string? AllowedShopfrontId { get; set; }
    
    /// <summary>
    /// Shopfront identifier (json: "shopfrontId").
    /// </summary>
    [JsonPropertyName("shopfrontId")]
    public string? ShopfrontId { get; set; }
    
    /// <summary>
    /// Cash drawer assignment for refunds
    /// </summary>
    [JsonPropertyName("cashDrawer")]
    public string CashDrawer { get; set; } = "A";
    
    // ==========================================
    // COMPUTED PROPERTIES (for UI and monitoring)
    // ==========================================
    
    /// <summary>
    /// Human-readable connection status
    /// </summary>
    [JsonIgnore]
    public string Status => IsEnabled ? "Active" : "Disabled";

    /// <summary>
    /// Formatted last connection time (e.g., "Last seen: 1/2/2025 3:45 PM", or "Never connected")
    /// </summary>
    [JsonIgnore]
    public string LastSeenText => LastConnected is { } date
        ? $"Last seen: {date:g}"
        : "Never connected";

    /// <summary>
    /// Whether the pairing code has expired
    /// </summary>
    [JsonIgnore]
    public bool IsPairingCodeExpired => PairingCodeExpiresAt is { } expiry && DateTime.Now > expiry;

    /// <summary>
    /// Time remaining before pairing code expires
    /// </summary>
    [JsonIgnore]
    public TimeSpan? PairingCodeTimeRemaining =>
        PairingCodeExpiresAt is { } expiry && !IsPairingCodeExpired
            ? expiry - DateTime.Now
            : null;

    /// <summary>
    /// Generate a random API key for this device
    /// </summary>
    public void GenerateApiKey()
    {
        // Encodes 16 GUID bytes as URL-safe Base64 with the padding stripped, giving a
        // 22-character key.
        ApiKey = Convert.ToBase64String(
            Guid.NewGuid().ToByteArray()
        ).Replace("/", "_").Replace("+", "-").TrimEnd('=');
    }

    /// <summary>
    /// Generate a random pairing code
    /// </summary>
    public void GeneratePairingCode()
    {
        // 6-digit numeric code
        var chars = "23456789"; // Omit confusing 0, 1
        // Each of the 6 characters is drawn from 8 digits using a cryptographic RNG, giving 8^6 =
        // 262,144 possible codes.
        PairingCode = new string(Enumerable.Range(0, 6)
            .Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)])
            .ToArray());
    }
    
    /// <summary>
    /// Set pairing code expiration (default 5 minutes from now)
    /// </summary>
    public void SetPairingCodeExpiry()
    {
        // Uses local time, matching the DateTime.Now comparison in IsPairingCodeExpired.
        PairingCodeExpiresAt = DateTime.Now.AddMinutes(5);
    }
    
    /// <summary>
    /// Clear expired pairing code
    /// </summary>
    public void ClearPairingCode()
    {
        PairingCode = string.Empty;
        PairingCodeExpiresAt = null;
    }
}
