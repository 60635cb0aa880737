using System;

namespace Brimevan.Rm.MobileHub.Service.Filters;

/// <summary>
/// Attribute to configure per-endpoint logging behavior.
/// Place on Controller class or Action method.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class LogEndpointAttribute : Attribute
{
    /// <summary>
    /// Custom display name for this endpoint in logs and metrics.
    /// If not set, uses request path.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Whether to log request parameters.
    /// </summary>
    public bool LogRequest { get; set; } = true;

    /// <summary>
    /// Whether to log the response.
    /// </summary>
    public bool LogResponse { get; set; } = true;

    /// <summary>
    /// Whether to log timing metrics.
    /// </summary>
    public bool LogTiming { get; set; } = true;

    /// <summary>
    /// Slow threshold in ms. Defaults to 1000ms if not set.
    /// </summary>
    public int SlowThresholdMs { get; set; } = 1000;

    /// <summary>
    /// Minimum log level to record (for granular filtering).
    /// </summary>
    public LogLevel MinLevel { get; set; } = LogLevel.Information;

    /// <summary>
    /// Used by MinLevel only; declared in order of increasing severity.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Information,
        Warning
    }
}
