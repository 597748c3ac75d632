using System.Text.Json.Serialization;

namespace ValriNor.Core;

/// Required history range. Completion and compact-day acceptance are separate.
public sealed record UsageCoverageRange(string From, string To, string Source)
{
    /// <summary>
    /// Allowed values for UsageCoverageRange.Source.
    /// </summary>
    public const string History = "history";
    public const string Tally = "tally";
}

public sealed class UsageCoverageFile
{
    /// <summary>
    /// Format version of the coverage file, 1 unless the file says otherwise.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<UsageCoverageRange> Coverage { get; set; } = [];
}
