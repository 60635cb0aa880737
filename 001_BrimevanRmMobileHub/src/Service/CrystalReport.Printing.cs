using Printer = WindowsPrinters.Printer;

namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
/// The Crystal Report adapter.
/// 
/// It holds an already built report object and talks to it by late binding only, so this type has no
/// compile-time dependency on the Crystal runtime.
/// </summary>
public sealed partial class CrystalReport : ICrystalReport, IDisposable {
    /// <inheritdoc/>
    public string SelectPrinter(string printerName) {
        Printer printer = WindowsPrinters.Resolve(printerName)
            ?? throw new InvalidOperationException(
                "RetailManager requires one printer driver to be installed before printing or previewing a report document.");

        // Read before SelectPrinter so it can be restored afterwards.
        int orientation = _report.PaperOrientation;

        _report.SelectPrinter(printer.DriverName, printer.Name, printer.PortName);

        // SelectPrinter resets the orientation the designer — or the caller — had chosen.
        _report.PaperOrientation = orientation;

        // Kept only after the report accepted the printer; Print checks its ports.
        _printer = printer;

        return printer.Name;
    }

    /// <inheritdoc/>
    public void Print(int copies) {
        // Zero or negative counts print nothing and raise no error.
        if (copies <= 0) {
            return;
        }

        // A port list may hold several comma-separated ports; one asking port, matched trimmed and
        // case-insensitively, blocks the whole print.
        if (_printer is { } printer && printer.PortName.Split(',').Any(port => AskingPorts.Contains(port.Trim(), StringComparer.OrdinalIgnoreCase))) {
            throw new CrystalPrinterException(
                $"the printer '{printer.Name}' asks where to save each print (port {printer.PortName}), so nothing can be " +
                "printed to it from here. Choose another printer in RetailManager's Printer Setup");
        }
        _report.PrintOut(false, copies);
    }

    /// <summary>
    /// Every report object under the report, walking its sections one by one and releasing each
    /// section, object collection and object once it has been used.
    /// </summary>
    private static IEnumerable<object> ObjectsOf(dynamic report) {
        dynamic sections = report.Sections;

        try {
            int sectionCount = sections.Count;
            // Crystal collections are indexed from 1.
            for (int s = 1; s <= sectionCount; s++) {
                dynamic sec = sections.Item(s);
                dynamic? objects = null;

                try {
                    objects = sec.ReportObjects;
                    int objectCount = objects.Count;

                    for (int o = 1; o <= objectCount; o++) {
                        dynamic item = objects.Item(o);

                        // The finally runs when the caller advances or disposes the enumerator, so
                        // each object is released once the caller moves on and must not be kept
                        // past that.
                        try {
                            yield return item;
                        }
                        finally {
                            Release(item);
                        }
                    }
                }
                finally {
                    Release(objects);

                    Release(sec);
                }
            }
        }
        finally {
            Release(sections);
        }
    }
}
