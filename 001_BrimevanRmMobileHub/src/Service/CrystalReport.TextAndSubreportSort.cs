/*
 * Edits a report through late-bound calls: text replacement reaches every nested subreport, and a
 * subreport's record sort field is pointed at a named object's field. Each subreport or collection
 * fetched is passed to Release in a finally block, even when a call throws or returns early.
 */
using System;

namespace Brimevan.Rm.MobileHub.Service
{
    public sealed partial class CrystalReport : ICrystalReport, IDisposable
    {
        private void ReplaceText(dynamic report, string find, string replacement)
        {
            foreach (dynamic obj in ObjectsOf(report))
            {
                if ((int)obj.Kind == TextObject)
                {
                    var text = (string)obj.Text;
                    if (text.Contains(find, StringComparison.Ordinal))
                        obj.SetText(text.Replace(find, replacement, StringComparison.Ordinal));
                }
                else if ((int)obj.Kind == SubreportObject)
                {
                    // Recursion reaches subreports nested inside subreports, and each is released
                    // after its own walk.
                    dynamic sub = _report.OpenSubreport(obj.SubreportName);
                    try { ReplaceText(sub, find, replacement); }
                    finally { Release(sub); }
                }
            }
        }

        public bool SetSubreportSortField(string subreportName, string objectName, bool ascending, int level)
        {
            dynamic sub;
            // A missing subreport is reported as false instead of an exception.
            try { sub = FindSubreport(subreportName); }
            catch (InvalidOperationException) { return false; }

            try
            {
                foreach (dynamic obj in ObjectsOf(sub))
                {
                    dynamic? field = null;
                    dynamic? sortFields = null;
                    dynamic? sortField = null;

                    try
                    {
                        // Names are trimmed and compared case-insensitively, so " Grid " matches
                        // "grid".
                        if (!string.Equals(((string)obj.Name).Trim(), objectName.Trim(), StringComparison.OrdinalIgnoreCase))
                            continue;

                        field = obj.Field;
                        sortFields = sub.RecordSortFields;
                        // The sort collection is indexed from 1, so level 0 selects item 1.
                        sortField = sortFields.Item(level + 1);
                        sortField.Field = field;
                        sortField.SortDirection = ascending ? AscendingOrder : DescendingOrder;

                        // Only the first matching object is applied.
                        return true;
                    }
                    finally
                    {
                        Release(sortField);
                        Release(sortFields);
                        Release(field);
                    }
                }

                return false;
            }
            finally { Release(sub); }
        }
    }
}
