namespace ValriNor.Providers;

/// <summary>
/// Shared between a Transcriber run and its dictation job. While the run lives, IsRecovering asks
/// the run whether it is draining (replaying or reconnecting after recording stopped); the job
/// feeds the answer into DeliveryOrder.Entry.Recovering.
/// </summary>
public sealed class TranscriptionRunState
{
    private volatile Func<bool>? draining;

    public void Observe(Func<bool> draining) => this.draining = draining;

    public void Finished() => draining = null;

    public bool IsRecovering => draining?.Invoke() == true;
}
