/*
 * Converts dates to fixed yyyy-MM-dd day keys, parses and shifts them, and checks that a list of
 * coverage ranges is ordered and well formed by comparing those keys as strings.
 */
using System.Globalization;

namespace ValriNor.Core;

public static class UsageDays
{
    public static string Key(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Takes the local calendar day, so the same instant can give different keys in different time
    /// zones.
    /// </summary>
    public static string Key(DateTimeOffset date) => Key(date.LocalDateTime.Date);
    public static bool IsKey(string? key) =>
        key is not null && key.Length == 10 &&
        DateTime.TryParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);
    public static DateTime Date(string key) =>
        DateTime.ParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns an empty string instead of throwing when the key is invalid.
    /// </summary>
    public static string Shift(string key, int days) =>
        IsKey(key) ? Key(Date(key).AddDays(days)) : "";

    /// <summary>
    /// Ordinal comparison of these ten-character keys follows date order; an empty list counts as
    /// valid.
    /// </summary>
    public static bool IsValid(IReadOnlyList<UsageCoverageRange> ranges)
    {
        for (var i = 0; i < ranges.Count; i++)
        {
            var range = ranges[i];
            if (!IsKey(range.From) || range.Source is not (UsageCoverageRange.History or UsageCoverageRange.Tally)) return false;
            if (range.To is null)
            {
                // Only the last range may be open-ended.
                if (i != ranges.Count - 1) return false;
            }
            else if (!IsKey(range.To) || string.CompareOrdinal(range.To, range.From) < 0)
                return false;
            if (i > 0)
            {
                var previous = ranges[i - 1];
                // A range may start on the day the previous one ends.
                if (previous.To is null ||
                    string.CompareOrdinal(range.From, previous.From) < 0 ||
                    string.CompareOrdinal(range.From, previous.To) < 0)
                    return false;
            }
        }
        return true;
    }
}

public sealed record UsageDayTotals(
    int Dictations,
    int Words,
    int TimedDictations,
    int TimedWords,
    int SpokenWords,
    double RecordingSeconds,
    double ProcessingSeconds);
