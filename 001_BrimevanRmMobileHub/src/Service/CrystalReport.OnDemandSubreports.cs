/*
 * Reads and changes subreport objects of the loaded report: it sets a named formula in each
 * subreport whose name contains a given fragment, lists on-demand subreports with their left
 * position and whether they take parameters, and moves them. MoveOnDemandSubreports assigns lefts
 * by position in the same OnDemandObjects enumeration that OnDemandSubreports lists.
 */
using System;
using System.Collections.Generic;

namespace Brimevan.Rm.MobileHub.Service;

public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
    public bool SetFormulaInSubreports(string subreportNamePart, string name, object value)
    {
        var set = false;

        foreach (dynamic rdo in ObjectsOf(_report))
        {
            if ((int)rdo.Kind != SubreportObject) continue;

            var subName = (string)rdo.SubreportName;
            if (!subName.Contains(subreportNamePart, StringComparison.OrdinalIgnoreCase)) continue;

            object subreport = _report.OpenSubreport(subName);
            object formula = null;
            try
            {
                formula = FindFormula(subreport, name);
                // Continuing here still runs the finally block, so the opened subreport is
                // released.
                if (formula == null) continue;

                dynamic f = formula;

                if (value is string s) value = SanitiseString(s);

                // The formula's value type decides how FormatValue renders the value as formula
                // text.
                int type = f.ValueType;
                f.Text = FormatValue(value, type);
                set = true;
            }
            finally
            {
                Release(formula);
                Release(subreport);
            }
        }

        // True if at least one matching subreport had the formula; false when none matched.
        return set;
    }

    public List<OnDemandSubreport> OnDemandSubreports()
    {
        List<OnDemandSubreport> subreports = [];
        foreach (dynamic rdo in OnDemandObjects())
        {
            var name = (string)rdo.SubreportName;

            dynamic subreport = null, fields = null;
            int count;
            try
            {
                subreport = _report.OpenSubreport(name);
                fields = subreport.ParameterFields;
                // The count is read before the finally block releases the parameter fields.
                count = fields.Count;
            }
            finally
            {
                Release(fields);
                Release(subreport);
            }

            subreports.Add(new(name, (int)rdo.Left, count > 0));
        }

        return subreports;
    }

    public void MoveOnDemandSubreports(IReadOnlyList<int> lefts)
    {
        var i = 0;
        foreach (dynamic rdo in OnDemandObjects())
        {
            // If lefts is shorter, the remaining subreports keep their position; extra lefts are
            // ignored.
            if (i >= lefts.Count) break;
            rdo.Left = lefts[i++];
        }
    }

    private IEnumerable<dynamic> OnDemandObjects()
    {
        foreach (dynamic rdo in ObjectsOf(_report))
        {
            if ((int)rdo.Kind != SubreportObject) continue;
            if ((bool)rdo.EnableOnDemand) yield return rdo;
        }
    }
}
