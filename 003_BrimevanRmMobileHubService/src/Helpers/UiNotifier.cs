using System;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Passes pairing events from request threads to the main window. The events are raised on the
/// calling thread; the window marshals to its UI thread. Without a subscriber nothing happens.
/// </summary>
public static class UiNotifier
{
    /// <summary>
    /// A new pairing code to show prominently; it is valid for 5 minutes.
    /// </summary>
    public static event EventHandler<string>? PairingCodeGenerated;

    /// <summary>
    /// A device finished pairing; the devices panel should refresh.
    /// </summary>
    public static event EventHandler? PairingCompleted;

    public static void NotifyPairingCode(string code)
    {
        // A failing handler must not fail the request that raised it.
        try { PairingCodeGenerated?.Invoke(null, code); }
        catch (Exception ex) { Logger.LogError(ex, "Failed to show pairing code"); }
    }

    public static void NotifyPairingCompleted()
    {
        try { PairingCompleted?.Invoke(null, EventArgs.Empty); }
        catch (Exception ex) { Logger.LogError(ex, "Failed to notify pairing completed"); }
    }
}
