namespace ValriNor.Core;

/// <summary>
/// The Home page's usage model over Storage's usage records and coverage ranges: totals per period,
/// streaks, and the heat-map's weeks of day cells. Days are local calendar days (UsageDays.Key);
/// a day is counted when a coverage range holds it or a record falls on it.
/// </summary>
public sealed class UsageInsights
{
    public enum Period { AllTime, Last30Days, Last7Days, Today }

    public enum CellKind { Activity, NoData, Future }

    /// <summary>
    /// One day. Level is 0 for no activity, else 1–4 by the day's words against the busiest day.
    /// Gap marks a day without data after counting began (statistics were off); FromHistory a day
    /// whose counts were copied from saved history.
    /// </summary>
    public sealed record Cell(DateTime Date, CellKind Kind, int Level, int Dictations, int Words, bool IsToday, bool Gap, bool FromHistory);

    public sealed record Summary(
        int Words,
        double? EstimatedSavedSeconds,
        double? SpeakingWordsPerMinute,
        int TimedDictations,
        double RecordingSeconds,
        int ExcludedTimingCount,
        int ActiveDays);

    private readonly UsageRecord[] records;
    private readonly IReadOnlyList<UsageCoverageRange> coverage;
    private readonly DateTime today;
    private readonly string todayKey;
    private readonly Dictionary<string, UsageDayTotals> days;
    private readonly int busiest;
    private readonly DateTime firstDay;

    public UsageInsights(IReadOnlyList<UsageRecord> records, IReadOnlyList<UsageCoverageRange> coverage, DateTime today, DayOfWeek firstWeekday)
    {
        this.today = today.Date;
        todayKey = UsageDays.Key(this.today);
        this.coverage = coverage;
        FirstWeekday = firstWeekday;
        // As UsageSummary counts them: one record per id, with words, not dated after today.
        this.records = records.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Id) && x.Words > 0
                && string.CompareOrdinal(UsageDays.Key(x.Date), todayKey) <= 0)
            .DistinctBy(x => x.Id).ToArray();
        days = this.records.GroupBy(x => UsageDays.Key(x.Date)).ToDictionary(g => g.Key, g =>
        {
            var timed = g.Where(Timed).ToArray();
            return new UsageDayTotals(g.Count(), g.Sum(x => x.Words), timed.Length, timed.Sum(x => x.Words),
                timed.Sum(x => x.SpokenWords), timed.Sum(x => x.Seconds), timed.Sum(x => x.ProcessingMs / 1000.0));
        });
        busiest = days.Count == 0 ? 0 : days.Values.Max(x => x.Words);
        FirstCoverageDay = coverage.FirstOrDefault()?.From;
        var first = days.Keys.Append(FirstCoverageDay ?? todayKey).Append(todayKey).Min(StringComparer.Ordinal)!;
        this.firstDay = UsageDays.Date(first);
        TotalWeeks = (WeekStart(this.today) - WeekStart(this.firstDay)).Days / 7 + 1;
        (CurrentStreak, LongestStreak) = Streaks();
    }

    public DayOfWeek FirstWeekday { get; }
    /// <summary>The day counting began (the first coverage range's start), or null before any.</summary>
    public string? FirstCoverageDay { get; }
    /// <summary>Weeks from the one holding the first counted day to the current week.</summary>
    public int TotalWeeks { get; }
    /// <summary>Active days in a row up to today; today without a dictation yet doesn't break it.</summary>
    public int CurrentStreak { get; }
    public int LongestStreak { get; }

    private static bool Timed(UsageRecord x) => double.IsFinite(x.Seconds) && x.Seconds > 0 && x.ProcessingMs >= 0 && x.SpokenWords >= 0;

    private DateTime WeekStart(DateTime day) => day.AddDays(-(((int)day.DayOfWeek - (int)FirstWeekday + 7) % 7));

    public Summary Totals(Period period)
    {
        var from = period switch
        {
            Period.Today => todayKey,
            Period.Last7Days => UsageDays.Key(today.AddDays(-6)),
            Period.Last30Days => UsageDays.Key(today.AddDays(-29)),
            _ => ""
        };
        var selected = records.Where(x => string.CompareOrdinal(UsageDays.Key(x.Date), from) >= 0).ToArray();
        var summary = UsageSummary.FromUsage(selected, DateTimeOffset.MinValue, DateTimeOffset.MaxValue);
        var timed = selected.Count(Timed);
        return new Summary(summary.Words, summary.SavedSeconds, summary.SpeakingWordsPerMinute, timed,
            summary.DictationSeconds, summary.Dictations - timed, selected.Select(x => UsageDays.Key(x.Date)).Distinct().Count());
    }

    /// <summary>The last <paramref name="count"/> days, today first.</summary>
    public IEnumerable<Cell> RecentDays(int count)
    {
        for (var i = 0; i < count; i++) yield return Day(today.AddDays(-i));
    }

    /// <summary>
    /// <paramref name="columns"/> weeks of seven days each, starting on FirstWeekday, oldest first;
    /// the last column is the current week moved back <paramref name="offset"/> weeks.
    /// </summary>
    public List<List<Cell>> Weeks(int columns, int offset)
    {
        var last = WeekStart(today).AddDays(-7 * Math.Max(0, offset));
        var weeks = new List<List<Cell>>();
        for (var c = columns - 1; c >= 0; c--)
        {
            var start = last.AddDays(-7 * c);
            weeks.Add(Enumerable.Range(0, 7).Select(d => Day(start.AddDays(d))).ToList());
        }
        return weeks;
    }

    private UsageCoverageRange? Covering(string key) =>
        coverage.LastOrDefault(x => string.CompareOrdinal(key, x.From) >= 0 && string.CompareOrdinal(key, x.To ?? todayKey) <= 0);

    private Cell Day(DateTime date)
    {
        var key = UsageDays.Key(date);
        var isToday = key == todayKey;
        if (string.CompareOrdinal(key, todayKey) > 0) return new(date, CellKind.Future, 0, 0, 0, false, false, false);
        var range = Covering(key);
        days.TryGetValue(key, out var totals);
        if (range is null && totals is null)
            return new(date, CellKind.NoData, 0, 0, 0, isToday,
                FirstCoverageDay is not null && string.CompareOrdinal(key, FirstCoverageDay) > 0, false);
        var words = totals?.Words ?? 0;
        var level = words <= 0 || busiest <= 0 ? 0 : Math.Clamp((int)Math.Ceiling(4.0 * words / busiest), 1, 4);
        return new(date, CellKind.Activity, level, totals?.Dictations ?? 0, words, isToday, false, range?.Source == UsageCoverageRange.History);
    }

    private (int Current, int Longest) Streaks()
    {
        int longest = 0, run = 0;
        for (var day = firstDay; day <= today; day = day.AddDays(1))
        {
            run = days.ContainsKey(UsageDays.Key(day)) ? run + 1 : 0;
            longest = Math.Max(longest, run);
        }
        var current = 0;
        var from = days.ContainsKey(todayKey) ? today : today.AddDays(-1);
        while (days.ContainsKey(UsageDays.Key(from.AddDays(-current)))) current++;
        return (current, longest);
    }
}
