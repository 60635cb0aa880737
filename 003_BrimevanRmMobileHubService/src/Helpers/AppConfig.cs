using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Persistent application configuration for API server, UI settings, and paired devices
/// </summary>
public class AppConfig
{
    private const int DefaultPort = 5000;
    private const int MinPort = 1;
    private const int MaxPort = 65535;
    private const int DefaultSplitterDistance = 200;
    
    /// <summary>
    /// The file sits beside the executable, so saving needs write access to the install folder.
    /// </summary>
    private static readonly string ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
    /// <summary>
    /// The lazy singleton below has no lock; two threads calling Instance at the same moment can
    /// each Load their own copy.
    /// </summary>
    private static AppConfig? _instance;
    private int _port = DefaultPort;
    
    // ==========================================
    // API SERVER SETTINGS
    // ==========================================
    
    /// <summary>
    /// API server port number (valid range: 1-65535, default: 5000)
    /// </summary>
    [JsonPropertyName("port")]
    public int Port 
    { 
        get => _port;
        // Out-of-range values, including from JSON, silently fall back to 5000; for example 70000
        // becomes 5000.
        set => _port = IsValidPort(value) ? value : DefaultPort;
    }
    
    // ==========================================
    // NOTIFICATION SETTINGS
    // ==========================================
    
    /// <summary>
    /// Minimize application to system tray on minimize
    /// </summary>
    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; }

    [JsonPropertyName("hasCompletedFirstRun")]
    public bool HasCompletedFirstRun { get; set; }

    [JsonPropertyName("formMaximized")]
    public bool FormMaximized { get; set; }

    /// <summary>
    /// Show visual notifications when tasks complete
    /// </summary>
    [JsonPropertyName("showNotifications")]
    public bool ShowNotifications { get; set; } = true;
    
    /// <summary>
    /// Play sound when tasks complete
    /// </summary>
    [JsonPropertyName("playSoundOnComplete")]
    public bool PlaySoundOnComplete { get; set; } = true;
    
    /// <summary>
    /// Auto-start API server when application launches
    /// </summary>
    [JsonPropertyName("autoStartServer")]
    public bool AutoStartServer { get; set; } = true;
    
    // ==========================================
    // STARTUP SETTINGS
    // ==========================================
    
    /// <summary>
    /// Start application automatically when Windows starts
    /// </summary>
    [JsonPropertyName("autoStartWithWindows")]
    public bool AutoStartWithWindows { get; set; } = true;
    
    // ==========================================
    // UI LAYOUT SETTINGS
    // ==========================================
    
    /// <summary>
    /// Splitter panel distance (header sidebar width in pixels)
    /// </summary>
    [JsonPropertyName("splitterDistance")]
    public int SplitterDistance { get; set; } = DefaultSplitterDistance;
    
    /// <summary>
    /// Splitter distance for shopfronts panel (pixels)
    /// </summary>
    [JsonPropertyName("shopfrontsSplitterDistance")]
    public int ShopfrontsSplitterDistance { get; set; } = 250;
    
    // ==========================================
    // SHOPFRONTS (PER-LOCATION) SETTINGS
    // ==========================================
    
    /// <summary>
    /// List of configured shopfronts (branch locations with their POS data paths)
    /// </summary>
    [JsonPropertyName("shopfronts")]
    public List<ShopfrontConfig> Shopfronts { get; set; } = new();
    
    // ==========================================
    // PAIRED DEVICES SETTINGS
    // ==========================================
    
    /// <summary>
    /// List of paired mobile devices and their authentication details
    /// </summary>
    [JsonPropertyName("pairedDevices")]
    public List<PairedDeviceConfig> PairedDevices { get; set; } = new();

    // ==========================================
    // WINDOW/FORM SETTINGS
    // ==========================================

    [JsonPropertyName("formWidth")]
    public int FormWidth { get; set; } = 1200;

    [JsonPropertyName("formHeight")]
    public int FormHeight { get; set; } = 800;

    /// <summary>
    /// -1 for FormLeft and FormTop marks a position that has never been saved.
    /// </summary>
    [JsonPropertyName("formLeft")]
    public int FormLeft { get; set; } = -1;

    [JsonPropertyName("formTop")]
    public int FormTop { get; set; } = -1;

    // ==========================================
    // THEME / APPEARANCE
    // ==========================================

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "Light";

    [JsonPropertyName("flashPattern")]
    public string FlashPattern { get; set; } = "Pulse";

    [JsonPropertyName("flashInterval")]
    public int FlashInterval { get; set; } = 400;

    [JsonPropertyName("showGlow")]
    public bool ShowGlow { get; set; } = true;

    [JsonPropertyName("showTaskCount")]
    public bool ShowTaskCount { get; set; } = true;

    [JsonPropertyName("autoScrollLog")]
    public bool AutoScrollLog { get; set; } = true;

    [JsonPropertyName("showLineNumbers")]
    public bool ShowLineNumbers { get; set; } = false;

    [JsonPropertyName("indicatorSize")]
    public int IndicatorSize { get; set; } = 24;

    /// <summary>
    /// An empty color string means no custom color has been chosen.
    /// </summary>
    [JsonPropertyName("activeColor")]
    public string ActiveColor { get; set; } = "";

    [JsonPropertyName("inactiveColor")]
    public string InactiveColor { get; set; } = "";

    [JsonPropertyName("showBorder")]
    public bool ShowBorder { get; set; } = true;

    // ==========================================
    // KEYGEN LICENSING SETTINGS
    // ==========================================

    [JsonPropertyName("keygenAccount")]
    public string KeygenAccount { get; set; } = "YOUR_KEYGEN_ACCOUNT";

    [JsonPropertyName("keygenStocktakeEntitlementCode")]
    public string KeygenStocktakeEntitlementCode { get; set; } = "stocktake_items";

    [JsonPropertyName("keygenProductToken")]
    public string KeygenProductToken { get; set; } =
        "YOUR_KEYGEN_PRODUCT_TOKEN";

    /// <summary>
    /// Base address of the licensing service the hub activates and checks its licence with.
    /// </summary>
    [JsonPropertyName("keygenBaseUrl")]
    public string KeygenBaseUrl { get; set; } = "https://api.keygen.sh/";

    // ==========================================
    // PASSWORD PROTECTION
    // ==========================================

    /// <summary>
    /// Stored password hash for global app password protection
    /// </summary>
    [JsonPropertyName("serverPasswordHash")]
    public string? ServerPasswordHash { get; set; }

    // ==========================================
    // COMPUTED PROPERTIES
    // ==========================================

    [JsonIgnore]
    public bool HasServerPassword => !string.IsNullOrEmpty(ServerPasswordHash);

    // ==========================================
    // SINGLETON INSTANCE
    // ==========================================
    
    public static AppConfig Instance => _instance ??= Load();
    
    // ==========================================
    // STATIC METHODS
    // ==========================================

    /// <summary>
    /// Validate if a port number is within valid range
    /// </summary>
    public static bool IsValidPort(int port) => port >= MinPort && port <= MaxPort;
    
    /// <summary>
    /// Load configuration from disk, or return default if not found
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigFilePath))
            {
                var json = File.ReadAllText(ConfigFilePath);
                // A JSON null literal deserializes to null and is replaced with defaults.
                return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and defaults returned, so a damaged file makes the app start with
            // default settings.
            Logger.LogError(ex, "Failed to load configuration");
        }
        
        return new AppConfig();
    }

    /// <summary>
    /// Persist current configuration to disk
    /// </summary>
    public void Save()
    {
        try
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            
            var json = JsonSerializer.Serialize(this, options);
            // The file is overwritten in place; failures are only logged, so callers never learn
            // whether the save happened.
            File.WriteAllText(ConfigFilePath, json);
            Logger.Log("[AppConfig] Configuration saved to disk");
        }
        catch (Exception ex)
        {
            // A failed save is swallowed; the values in memory stay changed until the app closes.
            Logger.LogError(ex, "Failed to save configuration");
        }
    }
}
