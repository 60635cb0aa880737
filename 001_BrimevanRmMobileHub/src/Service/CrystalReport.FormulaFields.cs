using System;
using System.Globalization;

namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
/// <see cref="ICrystalReport"/> implemented via late-bound COM calls on
/// the Crystal report object.
/// </summary>
public sealed partial class CrystalReport : ICrystalReport, IDisposable
{
  /// <summary>
  /// Render a decimal (rounded to four places) as a numerator/denominator
  /// fraction string; whole numbers use a denominator of 1000.
  /// </summary>
  private static string Fraction(decimal value)
  {
    // Zero returns a bare "0" with no denominator.
    if (value == 0m)
      return "0";
    var v = decimal.Round(value, 4, MidpointRounding.AwayFromZero);
    var decimals = 0;
    // Find the fewest decimal places, at most four, that make v whole, e.g. 1.25 gives 2 and so
    // 125/100.
    while (decimals < 4 && decimal.Truncate(v * Pow10(decimals)) != v * Pow10(decimals))
      decimals++;
    // A whole v such as 3 comes out as 3000/1000, never as 3/1.
    if (decimals == 0)
      return (v * 1000).ToString("0", CultureInfo.InvariantCulture) + "/1000";
    var den = Pow10(decimals);
    return (v * den).ToString("0", CultureInfo.InvariantCulture) + "/" +
           den.ToString("0", CultureInfo.InvariantCulture);
  }

  private static decimal Pow10(int n)
  {
    var r = 1m;
    for (var i = 0; i < n; i++)
      r *= 10;
    return r;
  }

  /// <summary>
  /// Sanitise a string for use inside a Crystal formula literal: double the
  /// quotes (a backslash is no escape there and stays), and rewrite CR/LF as a chained
  /// <c>ChrW(13) &amp; ChrW(10)</c> concatenation so the rendered text keeps
  /// its newlines.
  /// </summary>
  private static string SanitiseString(string value)
  {
    value = value.Replace("\"", "\"\"");
    // CRLF is folded first so that it becomes one break rather than two.
    value = value.Replace("\r\n", "\n").Replace('\r', '\n');
    // Each break closes the current quoted literal, appends ChrW(13) & ChrW(10), and reopens the
    // quote, so the value must sit inside a double-quoted literal.
    if (value.Contains('\n'))
      value = string.Join(
        "\" & ChrW(13) & ChrW(10) & \"",
        value.Split('\n')
      );
    return value;
  }

  /// <summary>Return the FormulaField with the given name, or null.</summary>
  private static dynamic? FindFormula(dynamic report, string name)
  {
    var formulas = report.FormulaFields;
    try
    {
      var count = (int)formulas.Count;
      // COM collections here are 1-based.
      for (var i = 1; i <= count; i++)
      {
        dynamic f = formulas.Item(i);
        var found = false;
        try
        {
          // Matching trims both names and ignores case, and the first match wins.
          if (
            string.Equals(
              ((string)f.FormulaFieldName).Trim(),
              name.Trim(),
              StringComparison.OrdinalIgnoreCase
            )
          )
          {
            found = true;
            return f;
          }
        }
        finally
        {
          // Only non-matching items are released; the returned field belongs to the caller, who
          // must release it.
          if (!found)
            Release(f);
        }
      }
      return null;
    }
    finally
    {
      Release(formulas);
    }
  }

  /// <summary>
  /// Set Suppress on every field object in the named section that displays
  /// the given formula field.
  /// </summary>
  public void SuppressFormulaFields(string section, string formula, bool suppress)
  {
    dynamic? sections = null;
    dynamic? s = null;
    dynamic? objs = null;
    try
    {
      sections = _report.Sections;
      s = sections.Item(section);
      objs = s.ReportObjects;
      var n = (int)objs.Count;
      for (var i = 1; i <= n; i++)
      {
        dynamic? o = objs.Item(i);
        try
        {
          if ((int)o.Kind != FieldObject)
            continue;

          dynamic? f = o.Field;
          try
          {
            if ((int)f.Kind != FormulaField)
              continue;
            // Unlike FindFormula, this comparison does not trim the names.
            if (
              string.Equals(
                (string)f.FormulaFieldName,
                formula,
                StringComparison.OrdinalIgnoreCase
              )
            )
              o.Suppress = suppress;
          }
          finally
          {
            Release(f);
          }
        }
        finally
        {
          Release(o);
        }
      }
    }
    finally
    {
      // Release runs in reverse order of acquisition, and may get null when a lookup failed before
      // an object was obtained.
      Release(objs);
      Release(s);
      Release(sections);
    }
  }

  /// <summary>
  /// Set the paper orientation: landscape (2) or portrait (1).
  /// </summary>
  public void SetLandscape(bool landscape) => _report.PaperOrientation = landscape ? 2 : 1;
}
