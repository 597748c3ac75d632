using ValriNor.Core;

namespace ValriNor.Platform;

public interface ITextDelivery
{
    /// <summary>
    /// The action version lets a stale capture be told apart from a newer dictation.
    /// </summary>
    Task<FocusTarget> CaptureAsync(int actionVersion, CancellationToken token = default);
    Task<DeliveryResult> InsertAsync(
        FocusTarget original,
        string text,
        bool restoreClipboard,
        Func<int> actionVersion,
        CancellationToken token,
        Settings settings = null);
}

/// <summary>
/// Reasons text is not typed into the target and is left for copying instead.
/// </summary>
public enum DeliveryRefusal
{
    CopyOnly,
    OtherApplication,
    FocusNotReady
}

public enum ShortcutSetupMode
{
    None,
    Paused,
    Check
}
