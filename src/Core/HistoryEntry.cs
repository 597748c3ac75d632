/*
 * Turns dictation history into usage totals. Each entry is checked and reduced to a usage record
 * of word counts and timing, and records inside a date window are summed into words, time spent
 * and time saved. Entries that fail the checks are left out.
 */
namespace ValriNor.Core;

public sealed record HistoryEntry(
    string Id,
    DateTimeOffset Date,
    string Raw,
    string Text,
    string Mode,
    string Engine,
    string Target,
    double Seconds,
    long ProcessingMs,
    string Note = "")
{
    /// <summary>
    /// The text went through a rewrite (full, light or local cleanup) rather than being kept as
    /// transcribed or translated.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Rewritten => Enum.TryParse<RewriteMode>(Mode, out var mode) && Enum.IsDefined(mode) && mode != RewriteMode.None;
}

public sealed record UsageRecord(
    string Id,
    DateTimeOffset Date,
    int Words,
    int SpokenWords,
    double Seconds,
    long ProcessingMs)
{
    public static UsageRecord? From(HistoryEntry item)
    {
        // Enum.TryParse also accepts numeric strings that name no member, so Enum.IsDefined is
        // needed to reject an engine such as "7".
        if (item == null || item.Text == null || item.Raw == null || string.IsNullOrWhiteSpace(item.Id) || !Enum.TryParse<RecognitionEngine>(item.Engine, out var engine) || !Enum.IsDefined(engine))
            return null;
        var words = UsageSummary.CountWords(item.Text);
        if (words <= 0)
            return null;
        // Bad timing does not drop the entry: its words still count, but the zeroed seconds keep
        // it out of the timed totals in FromUsage.
        var timed = double.IsFinite(item.Seconds) && item.Seconds > 0 && item.ProcessingMs >= 0;
        return new UsageRecord(item.Id, item.Date, words, UsageSummary.CountWords(item.Raw), timed ? item.Seconds : 0, timed ? item.ProcessingMs : 0);
    }
}

public sealed record UsageSummary(
    int Words,
    double DictationSeconds,
    double ProcessingSeconds,
    double? SavedSeconds,
    int Dictations,
    double? SpeakingWordsPerMinute)
{
    public static int CountWords(string text)
        => System.Text.RegularExpressions.Regex.Matches(
            text,
            @"[\p{IsCJKUnifiedIdeographs}]|[\p{L}\p{N}-[\p{IsCJKUnifiedIdeographs}]]+(?:['’][\p{L}]+)?",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant).Count;

    public static UsageSummary From(
        IEnumerable<HistoryEntry> entries,
        DateTimeOffset? after = null,
        DateTimeOffset? now = null)
    {
        return FromUsage(entries.Select(UsageRecord.From).OfType<UsageRecord>(), after, now);
    }

    public static UsageSummary FromUsage(
        IEnumerable<UsageRecord> records,
        DateTimeOffset? after = null,
        DateTimeOffset? now = null)
    {
        var end = now ?? DateTimeOffset.Now;
        // Both date bounds are inclusive, and DistinctBy keeps only the first record for each Id.
        var selected = records.Where(x => !string.IsNullOrWhiteSpace(x.Id) && x.Words > 0 && x.Date <= end && x.Date >= (after ?? DateTimeOffset.MinValue)).DistinctBy(x => x.Id).ToArray();
        var timed = selected.Where(x => double.IsFinite(x.Seconds) && x.Seconds > 0 && x.ProcessingMs >= 0 && x.SpokenWords >= 0).ToArray();
        var dictation = timed.Sum(x => x.Seconds);
        var processing = timed.Sum(x => x.ProcessingMs / 1000.0);
        var words = selected.Sum(x => x.Words);
        // Saved time allows 60 seconds per 45 timed words, then subtracts dictation and
        // processing: 90 words, 60 s spoken and 10 s processing give 120 - 70 = 50 s. Speaking
        // rate is spoken words per dictated minute. Dictations also counts untimed records.
        return new UsageSummary(words, dictation, processing, timed.Length == 0 ? null : timed.Sum(x => x.Words) / 45.0 * 60 - dictation - processing, selected.Length, dictation <= 0 ? null : timed.Sum(x => x.SpokenWords) / dictation * 60);
    }
}
