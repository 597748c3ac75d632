namespace ValriNor.Core;

/// <summary>
/// Runs a request and, when it is still pending after the hedge delay, a second identical one;
/// the first to succeed wins and the other is cancelled. A failure counts only when no other
/// request is left to answer.
/// </summary>
public static class HedgedRequest
{
    public static async Task<string> RunAsync(TimeSpan? hedgeAfter, Func<CancellationToken, Task<string>> call, CancellationToken token)
    {
        using var calls = CancellationTokenSource.CreateLinkedTokenSource(token);
        var running = new List<Task<string>> { call(calls.Token) };
        try
        {
            if (hedgeAfter is { } delay)
            {
                var wait = Task.Delay(delay, calls.Token);
                if (await Task.WhenAny(running[0], wait) == wait && !wait.IsCanceled) running.Add(call(calls.Token));
            }
            while (true)
            {
                var done = await Task.WhenAny(running);
                running.Remove(done);
                if (done.IsCompletedSuccessfully || running.Count == 0) return await done;
            }
        }
        finally
        {
            calls.Cancel();
            foreach (var loser in running) try { await loser; } catch { }
        }
    }
}
