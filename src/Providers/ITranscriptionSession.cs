namespace ValriNor.Providers;

/// <summary>
/// One streaming connection to a recognition service: connect, append PCM, optionally soft-commit,
/// then finish for the transcript. `Failure` completes with the error that ended the connection.
/// </summary>
public interface ITranscriptionSession : IAsyncDisposable
{
    bool SeemsUnresponsive { get; }
    bool IsUsable { get; }
    Task<Exception> Failure { get; }
    void SetCallbacks(Action<string> partial, Action<string>? stable);
    Task ConnectAsync(string key, CancellationToken token);
    Task AppendAsync(byte[] pcm, CancellationToken token);
    Task SoftCommitAsync(CancellationToken token);
    Task<string> FinishAsync(CancellationToken token, bool padded = true, bool covered = false);
}
