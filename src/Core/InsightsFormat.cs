/*
 * Turns counts and durations into culture-aware display text: Time splits seconds into value-unit
 * parts, Number renders one part, optionally scaled by progress, and Text joins parts.
 */
namespace ValriNor.Core;

public static class InsightsFormat
{
    public readonly record struct Part(double Value, string Unit, bool Compact = false);

    public static string Count(long value) =>
        value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    public static string CompactCount(long value)
    {
        // Below 1000 the full grouped count is shown, so every later path ends with a suffix index
        // of at least zero.
        if (Math.Abs(value) < 1000) return Count(value);
        string[] suffixes = ["K", "M", "B", "T"];
        var number = (double)value;
        var suffix = -1;
        // Example: 1,234,567 divides twice to 1.234567 with suffix M, shown as 1.2M.
        while (Math.Abs(number) >= 1000 && suffix < suffixes.Length - 1)
        {
            number /= 1000;
            suffix++;
        }

        // A value that rounds up to 1000 moves to the next suffix instead of showing 1000K.
        var rounded = Math.Round(number, 1, MidpointRounding.AwayFromZero);
        if (Math.Abs(rounded) >= 1000 && suffix < suffixes.Length - 1)
        {
            rounded = Math.Round(rounded / 1000, 1, MidpointRounding.AwayFromZero);
            suffix++;
        }
        return rounded.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + suffixes[suffix];
    }

    public static Part[] Words(int count) => [new(count, "words", true)];

    public static Part[] Time(double seconds)
    {
        if (!double.IsFinite(seconds)) return [];
        // The sign is dropped; 59.6 seconds rounds to 60 and falls through, yielding 1 min.
        var rounded = (long)Math.Round(Math.Abs(seconds), MidpointRounding.AwayFromZero);
        if (rounded < 60) return [new(rounded, "sec")];

        // Example: 5430 seconds is 90.5, rounding to 91 minutes, returned as 1 hr and 31 min.
        var minutes = (long)Math.Round(Math.Abs(seconds) / 60.0, MidpointRounding.AwayFromZero);
        if (minutes < 60) return [new(minutes, "min")];
        var hours = minutes / 60;
        var remainingMinutes = minutes % 60;
        return remainingMinutes == 0 ? [new(hours, "hr")] : [new(hours, "hr"), new(remainingMinutes, "min")];
    }

    public static string Number(Part part, double progress = 1)
    {
        // Example: Value 200 at progress 0.25 displays 50.
        var displayed = (long)Math.Round(part.Value * Math.Clamp(progress, 0, 1),
            MidpointRounding.AwayFromZero);
        return part.Compact ? CompactCount(displayed) : Count(displayed);
    }

    public static string Text(IEnumerable<Part> parts) =>
        string.Join(" ", parts.Select(p => Number(p) + " " + p.Unit));

    public static string DayUnit(int count) => count == 1 ? "day" : "days";
}
