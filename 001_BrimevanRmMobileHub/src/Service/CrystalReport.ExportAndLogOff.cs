/*
 * Exports the wrapped report to a PDF file, converts loosely typed values to bool, date and
 * decimal, and tears the report down on disposal. Late-bound COM objects taken from the report are
 * handed to Release in finally blocks, even when a call throws. Dispose logs off first, while the
 * report is still live, then releases the report itself.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service;

public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
    public void ExportPdf(string path)
    {
        _report.DisplayProgressDialog = false;

        dynamic options = _report.ExportOptions;

        try
        {
            options.ApplicationFileName = "RetailManager";
            options.DestinationType = ExportToDisk;
            options.FormatType = ExportAsPdf;
            options.PDFExportAllPages = true;
            options.DiskFileName = path;

            _report.Export(false);
        }
        finally
        {
            Release(options);
        }
    }


    private static bool ToBoolean(object? value)
    {
        // Strings that bool.TryParse rejects are true only when trimmed to "1" or "-1", so "yes"
        // gives false; other non-null values are true when nonzero as decimals, e.g. 2.5.
        return value switch
               {
                   null => false,
                   bool boolean => boolean,
                   string text => bool.TryParse(text, out var result) ? result : text.Trim() == "1" || text.Trim() == "-1",
                   _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                        != decimal.Zero
               };
    }

    private static DateTime ToDate(object? value)
    {
        // Null, unparseable text or any other type yields DateTime.MinValue instead of throwing.
        return value switch
               {
                   DateTime date => date,
                   string text when DateTime.TryParse(text,
                       CultureInfo.CurrentCulture,
                       DateTimeStyles.None,
                       out var date) => date,
                   _ => DateTime.MinValue
               };
    }

    private static decimal ToDecimal(object? value)
    {
        // NumberStyles.Any with the current culture accepts forms like "(1,234.50)", which gives
        // -1234.50 under en-US; unparseable text gives zero.
        return value switch
               {
                   null => decimal.Zero,
                   decimal number => number,
                   string text => decimal.TryParse(text,
                       NumberStyles.Any,
                       CultureInfo.CurrentCulture,
                       out var number)
                       ? number
                       : decimal.Zero,
                   _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture)
               };
    }

    public void Dispose()
    {
        LogOff();

        if (Marshal.IsComObject(_report))
            Marshal.FinalReleaseComObject(_report);
    }

    private void LogOff()
    {
        if (_database is null) return;

        try
        {
            // Collect the datasource names referenced by this report and any
            // subreports, then disconnect each of them so the session closes.
            HashSet<string> datasources = new(StringComparer.OrdinalIgnoreCase);

            AddDrivers(_report, datasources);

            foreach (var subReport in Subreports())
                AddDrivers(subReport, datasources);

            dynamic database = _report.Database;

            try
            {
                // The case-insensitive set means a datasource shared by several subreports is
                // logged off once.
                foreach (var name in datasources)
                    database.LogOffServer(name, _database, "", "", "", "");
            }
            finally
            {
                Release(database);
            }
        }
        catch (Exception exception)
        {
            // Only a warning, so Dispose still goes on to release the report.
            Logger.LogWarning($"Could not close the report's connection to {_database}: {exception.Message}");
        }

        // Cleared even after a failure, so a later call returns at once.
        _database = null;
    }
}
