/*
 * Repoints a report's tables at a database and writes formula text into the main report or a named
 * subreport, using late-bound dynamic calls. PointTables walks the 1-based table collection and
 * applies a connection sequence chosen by each table's driver DLL. SetFormula finds a formula,
 * sanitises string input and renders the value as formula text that matches the formula's value
 * type, while SetFormulaText writes the given text unchanged. Intermediate objects are passed to
 * Release in finally blocks, so they are released even when a call throws.
 */
using System;
using System.Globalization;

namespace Brimevan.Rm.MobileHub.Service;

public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
    private static void PointTables(object report, string database, bool useSubLocation)
    {
        dynamic thisReport = report;
        dynamic? databaseSource = null;
        dynamic? tables = null;
        try
        {
            databaseSource = thisReport.Database;
            tables = databaseSource.Tables;
            int count = tables.Count;
            // NB: index from 1 (Crystal Reports uses 1-based indexing)
            for (int i = 1; i <= count; i++)
            {
                dynamic table = tables.Item(i);
                try
                {
                    // The current sub-location or name becomes the table argument to
                    // SetTableLocation.
                    string oldLocation = useSubLocation ? (string)table.SubLocation : (string)table.Name;

                    // Upper-casing makes the driver match case-insensitive: DAO drivers only get a
                    // new location, PDSMON logs on before relocating and then tests, and any other
                    // driver is tested before it is relocated.
                    switch (((string)table.DllName).ToUpperInvariant())
                    {
                        case "PDBDAO.DLL" or "CRDB_DAO.DLL":
                            table.SetTableLocation(database, oldLocation, "");
                            table.Location = database;
                            break;
                        case "PDSMON.DLL":
                            table.SetLogOnInfo(database);
                            table.SetTableLocation(database, oldLocation, "");
                            table.TestConnectivity();
                            break;
                        default:
                            table.SetLogOnInfo(database);
                            table.TestConnectivity();
                            table.SetTableLocation(database, oldLocation, "");
                            table.Location = database;
                            break;
                    }
                }
                finally
                {
                    // Each table is released within its own iteration, but an exception still ends
                    // the loop.
                    Release(table);
                }
            }
        }
        finally
        {
            Release(tables);
            Release(databaseSource);
        }
    }

    /// <summary>
    /// The formula's value type picks the literal syntax, so true becomes "Yes" and dates are
    /// written as unpadded components, with milliseconds dropped from DateTime.
    /// </summary>
    private static string FormatValue(object value, int valueType)
    {
        switch (valueType)
        {
            case BooleanValue:
                return ToBoolean(value) ? "Yes" : "No";
            case DateValue:
                DateTime date = ToDate(value);
                return $"Date({date.Year},{date.Month},{date.Day})";
            case DateTimeValue:
                DateTime dateTime = ToDate(value);
                return $"DateTime({dateTime.Year},{dateTime.Month},{dateTime.Day},{dateTime.Hour},{dateTime.Minute},{dateTime.Second})";
            case NumberValue:
            case CurrencyValue:
                return Fraction(ToDecimal(value));
            case StringValue:
            case MemoValue:
                // Strings are only wrapped in double quotes here, because SetFormula runs string
                // input through SanitiseString first.
                return "\"" + Convert.ToString(value, CultureInfo.InvariantCulture) + "\"";
            default:
                // A value that converts to null gives an empty string.
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }

    public bool SetFormula(string name, object value, string? subreport = null)
    {
        // With no subreport name, container stays null and the lookup falls back to _report.
        var container = subreport is null ? null : FindSubreport(subreport);
        object? node = null;
        try
        {
            node = FindFormula(container ?? _report, name);
            // A missing formula returns false, and the finally block still releases container.
            if (node is null) return false;

            if (value is string s) value = SanitiseString(s);

            var valueType = (int)((dynamic)node).ValueType;
            ((dynamic)node).Text = FormatValue(value, valueType);
            return true;
        }
        finally
        {
            Release(node);
            Release(container);
        }
    }

    public bool SetFormulaText(string name, string text, string? subreport = null)
    {
        var container = subreport is null ? null : FindSubreport(subreport);
        object? node = null;
        try
        {
            node = FindFormula(container ?? _report, name);
            if (node is null) return false;
            ((dynamic)node).Text = text;
            return true;
        }
        finally
        {
            Release(node);
            Release(container);
        }
    }
}
