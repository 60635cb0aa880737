/*
 * Runs one Crystal Reports job in its own process: it reads job.json from a folder, starts the
 * Crystal runtime through COM, applies the job's steps to the report, prints it or exports a PDF,
 * and writes result.json. Main either runs a named folder directly or hands off to Spare, which
 * starts the runtime and optionally warms up before reading the real folder from standard input.
 * Job wraps the work in a DialogGuard, turns each exception into a result kind and message, and
 * lets a closed dialog override the outcome. Logger.Lines is pointed at the result's log first, so
 * logged lines end up in result.json.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Crystal;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Crystal;

/// <summary>
///     <para>
///         The process that runs Crystal: one job in, one result out, and it ends right after
///         writing the result.
///     </para>
///     <para>
///         Two modes. With a folder it runs the job in that folder; without one, under a
///         debugger, it runs the newest job the Hub kept. "--spare" starts its own Runtime,
///         optionally warms up on the folder it is given, and waits for the job's folder on its
///         standard input.
///     </para>
/// </summary>
internal static class Program
{
    private static readonly string[] ProgIds = { "CrystalRuntime.Application.11", "CrystalRuntime.Application" };

    private const uint FailCriticalErrors = 0x0001;
    private const uint NoGpFaultErrorBox = 0x0002;
    private const uint NoOpenFileErrorBox = 0x8000;

    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
    private static extern void MoveMemory(nint dest, nint src, nint count);

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);

    [STAThread]
    private static int Main(string[] args)
    {
        // Turns off the system's critical-error, fault and open-file message boxes, so a failure
        // ends the process instead of leaving a box waiting on screen.
        _ = SetErrorMode(FailCriticalErrors | NoGpFaultErrorBox | NoOpenFileErrorBox);

        if (args is { Length: >= 1 } && args[0] == "--spare")
        {
            return Spare(args.Length > 1 ? args[1] : null);
        }

        if (CrystalJob.Switch("BRIMEVAN_CRYSTAL_DEBUG") && !Debugger.IsAttached)
        {
            _ = Debugger.Launch();
        }

        // The folder comes from a single argument; with no argument and a debugger attached, it is
        // the newest kept job. Any other count of arguments gives null, and a null or missing
        // folder exits with 2.
        var folder = args.Length == 1 ? args[0] : Debugger.IsAttached ? NewestKeptJob() : null;

        return folder is null || !Directory.Exists(folder) ? 2 : Job(folder, new CrystalResult(), null, null);
    }

    /// <summary>
    ///     A Crystal that has been started, warmed up on a throwaway job when one is given, and
    ///     left waiting for the folder of the real job on standard input.
    /// </summary>
    private static int Spare(string? warmUp)
    {
        var result = new CrystalResult();
        // Pointed at the result before the runtime starts, so the startup log is part of the
        // answer the job later writes.
        Logger.Lines = result.Log;

        object? application = null;
        JobFailed? notStarted = null;

        try
        {
            application = Runtime();
        }
        catch (JobFailed failed)
        {
            // A failed start is kept rather than thrown; Job throws it later inside its guarded
            // block, so it is reported in result.json like any other failure.
            notStarted = failed;
        }
        catch (Exception ex)
        {
            notStarted = new JobFailed(CrystalErrorKind.Crystal, Flat(ex.Message));
        }

        // The results are discarded: these calls run the serializer once for both types before the
        // job arrives.
        _ = JsonSerializer.Deserialize<CrystalJob>("{}", CrystalJob.Json);
        _ = JsonSerializer.Serialize(result, CrystalJob.Json);

        if (warmUp is not null)
        {
            if (application is not null)
            {
                WarmUp(application, warmUp);
            }

            try
            {
                // The warm-up folder is deleted whether or not the warm-up ran; a folder that
                // cannot be removed is left behind without failing the spare.
                Directory.Delete(warmUp, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        string? line;

        using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
        {
            line = input.ReadLine();
        }

        // End of input, or a line that is not an existing folder, releases the runtime and exits
        // with 2 without writing a result.
        if (line is null || !Directory.Exists(line))
        {
            if (application is not null)
            {
                _ = Marshal.FinalReleaseComObject(application);
            }

            return 2;
        }

        return Job(line, result, application, notStarted);
    }

    private static void WarmUp(object application, string folder)
    {
        var clock = Stopwatch.StartNew();
        DialogGuard? guard = null;
        CrystalReport? report = null;

        try
        {
            var job = Read(folder);
            guard = new DialogGuard(job.CloseDialogsAfterSeconds);
            guard.Start();
            _ = Make(application, job, folder, out report, warmUp: true);
            // Disposed here and set to null, so the finally block does not dispose it a second
            // time.
            report!.Dispose();
            report = null;
            Logger.Log($"Warmed up on {job.Title} in {clock.ElapsedMilliseconds} ms.");
        }
        catch (Exception ex)
        {
            Logger.Log($"Could not warm up ({Flat(ex.Message)}); the job starts the rest.");
        }
        finally
        {
            guard?.Stop();

            try
            {
                report?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        // A dialog closed during the warm-up is only logged; it does not fail the spare or the job
        // that follows.
        if (guard?.Closed is { Count: > 0 })
        {
            Logger.Log($"The warm-up closed Crystal's '{guard.Closed[0].Title}' window.");
        }
    }

    private static int Job(string folder, CrystalResult result, object? application, JobFailed? notStarted)
    {
        Logger.Lines = result.Log;
        var clock = Stopwatch.StartNew();
        DialogGuard? guard = null;
        CrystalReport? report = null;

        try
        {
            var job = Read(folder);
            // Runs after job.json is read and before the guard starts, so a test crash or hang
            // happens with the job already read.
            TestHook();

            guard = new DialogGuard(job.CloseDialogsAfterSeconds);
            guard.Start();

            if (notStarted is not null)
            {
                // Thrown after the guard starts, so the spare's startup failure goes through the
                // same catch blocks and fills the same result fields as a failure here.
                throw notStarted;
            }

            // Started here only when no spare handed one in.
            application ??= Runtime();
            result.Printer = Make(application, job, folder, out report);
            result.Success = true;
        }
        catch (JobFailed failed)
        {
            result.Kind = failed.Kind;
            result.Error = failed.Message;
        }
        catch (CrystalPrinterException failed)
        {
            result.Kind = CrystalErrorKind.Printer;
            result.Error = failed.Message;
        }
        catch (Exception failed)
        {
            result.Kind = CrystalErrorKind.Crystal;
            result.Error = Flat(failed.Message);
        }
        finally
        {
            guard?.Stop();
        }

        // A closed dialog overrides the outcome even when the report was made: Success turns
        // false, the kind becomes Dialog, and any earlier error moves to the log. Example: a
        // closed 'Printer' window with text 'Out of paper' and Seconds 10 gives "Crystal opened a
        // 'Printer' window (Out of paper) on the Hub PC, where nobody can answer it, so it was
        // closed after 10 seconds".
        if (guard?.Closed is { Count: > 0 })
        {
            if (result.Error is not null)
            {
                result.Log.Add(@"Crystal said: " + result.Error);
            }

            var dialog = guard.Closed[0];
            result.Dialogs = guard.Closed;
            result.Success = false;
            result.Kind = CrystalErrorKind.Dialog;
            result.Error = $@"Crystal opened a '{dialog.Title}' window" +
                           (dialog.Text.Length > 0 ? " (" + dialog.Text + ")" : "") +
                           $@" on the Hub PC, where nobody can answer it, so it was closed after {guard.Seconds} seconds";
        }

        result.ElapsedMs = clock.ElapsedMilliseconds;
        // The result is written before the report and runtime are released, so anything that hangs
        // or fails during release happens after result.json exists.
        Write(folder, result);

        try
        {
            report?.Dispose();
        }
        catch (Exception)
        {
        }

        if (application is not null)
        {
            _ = Marshal.FinalReleaseComObject(application);
        }

        if (Environment.GetEnvironmentVariable("BRIMEVAN_CRYSTAL_TEST") == "linger")
        {
            Thread.Sleep(Timeout.Infinite);
        }

        // Exits with 0 on success and 1 on any recorded failure; Main and Spare use 2 when there
        // is no folder.
        return result.Success ? 0 : 1;
    }

    private static CrystalJob Read(string folder)
    {
        CrystalJob? job;

        try
        {
            job = JsonSerializer.Deserialize<CrystalJob>(File.ReadAllText(Path.Combine(folder, "job.json")),
                CrystalJob.Json);
        }
        catch (Exception ex)
        {
            throw new JobFailed(CrystalErrorKind.Version, @"The Crystal program could not read the Hub's job: " + Flat(ex.Message));
        }

        if (job is null)
        {
            throw new JobFailed(CrystalErrorKind.Version, @"The Hub's job was empty.");
        }

        return job.Version != 1
            ? throw new JobFailed(CrystalErrorKind.Version,
                $@"The Hub and its Crystal program are from different builds (job {job.Version}, program {1}). Reinstall the Hub.")
            : job;
    }

    /// <summary>
    ///     The newest job folder under the Hub's data root that still holds its job.
    /// </summary>
    private static string? NewestKeptJob()
    {
        var root = Environment.GetEnvironmentVariable("BRIMEVAN_DATA_ROOT");
        var share = string.IsNullOrEmpty(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Brimevan", "RmMobileHub")
            : root!;
        var jobs = new DirectoryInfo(Path.Combine(share, "crystal"));

        // Picks the most recently created subfolder of crystal that still contains a job.json;
        // gives null when the crystal folder does not exist or holds none.
        return jobs.Exists
            ? jobs.EnumerateDirectories()
                .Where(d => File.Exists(Path.Combine(d.FullName, "job.json")))
                .OrderByDescending(d => d.CreationTimeUtc)
                .FirstOrDefault()?.FullName
            : null;
    }

    /// <summary>
    ///     Starts the Crystal Reports runtime by the first of its ProgIds that is registered.
    /// </summary>
    private static object Runtime()
    {
        var clock = Stopwatch.StartNew();

        // ProgIds are tried in order, the versioned one first; an unregistered one yields null
        // from GetTypeFromProgID, and the next is tried.
        foreach (var progId in ProgIds)
        {
            if (Type.GetTypeFromProgID(progId, throwOnError: false) is { } type)
            {
                var runtime = Activator.CreateInstance(type)!;
                Logger.Log($@"Crystal Reports runtime started ({progId}) in {clock.ElapsedMilliseconds} ms.");
                return runtime;
            }
        }

        throw new JobFailed(CrystalErrorKind.Missing,
            @"The Crystal Reports runtime RetailManager prints with is not installed on this PC. " +
            @"Install or repair RetailManager here, then try again.");
    }

    /// <summary>
    ///     Opens the report, applies the job's steps to it, and prints it, exports it as a PDF
    ///     or leaves it as it is, as the job says. Hands back the printer a step selected, if
    ///     any. During a warm-up a step that fails is skipped.
    /// </summary>
    private static string? Make(object application, CrystalJob job, string folder,
        out CrystalReport? report, bool warmUp = false)
    {
        var clock = Stopwatch.StartNew();
        report = CrystalReport.Open(application, job.Report, job.Title);

        if (!job.Quiet)
        {
            report.Quiet(false);
        }

        var open = clock.ElapsedMilliseconds;
        string? choice = null;
        var slow = new List<string>();

        foreach (var step in job.Steps)
        {
            var before = clock.ElapsedMilliseconds;

            try
            {
                // A step that returns a printer replaces the earlier choice, and steps returning
                // null keep it, so the last SelectPrinter wins.
                choice = Apply(report, step) ?? choice;
            }
            catch (Exception) when (warmUp)
            {
            }

            var took = clock.ElapsedMilliseconds - before;

            // Steps taking 50 ms or more are named in the log line; for example, a SetGroup taking
            // 120 ms adds 'SetGroup 120 ms'.
            if (took >= 50)
            {
                slow.Add($"{step.Op} {took} ms");
            }
        }

        var varied = clock.ElapsedMilliseconds;

        switch (job.Output)
        {
            case "print":
                report.Print(job.Copies);
                break;
            case "none":
                break;
            // Any other value, null included, exports out.pdf into the job's folder.
            default:
                report.ExportPdf(Path.Combine(folder, "out.pdf"));
                break;
        }

        // Times are split into opening, the steps and the output: with opening done at 300 ms,
        // steps done at 450 ms and the clock at 900 ms, the line reads opened in 300 ms, calls in
        // 150 ms, and output in 450 ms.
        Logger.Log($"{(warmUp ? "Warm-up on " : "")}{job.Title}: opened in {open} ms, the Hub's {job.Steps.Count} calls in {varied - open} ms" +
                   $"{(slow.Count > 0 ? " (" + string.Join(", ", slow) + ")" : "")}" +
                   $"{job.Output switch { "print" => $", printed in {clock.ElapsedMilliseconds - varied} ms.", "none" => ".", _ => $", PDF made in {clock.ElapsedMilliseconds - varied} ms." }}");
        return choice;
    }

    /// <summary>
    ///     One of the Hub's calls against the report. A step this build does not know means the
    ///     Hub and the program are from different builds.
    /// </summary>
    private static string? Apply(CrystalReport report, CrystalStep step)
    {
        switch (step.Op)
        {
            case "SetFormula":
                report.SetFormula(step.Name!, step.Value?.ToObject(), step.Subreport);
                break;
            case "SetFormulaText":
                report.SetFormulaText(step.Name!, step.Text ?? string.Empty, step.Subreport);
                break;
            case "SuppressFormulaFields":
                report.SuppressFormulaFields(step.Section!, step.Name, step.Flag ?? true);
                break;
            case "SetLandscape":
                report.SetLandscape(step.Flag ?? false);
                break;
            case "SetSectionBackColor":
                report.SetSectionBackColor(step.Section!, step.Number ?? 0);
                break;
            case "CopySectionBackColor":
                report.CopySectionBackColor(step.Section!, step.Name!);
                break;
            case "SuppressSection":
                report.SuppressSection(step.Section!, step.Flag ?? true);
                break;
            case "SetText":
                report.SetText(step.Name!, step.Text ?? string.Empty);
                break;
            case "WidenField":
                report.WidenField(step.Field!, step.Number ?? 0, step.Other ?? 0);
                break;
            case "RemoveShading":
                report.RemoveShading();
                break;
            case "ReplaceText":
                report.ReplaceText(step.Find!, step.Replacement ?? string.Empty);
                break;
            case "SetSubreportSortField":
                // Whether the sort field was found is ignored here, unlike SetSortField and
                // SetGroup.
                _ = report.SetSubreportSortField(step.Subreport!, step.Name!, step.Flag ?? true, step.Number ?? 0);
                break;
            case "SetSortField":
                Require(report.SetSortField(step.Field!, step.Flag ?? true, step.Number ?? 0), step);
                break;
            case "SetGroup":
                // A step with no section groups in section D, the same default the report
                // interface declares.
                Require(report.SetGroup(step.Area!, step.Field!, step.Table!, step.Section ?? "D"), step);
                break;
            case "SetFormulaInSubreports":
                _ = report.SetFormulaInSubreports(step.Subreport!, step.Name!, step.Value?.ToObject());
                break;
            case "SetDatabase":
                report.SetDatabase(step.Name!);
                break;
            case "SelectPrinter":
                return report.SelectPrinter(step.Name!);
            default:
                throw new JobFailed(CrystalErrorKind.Version,
                    @"The Crystal program does not know the step '" + step.Op + @"': the Hub and its Crystal program are from different builds. Reinstall the Hub.");
        }

        return null;
    }

    private static void Require(bool found, CrystalStep step)
    {
        // A missing field fails the job only when the step carries a FailMessage; otherwise the
        // step counts as done.
        if (!found && step.FailMessage is { } message)
        {
            throw new JobFailed(CrystalErrorKind.MissingField, message);
        }
    }

    /// <summary>
    ///     Written whole and renamed, so that the Hub only ever reads a finished answer.
    /// </summary>
    private static void Write(string folder, CrystalResult result)
    {
        var path = Path.Combine(folder, "result.json");
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(result, CrystalJob.Json));
        // The .tmp file is written first, and overwrite lets a result.json left from an earlier
        // run be replaced.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    ///     The test hook: makes the process crash or hang when the test variable asks for it.
    /// </summary>
    private static void TestHook()
    {
        switch (Environment.GetEnvironmentVariable("BRIMEVAN_CRYSTAL_TEST"))
        {
            case "crash":
                // Copies 16 bytes between addresses near zero, which raises an access violation
                // and ends the process.
                MoveMemory(16, 32, 16);
                break;
            case "hang":
                Thread.Sleep(Timeout.Infinite);
                break;
        }
    }

    internal static string Flat(string? text)
    {
        // Line breaks become spaces before trimming, so "a\r\nb " becomes "a  b" with two spaces,
        // keeping messages on one log line.
        return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
    }
}

/// <summary>
/// Carries a CrystalErrorKind with a message; Job copies both into the result.
/// </summary>
internal sealed class JobFailed : Exception
{
    public JobFailed(string kind, string message) : base(message)
    {
        Kind = kind;
    }

    public string Kind { get; }
}
