/*
 * Starts the built program as a child dotnet process on temporary job folders, then checks its
 * exit code and the result.json it writes. With no engine, the result is a failure of kind
 * missing. Each test's folders sit under one temporary root that Dispose removes.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Crystal;

namespace BrimevanRmMobileHub.Tests;

/// <summary>
///     The report program as it starts (dotnet BrimevanRmMobileHub.dll ...), where the report engine is not installed.
/// </summary>
public class ProgramTests : IDisposable
{
    /// <summary>
    /// A well-formed version 1 job; one test makes a version 2 job from it by text replacement.
    /// </summary>
    private const string Job = """
        {"version":1,"report":"invoice.rpt","title":"Invoice","output":"pdf","steps":[
          {"op":"SetFormula","name":"Total","value":{"kind":"decimal","text":"12.50"}},{"op":"SetLandscape","flag":true}]}
        """;

    private readonly string _root = Directory.CreateTempSubdirectory("rm001").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Folder(string? job)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, Path.GetRandomFileName())).FullName;
        if (job is not null) File.WriteAllText(Path.Combine(folder, "job.json"), job);
        return folder;
    }

    /// <summary>
    /// Writes at most one line to standard input, then closes it so the program sees end of input;
    /// a run longer than 60 seconds fails the test.
    /// </summary>
    private static int Run(string? stdin, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BrimevanRmMobileHub.dll"));
        args.ToList().ForEach(start.ArgumentList.Add);
        using var program = Process.Start(start)!;
        if (stdin is not null) program.StandardInput.WriteLine(stdin);
        program.StandardInput.Close();
        Assert.True(program.WaitForExit(60_000));
        return program.ExitCode;
    }

    private static string? Kind(string folder)
    {
        var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "result.json"))).RootElement;
        Assert.False(result.GetProperty("success").GetBoolean());
        return result.GetProperty("kind").GetString();
    }

    [Fact]
    public void AJobFolderGetsAResultSayingTheEngineIsMissing()
    {
        var folder = Folder(Job);
        Assert.Equal(1, Run(null, folder));
        Assert.Equal("missing", Kind(folder));
    }

    [Fact]
    public void SpareDeletesItsWarmUpFolderAndTakesTheJobFolderFromStandardInput()
    {
        var (warmUp, folder) = (Folder(Job), Folder(Job));
        // The job folder, given on standard input, gets the result, and the warm-up folder named
        // after --spare is deleted.
        Assert.Equal(1, Run(folder, "--spare", warmUp));
        Assert.Equal("missing", Kind(folder));
        Assert.False(Directory.Exists(warmUp));
    }

    [Fact]
    public void MistakesAnswerVersionOrEndWithExitCode2()
    {
        // An unknown version and truncated JSON are both expected to give kind version, not exit
        // code 2.
        var (version2, broken) = (Folder(Job.Replace("\"version\":1", "\"version\":2")), Folder("{\"version\":1,"));
        Assert.Equal((1, "version"), (Run(null, version2), Kind(version2)));
        Assert.Equal((1, "version"), (Run(null, broken), Kind(broken)));

        var empty = Folder(null);
        // Giving no folder, a folder that does not exist, --spare alone, or an extra argument ends
        // with exit code 2, and no result.json is written.
        Assert.Equal(2, Run(null));
        Assert.Equal(2, Run(null, Path.Combine(_root, "nowhere")));
        Assert.Equal(2, Run(null, "--spare"));
        Assert.Equal(2, Run(null, empty, "extra"));
        Assert.False(File.Exists(Path.Combine(empty, "result.json")));

        // A step only runs once the engine has opened the report, so this one is put to Program.Apply directly.
        var apply = typeof(CrystalReport).Assembly.GetType("Brimevan.Rm.MobileHub.Crystal.Program")!
            .GetMethod("Apply", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Invoke wraps what Apply throws in TargetInvocationException, so the checks use its
        // InnerException.
        var failed = Assert.Throws<TargetInvocationException>(() => apply.Invoke(null, [null, new CrystalStep { Op = "Print" }]))
            .InnerException!;
        Assert.Equal("version", failed.GetType().GetProperty("Kind")!.GetValue(failed));
        Assert.Contains("does not know the step 'Print'", failed.Message);
    }
}
