using ValriNor.Core;

namespace ValriNor.Providers;

/// <summary>
/// The account-mode session: the same realtime protocol as a personal OpenAI key, reached through
/// the account service ({Api}typer/…) with the signed-in account's token. The key Transcriber
/// passes is only the "account-session" marker.
/// </summary>
public sealed class ExpertiseTranscription : ITranscriptionSession
{
    private readonly KeyStore keys;
    private readonly RealtimeConnection connection;

    public ExpertiseTranscription(KeyStore keys, Settings settings, Action<string> partial, Action<string> stable)
    {
        this.keys = keys;
        var routed = settings.Snapshot();
        routed.Engine = RecognitionEngine.OpenAILive;
        routed.OpenAIBaseUrl = ExpertiseAccount.Api + "typer";
        connection = new RealtimeConnection(routed, partial, stable);
    }

    public bool SeemsUnresponsive => connection.SeemsUnresponsive;
    public bool IsUsable => connection.IsUsable;
    public Task<Exception> Failure => connection.Failure;
    public void SetCallbacks(Action<string> partial, Action<string>? stable) => connection.SetCallbacks(partial, stable);

    public async Task ConnectAsync(string key, CancellationToken token) =>
        await connection.ConnectAsync(await new ExpertiseAccount(keys).TokenAsync(token), token);

    public Task AppendAsync(byte[] pcm, CancellationToken token) => connection.AppendAsync(pcm, token);
    public Task SoftCommitAsync(CancellationToken token) => connection.SoftCommitAsync(token);
    public Task<string> FinishAsync(CancellationToken token, bool padded = true, bool covered = false) =>
        connection.FinishAsync(token, padded, covered);
    public ValueTask DisposeAsync() => connection.DisposeAsync();
}
