namespace ValriNor.Core;

/// <summary>
/// Watches a copy card whose delivery was refused because another app had focus, and says when its
/// text may be pasted after all: the target app is back in front, has stayed there for a moment, the
/// user has neither copied anything nor typed into it since, and no attempt is still cooling down.
/// Disarmed, it never fires again; the card then asks the user to copy by hand.
/// </summary>
public sealed class ReturnDelivery(uint processId, uint clipboardSequence, double now)
{
    /// <summary>How long the target must stay in front before the paste, so an Alt+Tab passing through it doesn't trigger one.</summary>
    public const double SettleSeconds = 0.5;

    private uint clipboard = clipboardSequence;
    private double? backSince;
    private double notBefore = now;

    public bool Armed { get; private set; } = true;

    public void Disarm() => Armed = false;

    /// <summary>A key typed into the target app means the user is writing there themselves.</summary>
    public void KeyPressed(uint pid)
    {
        if (pid == processId) Disarm();
    }

    public bool Ready(uint foregroundPid, uint clipboardSeq, double now, Func<uint, bool> isOwnClipboard)
    {
        if (!Armed) return false;
        // A clipboard change that this program didn't make is the user's own copy: they have taken
        // the text elsewhere or moved on.
        if (clipboardSeq != clipboard)
        {
            if (!isOwnClipboard(clipboardSeq)) { Disarm(); return false; }
            clipboard = clipboardSeq;
        }
        if (foregroundPid == 0 || foregroundPid != processId) { backSince = null; return false; }
        backSince ??= now;
        return now - backSince.Value >= SettleSeconds && now >= notBefore;
    }

    /// <summary>
    /// A submitted paste, or an app that only accepts a copy, ends the watch. Any other refusal waits
    /// for the target to settle in front again, and at least as long as the attempt took (one second
    /// or more); the clipboard the attempt left behind is the new baseline.
    /// </summary>
    public void Attempted(bool submitted, bool copyOnly, double began, double now, uint clipboardSeq)
    {
        if (submitted || copyOnly) { Disarm(); return; }
        clipboard = clipboardSeq;
        backSince = null;
        notBefore = now + Math.Max(1, now - began);
    }
}
