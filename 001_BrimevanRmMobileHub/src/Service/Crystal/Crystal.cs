using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace Brimevan.Rm.MobileHub.Service.Crystal;

/// <summary>
///     A job the Hub leaves for the Crystal program as job.json in the job's folder: the report,
///     the calls to make against it, and what to do with it afterwards.
/// </summary>
public sealed class CrystalJob
{
    /// <summary>
    /// How job.json is read and result.json written: camelCase names, read ignoring case, nulls
    /// left out.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Only 1 is accepted; a missing version reads as 0, so an empty job is never taken as valid.
    /// </summary>
    public int Version { get; set; }
    public string Report { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool Quiet { get; set; } = true;
    public List<CrystalStep> Steps { get; set; } = new();
    /// <summary>
    /// "print", "none", or anything else (or nothing) for a PDF in the job's folder.
    /// </summary>
    public string? Output { get; set; }
    public int Copies { get; set; } = 1;
    public int CloseDialogsAfterSeconds { get; set; }

    /// <summary>
    /// Whether an environment variable is switched on: "1" or "true", in any case.
    /// </summary>
    public static bool Switch(string environmentVariable)
    {
        var value = Environment.GetEnvironmentVariable(environmentVariable);
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
///     One call against a report, as the Hub asks the Crystal program to make it. Op names the
///     call; the other members carry its arguments.
/// </summary>
public sealed class CrystalStep
{
    /// <summary>
    /// Op picks the call in Program.Apply; a name the program does not know fails the job as a
    /// version mismatch rather than being skipped.
    /// </summary>
    public string Op { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Subreport { get; set; }
    public string? Section { get; set; }
    public string? Field { get; set; }
    public string? Table { get; set; }
    public string? Area { get; set; }
    public string? Text { get; set; }
    public string? Find { get; set; }
    public string? Replacement { get; set; }
    /// <summary>
    /// Carried as a kind and text pair so the value keeps its type across the JSON file; ToObject
    /// turns it back.
    /// </summary>
    public CrystalValue? Value { get; set; }
    public bool? Flag { get; set; }
    public int? Number { get; set; }
    public int? Other { get; set; }
    public string? FailMessage { get; set; }
}

/// <summary>
///     A formula's value carried as text rather than as a .NET object, so a date and a decimal
///     survive the crossing between processes as themselves and not as whatever the JSON
///     writer prints them as.
/// </summary>
public sealed class CrystalValue
{
    /// <summary>
    /// "null" is also what any unknown kind reads back as, so ToObject gives null for both.
    /// </summary>
    public string Kind { get; set; } = "null";
    public string? Text { get; set; }

    public static CrystalValue From(object? value)
    {
        // Every integer type narrower than ulong becomes "long", so an int read back arrives as a
        // long. Dates use the round-trip "O" form so the Kind survives, and doubles use "R" so 0.1
        // comes back as exactly the same double.
        return value switch
        {
            null => new CrystalValue(),
            string s => new CrystalValue { Kind = "string", Text = s },
            bool b => new CrystalValue { Kind = "bool", Text = b ? "true" : "false" },
            DateTime d => new CrystalValue { Kind = "date", Text = d.ToString("O", CultureInfo.InvariantCulture) },
            decimal m => new CrystalValue { Kind = "decimal", Text = m.ToString(CultureInfo.InvariantCulture) },
            byte or sbyte or short or ushort or int or uint or long => new CrystalValue
            {
                Kind = "long", Text = Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)
            },
            float or double => new CrystalValue
            {
                Kind = "double", Text = Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)
            },
            _ => new CrystalValue { Kind = "string", Text = Convert.ToString(value, CultureInfo.InvariantCulture) }
        };
    }

    public object? ToObject()
    {
        return Kind switch
        {
            "string" => Text ?? string.Empty,
            "bool" => Text == "true",
            "date" => DateTime.Parse(Text!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            "decimal" => decimal.Parse(Text!, CultureInfo.InvariantCulture),
            "long" => long.Parse(Text!, CultureInfo.InvariantCulture),
            "double" => double.Parse(Text!, CultureInfo.InvariantCulture),
            _ => null
        };
    }
}

/// <summary>
///     An answer to a job, left where the Hub can find it. Success says whether the report was
///     made; the kind and the message say why when it was not; the log is what the program
///     wrote while it ran.
/// </summary>
public sealed class CrystalResult
{
    public bool Success { get; set; }
    public string? Kind { get; set; }
    public string? Error { get; set; }
    public string? Printer { get; set; }
    public long ElapsedMs { get; set; }
    /// <summary>
    /// Stays empty unless the dialog guard closed a window; Job then replaces it with the guard's
    /// list.
    /// </summary>
    public List<CrystalDialog> Dialogs { get; set; } = new();
    public List<string> Log { get; set; } = new();
}

public sealed class CrystalDialog
{
    public string Title { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

public static class CrystalErrorKind
{
    public const string Crystal = "crystal";
    public const string MissingField = "missing-field";
    public const string Dialog = "dialog";
    public const string Printer = "printer";
    public const string Version = "version";
    public const string Timeout = "timeout";
    public const string Crashed = "crashed";
    public const string Missing = "missing";
}
