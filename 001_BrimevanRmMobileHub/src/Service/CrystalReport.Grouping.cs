/*
 * Sets a report area's grouping to a field found in one section's report objects. It walks the
 * objects of the named section (default "D"), matches field objects either by table alias and
 * column name or by formula name, and assigns the first match as the area's group condition. Each
 * fetched object is released in finally blocks: per-object handles inside the loop, section
 * collections after it.
 */
namespace Brimevan.Rm.MobileHub.Service;

public sealed partial class CrystalReport : ICrystalReport, System.IDisposable
{
    /// <summary>
    /// Returns true only after a match is assigned; an empty fieldName or no match returns false.
    /// </summary>
    public bool SetGroup(string area, string fieldName, string table, string section = "D", string? failMessage = null)
    {
        if (fieldName.Length == 0)
        {
            return false;
        }

        dynamic? sections = null;
        dynamic? sectionItem = null;
        dynamic? reportObjects = null;
        try
        {
            sections = _report.Sections;
            sectionItem = sections.Item(section);
            reportObjects = sectionItem.ReportObjects;

            // Items are indexed from 1, so with count 3 the loop visits items 1, 2 and 3.
            for (int count = (int)reportObjects.Count, r = 1; r <= count; r++)
            {
                dynamic obj = reportObjects.Item(r);
                dynamic? fieldDefinition = null;
                dynamic? areas = null;
                dynamic? areaItem = null;
                try
                {
                    // Skipped objects still pass through the finally below, so obj is released.
                    if ((int)obj.Kind != FieldObject)
                    {
                        continue;
                    }

                    fieldDefinition = obj.Field;
                    int kind = fieldDefinition.Kind;
                    var matched = false;
                    if (kind == DatabaseField)
                    {
                        string tableAlias = fieldDefinition.TableAliasName;
                        string columnName = fieldDefinition.DatabaseFieldName;

                        // Both sides are trimmed and compared case-insensitively, so " Orders "
                        // matches "orders".
                        matched = string.Equals(tableAlias.Trim(), table.Trim(), System.StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(columnName.Trim(), fieldName.Trim(), System.StringComparison.OrdinalIgnoreCase);
                    }
                    else if (kind == FormulaField)
                    {
                        string formulaName = fieldDefinition.FormulaFieldName;
                        // Only the name is compared for formula fields, so the table argument
                        // plays no part here.
                        matched = string.Equals(formulaName.Trim(), fieldName.Trim(), System.StringComparison.OrdinalIgnoreCase);
                    }

                    if (matched)
                    {
                        areas = _report.Areas;
                        areaItem = areas.Item(area);
                        areaItem.GroupConditionField = fieldDefinition;
                        // Returning here still runs both finally blocks, inner first, then outer.
                        return true;
                    }
                }
                finally
                {
                    Release(areaItem);
                    Release(areas);
                    Release(fieldDefinition);
                    Release(obj);
                }
            }

            return false;
        }
        finally
        {
            // Released in reverse order of acquisition.
            Release(reportObjects);
            Release(sectionItem);
            Release(sections);
        }
    }
}
