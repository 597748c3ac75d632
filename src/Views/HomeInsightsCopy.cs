/*
 * Fixed English text for the Home insights view, plus a few helpers that turn UsageInsights values
 * into sentences. Most members are constants. The methods build text from counts, activity levels,
 * dates and calendar cells. Detail picks its wording first by the cell's kind, then by gap and
 * coverage state, and reuses LevelName and ShortDate. All date formatting uses the current
 * culture, so month and weekday names follow the user's locale.
 */
using System;
using System.Linq;
using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>
/// All user-facing text for the Home insights, kept in one place so the exact words can be reviewed.
/// </summary>
internal static class HomeInsightsCopy
{
    public const string Heading = "Insights";

    public const string PeriodLabel = "Usage period";

    public const string Words = "Words dictated";
    public const string TimeSaved = "Est. time saved";
    public const string ExtraTime = "Est. extra time";
    public const string Speed = "Average speaking speed";
    public const string Total = "Total dictation time";
    public const string NotAvailable = "Not available yet";

    public const string MethodButton = "How the estimate works";
    public const string WordsHelp =
        "Words in the final text of your dictations, including text offered for copying. " +
        "Language-aware counts are approximate.";
    /// <summary>
    /// The 45 words per minute figure is written out in SavedHelp, ExtraHelp, MethodIntro,
    /// MethodComparison and Formula, so changing it means editing each of these strings.
    /// </summary>
    public const string SavedHelp =
        "Estimated time saved compared with typing at 45 words per minute, after recording and " +
        "processing. Choose ⓘ for the assumptions.";
    public const string ExtraHelp =
        "Estimated additional time compared with typing at 45 words per minute, including recording " +
        "and processing.";
    public const string NoTimingHelp = "No dictations with usable timing in this period.";
    public const string SpeedHelp =
        "Original spoken words per minute of recording, including pauses. Rewrites do not inflate " +
        "this number.";
    public const string TotalHelp =
        "Recorded time of dictations with usable timing. It includes pauses during a recording.";

    public const string ActiveDays = "Active days";
    public const string CurrentStreak = "Current streak";
    public const string LongestStreak = "Longest streak";
    public const string ShowList = "Show as list";
    public const string HideList = "Hide list";
    public const string EarlierWeeks = "Earlier weeks";
    public const string LaterWeeks = "Later weeks";
    public const string Less = "Less";
    public const string More = "More";
    public const string NoData = "No data";
    public const string GridLabel = "Activity over the past weeks. Use Show as list for the numbers.";
    public const string TallyOff = "Usage statistics are off. New dictations aren't counted.";

    public const string MethodTitle = "An estimate, made clear";
    public const string MethodClose = "Close estimate explanation";
    public const string MethodIntro =
        "We compare your output with typing at an assumed 45 words per minute, then subtract the " +
        "time spent recording and waiting for the result.";
    public const string MethodComparison =
        "45 wpm is a comparison, not a measurement of your typing speed. Slower dictations reduce " +
        "the total. If the total is negative, we show estimated extra time instead of a saving.";
    public const string MethodCounting =
        "Words use language-aware boundaries, including Chinese. Multilingual counts and the typing " +
        "comparison are approximate. Speaking pace uses the original speech before rewriting and " +
        "includes pauses.";
    public const string MethodScope =
        "Counts come from daily usage statistics kept on this computer: numbers only, no text. The " +
        "earliest days were copied once from the history saved on this computer when statistics " +
        "started. Deleting or clearing history later doesn't change these counts. Days with no " +
        "statistics show as No data.";

    /// <summary>
    /// Returns null for zero or negative counts; the null-forgiving operator only silences the
    /// nullable warning on the non-null return type. Exactly one gets singular wording. Larger
    /// counts are formatted by InsightsFormat.Count and use the plural "have" and "Their".
    /// </summary>
    public static string Excluded(int count)
    {
        return count switch
        {
            <= 0 => null!,
            1 => "1 dictation in this period has no usable timing. Its words are counted, but it is " +
                 "excluded from the time estimate.",
            _ => InsightsFormat.Count(count) + " dictations in this period have no usable timing. " +
                 "Their words are counted, but they are excluded from the time estimate.",
        };
    }

    /// <summary>
    /// Pairs each period with its label, running from the widest period to the narrowest.
    /// </summary>
    public static readonly (UsageInsights.Period Period, string Label)[] Periods =
    {
        (UsageInsights.Period.AllTime, "All time"),
        (UsageInsights.Period.Last30Days, "Last 30 days"),
        (UsageInsights.Period.Last7Days, "Last 7 days"),
        (UsageInsights.Period.Today, "Today"),
    };

    /// <summary>
    /// Levels at or below zero read as no activity, and every level from 4 up shares one name, so 4
    /// and 9 both give "Very high activity".
    /// </summary>
    public static string LevelName(int level) => level switch
    {
        <= 0 => "No activity",
        1 => "Light activity",
        2 => "Moderate activity",
        3 => "High activity",
        _ => "Very high activity",
    };

    /// <summary>
    /// The year is omitted only when the date falls in the same year as today. A date from any
    /// other year, earlier or later, gets a comma and the four-digit year.
    /// </summary>
    public static string ShortDate(DateTime date, DateTime today) =>
        date.ToString(date.Year == today.Year ? "MMM d" : "MMM d, yyyy",
            System.Globalization.CultureInfo.CurrentCulture);

    public static readonly string[] ListHeaders = ["Day", "Dictations", "Words", "Level"];

    /// <summary>
    /// Gives the full weekday name followed by month and day, with " · Today" appended only when
    /// the cell is flagged as today.
    /// </summary>
    public static string DateLine(UsageInsights.Cell cell) =>
        cell.Date.ToString("dddd, MMM d", System.Globalization.CultureInfo.CurrentCulture)
        + (cell.IsToday ? " · Today" : "");

    public static string Detail(
        UsageInsights.Cell cell,
        string firstCoverageDay,
        DateTime today)
    {
        switch (cell.Kind)
        {
            case UsageInsights.CellKind.NoData:
                // A gap takes priority over coverage. Without a gap, a null first coverage day
                // gives the bare NoData text. Otherwise that day's string is parsed by
                // UsageDays.Date and shown in short form.
                return cell.Gap
                    ? "No data · usage statistics were off"
                    : firstCoverageDay == null
                        ? NoData
                        : "No data · daily counts start " +
                          ShortDate(UsageDays.Date(firstCoverageDay), today);
            case UsageInsights.CellKind.Future:
                return "Not yet";
            default:
                // A day counted with both values at zero reads "No activity" instead of listing
                // zero counts. A single nonzero value leads to the full breakdown.
                if (cell.Dictations == 0 && cell.Words == 0)
                {
                    return "No activity";
                }

                // Segments are joined with " · ". For example, Dictations 1, Level 3 and
                // FromHistory true give "1 dictation", the words segment, "High activity" and
                // "From saved history", in that order. Only the dictation count has a singular
                // form; the words segment always says "words".
                return string.Join(" · ", new[]
                {
                    cell.Dictations == 1
                        ? "1 dictation"
                        : InsightsFormat.Count(cell.Dictations) + " dictations",
                    InsightsFormat.Count(cell.Words) + " words",
                    LevelName(cell.Level),
                }.Concat(cell.FromHistory ? new[] { "From saved history" } : []));
        }
    }

    /// <summary>
    /// The second line starts with the Unicode minus sign, not a hyphen, so it reads as
    /// subtraction.
    /// </summary>
    public static readonly string[] Formula =
    {
        "Time to type the final words at 45 wpm",
        "− recording time − processing time",
    };
}
