/*
 * Sets one level of the report's record sorting: it finds a field object whose field name matches,
 * ignoring case and outer spaces, and assigns that field and a direction to the sort slot for the
 * level.
 */
using System;

namespace Brimevan.Rm.MobileHub.Service;

public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
    public bool SetSortField(string fieldName, bool ascending, int level, string? failMessage = null)
    {
        foreach (dynamic obj in ObjectsOf(_report))
        {
            if ((int)(obj.Kind) != FieldObject)
                continue;
            var f = obj.Field;
            dynamic? sortFields = null;
            dynamic? sortField = null;
            try
            {
                if (!string.Equals(((string)(f.Name)).Trim(), fieldName.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                sortFields = _report.RecordSortFields;
                // Level is zero-based but the collection counts from one, so level 0 fills
                // Item(1).
                sortField = sortFields.Item(level + 1);
                sortField.Field = f;
                sortField.SortDirection = ascending ? AscendingOrder : DescendingOrder;
                return true;
            }
            finally
            {
                // Runs on every iteration, including a name mismatch's continue.
                Release(sortField);
                Release(sortFields);
                Release(f);
            }
        }
        // No field object matched the name.
        return false;
    }
}
