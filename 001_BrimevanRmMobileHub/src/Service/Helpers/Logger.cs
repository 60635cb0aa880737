namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
///     Collects the program's log lines into the list the current result carries.
/// </summary>
internal static class Logger
{
    /// <summary>
    /// Program points this at the current result's Log before any work, so the lines end up in
    /// result.json. Locked while adding: the dialog guard's thread also adds to it.
    /// </summary>
    public static List<string> Lines { get; set; } = new();

    public static void Log(string message)
    {
        lock (Lines) Lines.Add(message);
    }

    public static void LogWarning(string message)
    {
        lock (Lines) Lines.Add("warning: " + message);
    }
}
