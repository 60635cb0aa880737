using System;
using System.IO;
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Represents a shopfront location on the desktop.
/// One entry per branch/location that this desktop serves.
/// </summary>
public class ShopfrontConfig
{
    /// <summary>Unique identifier — GUID generated on creation.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>Human-readable name shown in the UI, e.g. "Main Street Store".</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Absolute path to the pos folder, e.g. C:\Shop\pos.</summary>
    [JsonPropertyName("folderPath")]
    public string FolderPath { get; set; } = string.Empty;

    /// <summary>Whether this shopfront is currently active and serving data.</summary>
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; } = true;

    /// <summary>Timestamp when this shopfront was added.</summary>
    [JsonPropertyName("dateAdded")]
    public DateTime DateAdded { get; set; } = DateTime.Now;

    /// <summary>
    /// Database password for this shopfront's data.
    /// Empty string means no password required.
    /// </summary>
    [JsonPropertyName("databasePassword")]
    public string? DatabasePassword { get; set; }

    // Computed helpers — not persisted

    /// <summary>True if the configured folder exists.</summary>
    [JsonIgnore]
    public bool IsValid => Directory.Exists(FolderPath);

    /// <summary>Shopfront status text shown on cards.</summary>
    [JsonIgnore]
    public string Status
    {
        get
        {
            // IsValid is false for an empty FolderPath, so an unset path shows "Invalid Path".
            if (!IsValid) return "Invalid Path";
            if (!IsEnabled) return "Disabled";
            return "Active";
        }
    }
}
