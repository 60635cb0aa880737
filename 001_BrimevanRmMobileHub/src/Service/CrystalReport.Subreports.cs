/*
 * Exports one named subreport of the loaded report to a PDF file and enumerates subreports, both
 * by scanning the report's objects for the subreport kind and opening matches through the report.
 * Export options and opened subreports are handed to Release when done; the enumerator releases
 * each subreport as soon as the caller moves on.
 */
namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
/// Interacts with a Crystal report.
/// </summary>
public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
    /// <summary>
    /// Exports a subreport as pdf.
    /// </summary>
    /// <param name="name">Name of the subreport.</param>
    /// <param name="path">Destination path.</param>
    public void ExportSubreportPdf(string name, string path)
    {
        // Lookup throws before the try when no name matches, so nothing needs releasing then.
        dynamic sub = FindSubreport(name);
        dynamic? options = null;
        try
        {
            sub.DisplayProgressDialog = false;
            options = sub.ExportOptions;
            options.ApplicationFileName = "RetailManager";
            options.DestinationType = ExportToDisk;
            options.FormatType = ExportAsPdf; // Format PDF.
            options.PDFExportAllPages = true;
            options.DiskFileName = path;
            sub.Export(false); // false -> don't prompt.
        }
        finally
        {
            // Options are released before the subreport they were read from.
            Release(options);
            Release(sub);
        }
    }

    private dynamic FindSubreport(string name)
    {
        foreach (dynamic sub in ObjectsOf(_report))
        {
            if ((int)sub.Kind == SubreportObject)
            {
                string subreportName = sub.SubreportName;
                // Both names are trimmed and compared ignoring case, so " Totals" matches
                // "totals"; the stored name is what gets opened.
                if (string.Equals(subreportName.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return _report.OpenSubreport(subreportName);
            }
        }
        // Only reached after every object was checked without a match.
        throw new InvalidOperationException($"Could not find subreport '{name}'");
    }

    private IEnumerable<dynamic> Subreports()
    {
        foreach (dynamic sub in ObjectsOf(_report))
        {
            if ((int)sub.Kind == SubreportObject)
            {
                dynamic subreport = _report.OpenSubreport(sub.SubreportName);
                try
                {
                    // The finally runs when iteration resumes or is disposed, so each yielded
                    // subreport is usable only until the next step.
                    yield return subreport;
                }
                finally
                {
                    Release(subreport);
                }
            }
        }
    }
}
