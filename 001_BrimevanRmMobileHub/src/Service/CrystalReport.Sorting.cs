using System;

namespace Brimevan.Rm.MobileHub.Service;

public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
    /// <summary>
    /// Returns true on the first field whose trimmed name matches ignoring case, after assigning
    /// it; false when no such field exists. Level is zero-based here.
    /// </summary>
    public bool SetSortField(string fieldName, bool ascending, int level, string? failMessage = null)
    {
        foreach (dynamic field in ObjectsOf(_report))
        {
            if ((int)(field.Kind) != 1)
                continue;
            var f = field.Field;
            dynamic? sortFields = null;
            dynamic? frame = null;
            try
            {
                if (!string.Equals(((string)(f.Name)).Trim(), fieldName.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                sortFields = ((dynamic)_report).RecordSortFields;
                // Item is one-based, so level 0 maps to the first sort field.
                frame = sortFields.Item(level + 1);
                frame.Field = f;
                frame.SortDirection = ascending ? 0 : 1;
                return true;
            }
            finally
            {
                // The finally runs on the continue path too, so f is released even for fields
                // whose names do not match.
                Release(frame);
                Release(sortFields);
                Release(f);
            }
        }
        return false;
    }
}
