using System;
using System.Drawing;

namespace Brimevan.Rm.MobileHub.Service;

public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
    /// <summary>
    /// Widens the first field object whose name matches <paramref name="fieldName"/>
    /// and shrinks its font.
    ///
    /// <para>
    /// The width of the matching field is set to
    /// <c>currentWidth + extraWidth</c>, and its font size is reduced by
    /// <paramref name="smallerBy"/>.
    /// </para>
    /// </summary>
    /// <param name="fieldName">Name of the field to widen.</param>
    /// <param name="extraWidth">Amount to add to the current width.</param>
    /// <param name="smallerBy">Amount to subtract from the current font size.</param>
    public void WidenField(string fieldName, int extraWidth, int smallerBy)
    {
        // Only the first field whose trimmed name matches, ignoring case, is changed; the method
        // returns after it, and does nothing if no field matches.
        foreach (dynamic obj in ObjectsOf(_report))
        {
            if ((int)obj.Kind != FieldObject) continue;

            if (!string.Equals(((string)obj.Name).Trim(), fieldName.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

            // Increase width
            obj.Width = (int)obj.Width + extraWidth;

            // Resize the font
            dynamic font = obj.Font;
            try
            {
                // The new size is not checked, so a smallerBy at or above the current size gives
                // zero or a negative size.
                font.Size = (int)font.Size - smallerBy;
                return;
            }
            finally
            {
                // The font wrapper is released even when setting the size throws; the return above
                // still runs this first.
                Release(font);
            }
        }
    }

    public void RemoveShading() => RemoveShading(_report);

    private void RemoveShading(dynamic report)
    {
        // Walk every object of the report.
        foreach (dynamic obj in ObjectsOf(report))
        {
            int kind = obj.Kind;
            // Objects of kind 4 get a white fill; other kinds keep their colour.
            if (kind == BoxObject)
            {
                obj.FillColor = White;
            }
            else if (kind == SubreportObject)
            {
                // Subreports are always opened from _report, not from the report being walked, and
                // are processed recursively.
                object sub = _report.OpenSubreport(obj.SubreportName);
                try { RemoveShading(sub); } finally { Release(sub); }
            }
        }
    }

    public void ReplaceText(string find, string replacement)
    {
        ReplaceText(_report, find, replacement);
    }
}
