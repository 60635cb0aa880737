namespace Brimevan.Rm.MobileHub.Service;

// Crystal Reports, driven through late binding against the Crystal Report Engine's COM objects.
public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
	// Open method argument: 1 = open by temporary copy.
	private const int OpenByTempCopy = 1;

	// ----- Crystal document-model values -----
	private const int FieldObject = 1;
	private const int TextObject = 2;
	private const int BoxObject = 4;
	private const int SubreportObject = 5;
	private const int DatabaseField = 1;
	private const int FormulaField = 2;
	private const int NumberValue = 7;
	private const int CurrencyValue = 8;
	private const int BooleanValue = 9;
	private const int DateValue = 10;
	private const int StringValue = 12;
	private const int MemoValue = 14;
	private const int DateTimeValue = 16;
	private const int ExportToDisk = 1;
	private const int ExportAsPdf = 31;
	private const int White = 0x00FFFFFF;   // GDI COLORREF for white

	// Sort directions.
	private const int AscendingOrder = 0;
	private const int DescendingOrder = 1;

	private readonly dynamic _report;
	private WindowsPrinters.Printer? _printer;
	private string? _database;

	private CrystalReport(object report) => _report = report;

	// Load a .rpt by temporary copy, set its title and turn off prompting and dialogs.
	// If anything fails before the wrapper is returned, the report handle is released here.
	public static CrystalReport Open(object application, string path, string title)
	{
		// A missing template fails here as FileNotFoundException carrying the path, before the
		// engine is called.
		if (!File.Exists(path))
			throw new FileNotFoundException("Could not find report: " + path, path);
		// Opened outside the try, so if OpenReport itself throws there is no handle to release.
		object report = ((dynamic)application).OpenReport(path, OpenByTempCopy);
		try
		{
			var crystal = new CrystalReport(report);
			crystal._report.ReportTitle = title;
			crystal.Quiet();
			return crystal;
		}
		catch
		{
			Release(report);
			throw;
		}
	}

	public void Quiet(bool quiet = true)
	{
		// Quiet(false) turns prompting and the progress dialog back on.
		_report.EnableParameterPrompting = !quiet;
		_report.DisplayProgressDialog = !quiet;
		// Route print engine errors away from dialogs when quiet; not every engine accepts this setting.
		try
		{
			_report.MorePrintEngineErrorMessages = !quiet;
		}
		catch (Exception ex)
		{
			// The failure is only logged and not rethrown, so Open still returns a usable report
			// when the engine rejects this setting.
			Helpers.Logger.LogWarning("Crystal would not set MorePrintEngineErrorMessages: " + ex.Message);
		}
	}

	/// <summary>
	/// Null and non-COM objects are skipped.
	/// </summary>
	private static void Release(object o)
	{ if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o)) System.Runtime.InteropServices.Marshal.ReleaseComObject(o); }

	// Bind the whole document - the template and every subreport it contains - to one database.
	// The main report is pointed with useSubLocation true, each subreport with false.
	public void SetDatabase(string database)
	{
		// Recorded before any tables are pointed, so it stays set even if pointing fails partway.
		_database = database;
		PointTables(_report, database, useSubLocation: true);
		foreach (dynamic subreport in Subreports())
			PointTables(subreport, database, useSubLocation: false);
	}
}
