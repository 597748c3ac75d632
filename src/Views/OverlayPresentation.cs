using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>What the overlay shows for the controller's state, worked out without the window.</summary>
public static class OverlayPresentation
{
    /// Recording time as m:ss, for example 0:07 or 12:30.
    public static string Elapsed(double seconds)
    {
        var whole = (long)Math.Max(0, Math.Floor(seconds));
        return $"{whole / 60}:{whole % 60:00}";
    }

    /// <summary>
    /// Recording wins, then work in progress, then the cards the controller's state asks for, then
    /// the brief insert confirmation, then the idle handle when it is turned on.
    /// </summary>
    public static OverlayPhase Phase(bool recording, bool work, string state, bool inserted, bool showIdleHandle)
    {
        if (recording) return OverlayPhase.Recording;
        if (work) return OverlayPhase.Working;
        if (state == "Needs attention") return OverlayPhase.Error;
        if (state == "Your text is ready") return OverlayPhase.Result;
        if (inserted) return OverlayPhase.Inserted;
        return showIdleHandle ? OverlayPhase.Handle : OverlayPhase.Hidden;
    }

    /// The result card grows with the text's length, from 300 to 480, and never past the room
    /// available less a 24 margin.
    public static double CardWidth(int length, double available) =>
        Math.Max(1, Math.Min(Math.Clamp(300 + length * 0.75, 300, 480), available - 24));
}
