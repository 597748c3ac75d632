namespace ValriNor.Core;

/// <summary>
/// How long one dictation may record. The archive length is the measure; the time since the
/// microphone opened stops a recording whose audio stopped arriving.
/// </summary>
public static class RecordingLimits
{
    public const double MaximumSeconds = 30 * 60;

    public static bool Reached(double secondsSinceMicOpened, double archiveSeconds) =>
        archiveSeconds >= MaximumSeconds || secondsSinceMicOpened >= MaximumSeconds + 60;

    /// <summary>A notice for the last minute of recording; it changes for the last ten seconds.</summary>
    public static string? Warning(double archiveSeconds) => (MaximumSeconds - archiveSeconds) switch
    {
        > 60 => null,
        > 10 => "Recording stops in 1 minute. Release to finish sooner.",
        _ => "Recording stops in 10 seconds."
    };
}
