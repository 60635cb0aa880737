using System;
using System.IO;
using System.Linq;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// One logged line: its level and the text as written to the log file.
/// </summary>
public sealed record LogEntry(DateTime Timestamp, LogLevel Level, string Line);

/// <summary>
/// Application log. Each line goes to hub.log beside the executable (where appsettings.json and
/// startup.log are written), to the console when started with --console or -c, and to
/// MessageLogged for the main window's log view. Thread-safe and never throws; it reads no
/// settings, so AppConfig can log while it is being loaded.
/// </summary>
public static class Logger
{
    private static readonly object _fileLock = new object();
    private static readonly string LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hub.log");
    private static readonly bool _writeToConsole = Environment.GetCommandLineArgs().Any(a => a == "--console" || a == "-c");

    /// <summary>
    /// Raised on the logging thread, after the line is written; subscribers marshal to their UI
    /// thread themselves.
    /// </summary>
    public static event EventHandler<LogEntry>? MessageLogged;

    public static void Log(string message) => Write(LogLevel.Information, message);

    public static void LogWarning(string message) => Write(LogLevel.Warning, message);

    public static void LogError(string message) => Write(LogLevel.Error, message);

    public static void LogError(Exception ex, string message) => Write(LogLevel.Error, $"{message}: {ex}");

    public static void LogDebug(string message, string? caller = null)
        => Write(LogLevel.Debug, caller == null ? message : $"[{caller}] {message}");

    public static void LogRequest(string endpointName, string? requestData)
        => Write(LogLevel.Request, requestData == null ? endpointName : $"{endpointName} {requestData}");

    public static void LogResponse(string endpointName, object? response, TimeSpan elapsed)
        => Write(LogLevel.Response, $"{endpointName} {elapsed.TotalMilliseconds:0}ms" + (response == null ? "" : $" {response}"));

    public static void LogApiTiming(string method, string path, TimeSpan duration, int statusCode, string? note)
        => Write(LogLevel.Timing, $"{method} {path} {statusCode} {duration.TotalMilliseconds:0}ms" + (note == null ? "" : $" {note}"));

    private static void Write(LogLevel level, string message)
    {
        try
        {
            LogEntry entry;
            lock (_fileLock)
            {
                var now = DateTime.Now;
                entry = new LogEntry(now, level, $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}");
                try { File.AppendAllText(LogFilePath, entry.Line + Environment.NewLine); } catch { }
                if (_writeToConsole)
                {
                    try { Console.WriteLine(entry.Line); } catch { }
                }
            }

            // Raised outside the lock, so a handler that waits on the UI thread cannot deadlock a
            // UI thread that is logging.
            MessageLogged?.Invoke(null, entry);
        }
        catch
        {
            // Logging must never fail the caller.
        }
    }
}
