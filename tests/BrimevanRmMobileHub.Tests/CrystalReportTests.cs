/*
 * Tests the CrystalReport wrapper against the plain Engine model. Each test builds a fresh report
 * through Open, calls wrapper methods, and checks the fields those calls left on the model or the
 * calls it logged. Printers come from a fake lpstat placed first on PATH, which prints files that
 * a test writes next to it.
 */
using Brimevan.Rm.MobileHub.Service;

namespace BrimevanRmMobileHub.Tests;

public class CrystalReportTests
{
    private static readonly string Lpstat = Directory.CreateTempSubdirectory("lpstat").FullName;

    static CrystalReportTests()
    {
        // An lpstat on the PATH that prints what the tests wrote beside it, as CUPS's would.
        File.WriteAllText(Path.Combine(Lpstat, "lpstat"), "#!/bin/sh\ncat \"$(dirname \"$0\")/lpstat$1\"\n");
        // 0b111_101_101 is octal 755: the owner can read, write and run the script, and everyone
        // else can read and run it.
        File.SetUnixFileMode(Path.Combine(Lpstat, "lpstat"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", Lpstat + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Section PH holds an object with a padded name and an object filled with PH's own colour.
    /// Section D holds the Amount database field, the Due formula field and the subreport object.
    /// The subreport has one Total formula.
    /// </summary>
    private static (Report Engine, CrystalReport Report) Open()
    {
        var sub = new Report
        {
            Sections = { new Section { Name = "D", ReportObjects = { new Obj { Kind = 2, Text = "Tax invoice" } } } },
            FormulaFields = { new Formula { FormulaFieldName = "Total", ValueType = 8 } }
        };
        var engine = new Report
        {
            Sections =
            {
                new Section
                {
                    Name = "PH", BackColor = 0xC0C0C0,
                    ReportObjects = { new Obj { Kind = 2, Name = " Title ", Text = "Tax invoice 1" }, new Obj { Kind = 4, FillColor = 0xC0C0C0 } }
                },
                new Section
                {
                    Name = "D",
                    ReportObjects =
                    {
                        new Obj { Kind = 1, Name = "Amount", Field = new Field { Kind = 1, Name = "Amount", TableAliasName = "Sales", DatabaseFieldName = "Amount" } },
                        new Obj { Kind = 1, Name = "Due", Field = new Field { Kind = 2, Name = "@Due", FormulaFieldName = "Due" } },
                        new Obj { Kind = 5, SubreportName = "Lines sub" }
                    }
                }
            },
            FormulaFields =
            {
                new Formula { FormulaFieldName = "When", ValueType = 10 }, new Formula { FormulaFieldName = "Stamp", ValueType = 16 },
                new Formula { FormulaFieldName = "Price", ValueType = 7 }, new Formula { FormulaFieldName = "Qty", ValueType = 8 },
                new Formula { FormulaFieldName = "Paid", ValueType = 9 }, new Formula { FormulaFieldName = "Note", ValueType = 14 }
            },
            Subreports = { ["Lines sub"] = sub }
        };
        // Any file that exists stands for the .rpt template.
        return (engine, CrystalReport.Open(new Engine(engine), typeof(CrystalReportTests).Assembly.Location, "Invoice"));
    }

    [Fact]
    public void OpenGoesQuietUnderTheTitleAndRefusesAMissingTemplate()
    {
        var (engine, report) = Open();
        // Opening is expected to set the title and turn off the three flags, which the model
        // starts as true.
        Assert.Equal(("Invoice", false, false, false),
            (engine.ReportTitle, engine.EnableParameterPrompting, engine.DisplayProgressDialog, engine.MorePrintEngineErrorMessages));
        report.Quiet(false);
        Assert.True(engine.EnableParameterPrompting && engine.DisplayProgressDialog);
        Assert.Throws<FileNotFoundException>(() => CrystalReport.Open(new Engine(engine), "/nowhere/invoice.rpt", "Invoice"));
    }

    [Fact]
    public void FormulaValuesAreWrittenInTheReportsFormulaSyntax()
    {
        var (engine, report) = Open();
        // ' when ' is expected to reach the When formula despite the spaces and case; true means a
        // formula was found.
        Assert.True(report.SetFormula(" when ", new DateTime(2024, 3, 5)));
        report.SetFormula("Stamp", new DateTime(2024, 3, 5, 14, 30, 9));
        // Numbers are expected as integer fractions: 1.25 gives 125/100 and the int 3 gives
        // 3000/1000.
        report.SetFormula("Price", 1.25m);
        report.SetFormula("Qty", 3);
        report.SetFormula("Paid", false);
        // Inner quotes are expected doubled and backslashes kept, with CR and LF written as
        // ChrW(13) and ChrW(10) joined by &.
        report.SetFormula("Note", "Say \"hi\" C:\\Temp\r\nbye");
        Assert.False(report.SetFormula("Missing", 1));
        Assert.Equal(["Date(2024,3,5)", "DateTime(2024,3,5,14,30,9)", "125/100", "3000/1000", "No",
            "\"Say \"\"hi\"\" C:\\Temp\" & ChrW(13) & ChrW(10) & \"bye\""], engine.FormulaFields.Select(f => f.Text));

        // 'lines' is expected to find the subreport 'Lines sub' and 'total' its Total formula; a
        // name matching no subreport gives false.
        Assert.True(report.SetFormulaInSubreports("lines", "total", 2m));
        Assert.False(report.SetFormulaInSubreports("other", "total", 1));
        Assert.Equal("2000/1000", engine.Subreports["Lines sub"].FormulaFields[0].Text);
    }

    [Fact]
    public void SelectPrinterKeepsTheOrientationAndPrintRefusesAPortThatAsksWhereToSave()
    {
        // The script prints lpstat$1, so 'lpstat -v' reads lpstat-v. Save's port nul:,FILE: is the
        // one Print must refuse.
        File.WriteAllText(Path.Combine(Lpstat, "lpstat-v"), "device for Office: ipp://office\ndevice for Save: nul:,FILE:\n");
        File.WriteAllText(Path.Combine(Lpstat, "lpstat-d"), "system default destination: Office\n");
        var (engine, report) = Open();

        Assert.Equal("Office", report.SelectPrinter(""));
        // The model's SelectPrinter sets orientation to 1, so 2 shows the wrapper restored the
        // earlier value.
        Assert.Equal(2, engine.PaperOrientation);
        report.Print(2);
        Assert.Equal("Save", report.SelectPrinter("save"));
        Assert.Throws<CrystalPrinterException>(() => report.Print(1));
        // Print(1) on Save throws before PrintOut reaches the model, so only one PrintOut is
        // logged.
        Assert.Equal(["SelectPrinter Office ipp://office", "PrintOut 2", "SelectPrinter Save nul:,FILE:"], engine.Calls);

        File.WriteAllText(Path.Combine(Lpstat, "lpstat-v"), "");
        Assert.Throws<InvalidOperationException>(() => report.SelectPrinter("Office"));
    }

    [Fact]
    public void SortFieldsAndGroupsAreSetOnlyOnAFieldThatIsFound()
    {
        var (engine, report) = Open();
        var amount = engine.Sections[1].ReportObjects[0].Field;

        // The padded lower-case name still finds Amount, and descending is expected as
        // SortDirection 1.
        Assert.True(report.SetSortField(" amount ", ascending: false, level: 0));
        Assert.Same(amount, engine.RecordSortFields[0].Field);
        Assert.Equal(1, engine.RecordSortFields[0].SortDirection);
        Assert.False(report.SetSortField("Nope", true, 0));
        Assert.False(report.SetSubreportSortField("Missing", "Amount", true, 0));

        // ' sales ' is expected to match the field's TableAliasName 'Sales' despite the spaces and
        // case.
        Assert.True(report.SetGroup("GH1", "AMOUNT", " sales "));
        Assert.Same(amount, engine.Areas[0].GroupConditionField);
        // For the formula field Due the table argument is not checked.
        Assert.True(report.SetGroup("GH1", "due", "any table"));
        Assert.Same(engine.Sections[1].ReportObjects[1].Field, engine.Areas[0].GroupConditionField);
        Assert.False(report.SetGroup("GH1", "Amount", "Orders"));
        Assert.False(report.SetGroup("GH1", "", "Sales"));
    }

    [Fact]
    public void SectionColoursAndSuppression()
    {
        var (engine, report) = Open();
        // D ends with 0x00EEFF because the copy runs after PH's colour is set; suppressing PH
        // leaves D shown.
        report.SetSectionBackColor("PH", 0x00EEFF);
        report.CopySectionBackColor("PH", "D");
        report.SuppressSection("PH");
        report.SuppressFormulaFields("D", "DUE", true);

        Assert.Equal((0x00EEFF, true, false), (engine.Sections[1].BackColor, engine.Sections[0].Suppress, engine.Sections[1].Suppress));
        Assert.Equal([false, true, false], engine.Sections[1].ReportObjects.Select(o => o.Suppress));
    }

    [Fact]
    public void TextIsReplacedInTheReportAndItsSubreports()
    {
        var (engine, report) = Open();
        // Replacement works on part of a text, so 'Tax invoice 1' becomes 'Quote 1', and the
        // subreport's text changes too.
        report.ReplaceText("Tax invoice", "Quote");
        Assert.Equal("Quote 1", engine.Sections[0].ReportObjects[0].Text);
        Assert.Equal("Quote", engine.Subreports["Lines sub"].Sections[0].ReportObjects[0].Text);

        // 'title' is expected to find the object named ' Title ' despite the spaces and case.
        Assert.True(report.SetText("title", "Receipt"));
        Assert.False(report.SetText("Footer", "x"));
        Assert.Equal("Receipt", engine.Sections[0].ReportObjects[0].Text);

        report.RemoveShading();
        Assert.Equal(0xFFFFFF, engine.Sections[0].ReportObjects[1].FillColor);
    }
}
