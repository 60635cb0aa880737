/*
 * Declares the report operations that the Crystal program's steps correspond to, one member per
 * step op plus printing and PDF export. Because it extends IDisposable, a holder disposes the
 * report when its calls are done.
 */
using Brimevan.Rm.MobileHub.Service.Crystal;

namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
///     The calls a page report makes against a Crystal report: setting its formulas, texts,
///     sections, sorting and grouping, choosing a printer, and printing or exporting it.
/// </summary>
public interface ICrystalReport : IDisposable
{
    bool SetFormula(string name, object? value, string? subreport = null);

    bool SetFormulaText(string name, string text, string? subreport = null);

    void SuppressFormulaFields(string section, string? formula, bool suppress);

    void SetLandscape(bool landscape);

    void SetSectionBackColor(string section, int color);

    void CopySectionBackColor(string fromSection, string toSection);

    /// <summary>
    /// Suppression defaults to on, as Program's SuppressSection step does when no flag is given.
    /// </summary>
    void SuppressSection(string section, bool suppress = true);

    bool SetText(string objectName, string text);

    void WidenField(string fieldName, int extraWidth, int smallerBy);

    void RemoveShading();

    void ReplaceText(string find, string replacement);

    bool SetSubreportSortField(string subreportName, string objectName, bool ascending, int level);

    bool SetSortField(string fieldName, bool ascending, int level, string? failMessage = null);

    /// <summary>
    /// The default section D matches the one Program's SetGroup step falls back to.
    /// </summary>
    bool SetGroup(string area, string fieldName, string table, string section = "D", string? failMessage = null);

    bool SetFormulaInSubreports(string subreportNamePart, string name, object? value);

    void SetDatabase(string database);

    string SelectPrinter(string printerName);

    void Print(int copies);

    void ExportPdf(string path);
}
