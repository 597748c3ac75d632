using ValriNor.Core;

namespace ValriNor.Tests;

public class UsageInsightsTests
{
    // Today is Wednesday 18 March 2026. Counting came from history 1–9 March, was off 10–11 March,
    // and has been on since 12 March.
    static readonly DateTime Today = new(2026, 3, 18);

    static UsageRecord Record(string id, int day, int words, double seconds = 30, int spoken = 60) =>
        new(id, new DateTimeOffset(new DateTime(2026, 3, day, 12, 0, 0, DateTimeKind.Local)), words, spoken, seconds, seconds > 0 ? 5000 : 0);

    static readonly UsageRecord[] Records =
    [
        Record("a", 2, 40), Record("b", 2, 40), Record("c", 3, 10), Record("d", 4, 10), Record("e", 5, 10),
        Record("f", 12, 20), Record("g", 13, 20), Record("h", 16, 90), Record("i", 17, 30, seconds: 0),
        Record("j", 18, 45), Record("j", 18, 45), Record("future", 19, 500),
    ];

    static readonly UsageCoverageRange[] Coverage =
        [new("2026-03-01", "2026-03-09", UsageCoverageRange.History), new("2026-03-12", null!, UsageCoverageRange.Tally)];

    static UsageInsights Model(DayOfWeek first = DayOfWeek.Monday) => new(Records, Coverage, Today, first);

    [Fact]
    public void TotalsPerPeriodCountEachDictationOnceAndSeparateUntimedOnes()
    {
        var model = Model();
        var week = model.Totals(UsageInsights.Period.Last7Days);
        // 12, 13, 16, 17 and 18 March; the repeated id counts once and the future record not at all.
        Assert.Equal((205, 5, 4, 1), (week.Words, week.ActiveDays, week.TimedDictations, week.ExcludedTimingCount));
        Assert.Equal(120, week.RecordingSeconds);
        // Typing 175 timed words at 45 wpm takes 233.3 s, less 120 s recording and 20 s processing.
        Assert.Equal(175 / 45.0 * 60 - 120 - 20, week.EstimatedSavedSeconds!.Value, 6);
        Assert.Equal(45, model.Totals(UsageInsights.Period.Today).Words);
        Assert.Equal(315, model.Totals(UsageInsights.Period.AllTime).Words);
    }

    [Fact]
    public void StreaksFollowConsecutiveActiveDays()
    {
        var model = Model();
        Assert.Equal(3, model.CurrentStreak);
        Assert.Equal(4, model.LongestStreak);
        // Today without a dictation yet keeps yesterday's streak alive.
        var morning = new UsageInsights(Records.Where(x => x.Id != "j").ToArray(), Coverage, Today, DayOfWeek.Monday);
        Assert.Equal(2, morning.CurrentStreak);
    }

    [Fact]
    public void WeeksStartOnTheFirstWeekdayAndMarkGapsHistoryAndFuture()
    {
        var model = Model();
        // 1 March is a Sunday: its Monday week begins 23 February, four weeks before this one.
        Assert.Equal(4, model.TotalWeeks);
        Assert.Equal(3, Model(DayOfWeek.Sunday).TotalWeeks);
        var weeks = model.Weeks(2, 0);
        Assert.Equal([new DateTime(2026, 3, 9), new DateTime(2026, 3, 16)], weeks.Select(w => w[0].Date));
        Assert.All(weeks, w => Assert.Equal(7, w.Count));
        var today = weeks[1][2];
        Assert.True(today.IsToday);
        Assert.Equal((UsageInsights.CellKind.Activity, 1, 45, 2), (today.Kind, today.Dictations, today.Words, today.Level));
        Assert.Equal((UsageInsights.CellKind.Activity, 4), (weeks[1][0].Kind, weeks[1][0].Level)); // the busiest day
        Assert.Equal(UsageInsights.CellKind.Future, weeks[1][3].Kind);
        Assert.Equal((UsageInsights.CellKind.NoData, true), (weeks[0][1].Kind, weeks[0][1].Gap)); // 10 March, statistics off
        Assert.Equal((UsageInsights.CellKind.Activity, 0, false), (weeks[0][5].Kind, weeks[0][5].Level, weeks[0][5].FromHistory)); // 14 March, counted, idle
        var history = model.Weeks(1, 3)[0];
        Assert.Equal(new DateTime(2026, 2, 23), history[0].Date);
        Assert.Equal((UsageInsights.CellKind.NoData, false), (history[5].Kind, history[5].Gap)); // 28 Feb, before counting
        Assert.True(history[6].FromHistory);
        Assert.Equal(["2026-03-18", "2026-03-17", "2026-03-16"], model.RecentDays(3).Select(c => UsageDays.Key(c.Date)));
        Assert.Equal("2026-03-01", model.FirstCoverageDay);
    }
}
