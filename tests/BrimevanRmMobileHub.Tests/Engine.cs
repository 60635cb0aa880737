// A plain object model of the report engine, just the members CrystalReport calls (public types, int numbers,
// 1-based collections), so the wrapper's rules can be tested where the engine is not installed.
namespace BrimevanRmMobileHub.Tests;

/// <summary>
/// Col&lt;T&gt; adds the engine's Item lookup, by 1-based position or by Name, to the List-based
/// collections. Engine hands back the one Report it was built with. Report logs SelectPrinter and
/// PrintOut in Calls, so tests can see what reached the engine.
/// </summary>
public class Col<T> : List<T>
{
    public T Item(int index) => this[index - 1];
    /// <summary>
    /// Name is read through dynamic and compared exactly, so case matters, and First throws when
    /// nothing matches.
    /// </summary>
    public T Item(string name) => this.First(x => (string)((dynamic)x!).Name == name);
}

public class Engine(Report report)
{
    public Report OpenReport(string path, int how) => report;
}

public class Report
{
    public string ReportTitle = "";
    public bool EnableParameterPrompting = true, DisplayProgressDialog = true, MorePrintEngineErrorMessages = true;
    public int PaperOrientation = 2;
    public Col<Section> Sections = new();
    public Col<Formula> FormulaFields = new();
    /// <summary>
    /// Seeded with one sort field and one GH1 area, so the wrapper's first-level lookups find an
    /// item.
    /// </summary>
    public Col<SortField> RecordSortFields = new() { new SortField() };
    public Col<Area> Areas = new() { new Area { Name = "GH1" } };
    public Dictionary<string, Report> Subreports = new();
    public List<string> Calls = new();

    public Report OpenSubreport(string name) => Subreports[name];

    /// <summary>
    /// Overwrites the orientation with 1, which lets tests tell whether the wrapper restores the
    /// previous value.
    /// </summary>
    public void SelectPrinter(string driver, string name, string port)
    {
        Calls.Add($"SelectPrinter {name} {port}");
        PaperOrientation = 1;
    }

    public void PrintOut(bool prompt, int copies) => Calls.Add($"PrintOut {copies}");
}

public class Section
{
    public string Name = "";
    public int BackColor;
    public bool Suppress;
    public Col<Obj> ReportObjects = new();
}

public class Obj
{
    public int Kind, FillColor;
    public string Name = "", Text = "", SubreportName = "";
    public Field? Field;
    public bool Suppress;
    public void SetText(string text) => Text = text;
}

public class Field
{
    public int Kind;
    public string Name = "", FormulaFieldName = "", TableAliasName = "", DatabaseFieldName = "";
}

public class Formula
{
    public string FormulaFieldName = "", Text = "";
    public int ValueType;
}

public class SortField
{
    public object? Field;
    public int SortDirection;
}

public class Area
{
    public string Name = "";
    public object? GroupConditionField;
}
