using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
///     The installed printers, as Crystal's SelectPrinter(driver, name, port) wants them. On Windows
///     they come from the print spooler; elsewhere from CUPS's lpstat, when it is installed.
/// </summary>
public static class WindowsPrinters
{
    public sealed record Printer(string Name, string DriverName, string PortName);

    /// <summary>
    /// The installed printer of that name; the default printer when the name is empty or not
    /// installed; null when no printer is installed at all.
    /// </summary>
    public static Printer? Resolve(string printerName)
    {
        if (OperatingSystem.IsWindows())
        {
            return (printerName.Length > 0 ? Spooled(printerName) : null) ?? Spooled(DefaultPrinter());
        }

        // "device for NAME: URI" for each printer, and "system default destination: NAME".
        var printers = Lpstat("-v").Where(line => line.StartsWith("device for ", StringComparison.Ordinal))
            .Select(line => line["device for ".Length..].Split(": ", 2))
            .Where(parts => parts.Length == 2)
            .Select(parts => new Printer(parts[0], string.Empty, parts[1].Trim()))
            .ToList();
        var fallback = Lpstat("-d").FirstOrDefault()?.Split(": ", 2) is [_, var name] ? name.Trim() : null;

        return printers.FirstOrDefault(p => string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase))
               ?? printers.FirstOrDefault(p => p.Name == fallback)
               ?? printers.FirstOrDefault();
    }

    private static string[] Lpstat(string option)
    {
        var start = new ProcessStartInfo("lpstat", option) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["LC_ALL"] = "C";

        try
        {
            using var lpstat = Process.Start(start)!;
            var lines = lpstat.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            lpstat.WaitForExit();
            return lines;
        }
        catch (Win32Exception)
        {
            // No lpstat: CUPS is not installed, so there is no printer.
            return [];
        }
    }

    private static string DefaultPrinter()
    {
        var size = 0;
        _ = GetDefaultPrinter(null, ref size);
        var name = new StringBuilder(size);
        return size > 0 && GetDefaultPrinter(name, ref size) ? name.ToString() : string.Empty;
    }

    /// <summary>
    /// The printer's driver and port from the spooler (PRINTER_INFO_2: server, printer, share,
    /// port, driver, ...), or null when it is not installed.
    /// </summary>
    private static Printer? Spooled(string name)
    {
        if (name.Length == 0 || !OpenPrinter(name, out var handle, 0))
        {
            return null;
        }

        nint buffer = 0;

        try
        {
            _ = GetPrinter(handle, 2, 0, 0, out var needed);
            buffer = Marshal.AllocHGlobal(needed);

            return GetPrinter(handle, 2, buffer, needed, out _)
                ? new Printer(Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, nint.Size))!,
                    Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, 4 * nint.Size))!,
                    Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, 3 * nint.Size))!)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            _ = ClosePrinter(handle);
        }
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode)]
    private static extern bool GetPrinter(nint handle, int level, nint buffer, int size, out int needed);

    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinter(StringBuilder? name, ref int size);
}
