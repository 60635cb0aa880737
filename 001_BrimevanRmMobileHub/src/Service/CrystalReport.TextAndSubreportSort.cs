using System;

namespace Brimevan.Rm.MobileHub.Service
{
    public sealed partial class CrystalReport : ICrystalReport, IDisposable
    {
        /// <summary>
        /// Recurses into each sub-report found, so text boxes nested at any depth get the same
        /// replacement; each opened sub-report is released once its own pass finishes.
        /// </summary>
        private void ReplaceText(dynamic report, string find, string replacement)
        {
            foreach (dynamic h in (System.Collections.IEnumerable)ObjectsOf(report))
            {
                if ((int)h.Kind == 2) // ReportObjectKind.TextObject
                {
                    var text = (string)h.Text;
                    // Ordinal match skips the SetText call on boxes that lack the search text.
                    if (text.Contains(find, StringComparison.Ordinal))
                        h.SetText(text.Replace(find, replacement, StringComparison.Ordinal));
                }
                else if ((int)h.Kind == 5) // ReportObjectKind.SubreportObject
                {
                    dynamic sub = _report.OpenSubreport(h.SubreportName);
                    try { ReplaceText(sub, find, replacement); }
                    finally { Release(sub); }
                }
            }
        }

        public bool SetSubreportSortField(string subreportName, string objectName, bool ascending, int level)
        {
            dynamic sub;
            // A sub-report that cannot be found reports false instead of throwing.
            try { sub = FindSubreport(subreportName); }
            catch (InvalidOperationException) { return false; }

            try
            {
                foreach (var obj in ObjectsOf(sub))
                {
                    dynamic o = obj;
                    dynamic? field = null;
                    dynamic? sortLevel = null;
                    dynamic? target = null;

                    try
                    {
                        if (!string.Equals(((string)o.Name).Trim(), objectName.Trim(), StringComparison.OrdinalIgnoreCase))
                            continue;

                        field = o.Field;
                        sortLevel = sub.RecordSortFields;
                        // The caller's level is zero-based while the sort-field collection is
                        // indexed from one, so level 0 maps to Item(1).
                        target = sortLevel.Item(level + 1);
                        target.Field = field;
                        // 0 sets ascending and 1 descending.
                        target.SortDirection = ascending ? 0 : 1;

                        // Stops at the first object whose trimmed name matches, ignoring case; the
                        // finally still releases the sort objects.
                        return true;
                    }
                    finally
                    {
                        Release(target);
                        Release(sortLevel);
                        Release(field);
                    }
                }

                return false;
            }
            finally { Release(sub); }
        }
    }
}
