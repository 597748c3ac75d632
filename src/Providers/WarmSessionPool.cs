using System.Text.Json;
using ValriNor.Core;

namespace ValriNor.Providers;

/// <summary>
/// Keeps one connected session ready while Settings.KeepConnectionWarm is on and the network is
/// available, so a dictation can start streaming without waiting for the handshake. TakeAsync
/// hands the session over only when it was made for the same settings and key.
/// </summary>
public sealed class WarmSessionPool(Func<Settings, ITranscriptionSession> create) : IAsyncDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private ITranscriptionSession? session;
    private string? madeFor;
    private volatile bool networkAvailable = true;
    private DateTimeOffset retryAfter;

    private static string Fingerprint(Settings cfg, string key) => JsonSerializer.Serialize(cfg) + "\n" + key;

    public async Task SetNetworkAvailableAsync(bool available)
    {
        // Only a network that comes back clears a failed warm-up's wait.
        if (available && !networkAvailable) retryAfter = default;
        networkAvailable = available;
        if (!available) await ResetAsync();
    }

    public async Task WarmAsync(Settings cfg, string key)
    {
        if (!cfg.KeepConnectionWarm || !networkAvailable || key.Length == 0)
        {
            await ResetAsync();
            return;
        }
        await gate.WaitAsync();
        try
        {
            var wanted = Fingerprint(cfg, key);
            if (session is { IsUsable: true } && madeFor == wanted || DateTimeOffset.UtcNow < retryAfter) return;
            await DropAsync();
            var next = create(cfg);
            try { await next.ConnectAsync(key, CancellationToken.None); }
            catch
            {
                // A failed warm-up is silent and waits a few seconds before the next try; the next
                // dictation connects on its own.
                retryAfter = DateTimeOffset.UtcNow.AddSeconds(5);
                await next.DisposeAsync();
                return;
            }
            (session, madeFor) = (next, wanted);
        }
        finally { gate.Release(); }
    }

    /// <summary>The warm session, now owned by the caller, or null when none fits.</summary>
    public async Task<ITranscriptionSession?> TakeAsync(Settings cfg, string key, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            var (taken, fits) = (session, madeFor == Fingerprint(cfg, key));
            (session, madeFor) = (null, null);
            if (taken is null || fits && taken.IsUsable && networkAvailable) return taken;
            await taken.DisposeAsync();
            return null;
        }
        finally { gate.Release(); }
    }

    public async Task ResetAsync()
    {
        await gate.WaitAsync();
        try { await DropAsync(); }
        finally { gate.Release(); }
    }

    private async Task DropAsync()
    {
        var dropped = session;
        (session, madeFor) = (null, null);
        if (dropped is not null) await dropped.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await ResetAsync();
        gate.Dispose();
    }
}
