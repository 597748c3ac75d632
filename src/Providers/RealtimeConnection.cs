/*
 * Streams PCM audio to one of two live transcription services over a single WebSocket and turns
 * the pushed events into partial, stable and final transcript text. ConnectAsync opens the socket,
 * starts the ReceiveAsync loop and waits until that loop reports the session ready. AppendAsync
 * and the commit methods send audio and control messages through SendAsync, which allows one send
 * at a time. On the realtime path, transcript state lives in RealtimeItems under itemGate and
 * reaches callers through PublishItems. On the assembly path, turns are joined directly.
 * FinishAsync then waits on the same completion source that the receive loop or its failure
 * handler fills.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using ValriNor.Core;

namespace ValriNor.Providers;

public sealed class RealtimeConnection : ITranscriptionSession, IAsyncDisposable
{
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sendLock = new(1);
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set once the server confirms the configuration, or faulted by the receive loop's failure
    /// handler, so ConnectAsync's wait ends either way.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<string> complete = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Assembly turns keyed by turn order, so joining the values always yields the turns in spoken
    /// order, whatever order the events arrive in.
    /// </summary>
    private readonly SortedDictionary<int, string> assemblyTurns = new();
    private readonly RealtimeItems items;
    private readonly object itemGate = new();
    private readonly object publishGate = new();
    /// <summary>
    /// Completed with the exception as a result rather than faulted, so a watcher can await it
    /// without throwing.
    /// </summary>
    private readonly TaskCompletionSource<Exception> failure = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Filled only by the receive loop and awaited in DisposeAsync after that loop has ended, so
    /// the list is never added to and read at once.
    /// </summary>
    private readonly List<Task> graceTasks = [];
    private readonly Settings settings;
    private readonly bool assembly;
    /// <summary>
    /// Replaced wholesale by SetCallbacks; read without a lock by PublishItems and the Turn
    /// handler.
    /// </summary>
    private Action<string> changed;
    private Action<string>? stable;
    private Task? receiver;
    private HttpMessageInvoker? transport;
    private long audioBytes;
    private int commits;
    /// <summary>
    /// Limits the fallback to a minimal configuration to a single attempt per connection.
    /// </summary>
    private bool minimalRetried;
    private bool finishing;
    private DateTimeOffset? finishingSince;
    private readonly TimeSpan gracePeriod;
    private string lastStable = "";
    private DateTimeOffset lastHeard = DateTimeOffset.UtcNow;

    /// <summary>
    /// True only after finishing began and more than 4 seconds have passed since the later of the
    /// finish start and the last received message, so a message that arrives during the finish
    /// resets the clock.
    /// </summary>
    public bool SeemsUnresponsive => finishingSince is { } finished && DateTimeOffset.UtcNow -
        (lastHeard > finished ? lastHeard : finished) > TimeSpan.FromSeconds(4);

    public bool IsUsable => ready.Task.IsCompletedSuccessfully &&
        socket.State == WebSocketState.Open && !finishing && !failure.Task.IsCompleted;

    public void SetCallbacks(Action<string> partial, Action<string>? stable)
    {
        changed = partial;
        this.stable = stable;
    }

    /// <summary>
    /// Soft commits need the realtime path, the live engine and the setting all at once;
    /// RealtimeItems and PublishItems both key their behaviour on this.
    /// </summary>
    public bool SupportsSoftCommit => !assembly && settings.Engine == RecognitionEngine.OpenAILive && settings.SoftCommits;
    public bool SupportsSpeculation => !assembly && settings.SpeculativeFinish;

    public Task<Exception> Failure => failure.Task;

    public RealtimeConnection(Settings settings, Action<string> changed,
        Action<string>? stable = null, TimeSpan? gracePeriod = null)
    {
        this.settings = settings;
        assembly = settings.Engine == RecognitionEngine.AssemblyAI;
        this.changed = changed;
        this.stable = stable;
        // Must follow the assignment of assembly and settings, because SupportsSoftCommit reads
        // both and RealtimeItems keeps the value for its whole life.
        items = new RealtimeItems(SupportsSoftCommit);
        this.gracePeriod = gracePeriod ?? TimeSpan.FromSeconds(1);
    }

    public async Task ConnectAsync(string key, CancellationToken token)
    {
        // Caller cancellation aborts the receiver loop too.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        token = linked.Token;
        // The realtime path uses a bearer token, while the assembly path sends the key as the raw
        // header value.
        socket.Options.SetRequestHeader("Authorization", assembly ? key : "Bearer " + key);
        socket.Options.SetRequestHeader("OpenAI-Beta", "realtime=v1");
        if (!assembly) await socket.ConnectAsync(new(
            Endpoints.Build(settings.OpenAIBaseUrl, "v1/realtime", true) + "?intent=transcription"), token);
        else
        {
            socket.Options.KeepAliveInterval = TimeSpan.Zero;
            socket.Options.HttpVersion = Version.Parse("2.0");
            if (settings.AssemblyTransport != null)
                transport = new(settings.AssemblyTransport, disposeHandler: false);
            await socket.ConnectAsync(new("wss://streaming.assemblyai.com/v3/ws?speech_model=u3-rt-pro"), transport, token);
        }

        // The receiver runs detached with CancellationToken.None, so only the linked token passed
        // in can stop it, not the scheduling of the task.
        receiver = Task.Run(() => ReceiveAsync(token), CancellationToken.None);

        // The assembly path needs no configuration here, because its handler for the server's
        // Begin event sends it.
        if (!assembly) await ConfigureAsync(false, token);
        // If no confirmation arrives within 12 seconds, this throws a TimeoutException. A receive
        // failure faults ready, which surfaces here as that error.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(12), token);
    }

    private Task ConfigureAsync(bool minimal, CancellationToken token)
    {
        // Minimal mode sends only the model; it serves as the single fallback when the full
        // configuration is rejected before the session becomes ready.
        var transcription = new Dictionary<string, object?> { ["model"] = settings.Engine == RecognitionEngine.OpenAILive ? settings.LiveModel : settings.PostModel };
        if (!minimal)
        {
            // Maps the code zh to zh-tw or zh-cn depending on the Chinese variant, and leaves
            // other codes unchanged; for example, zh with Traditional gives zh-tw.
            transcription["languages"] = settings.Languages.Select(x => x == "zh"
                ? settings.ChineseVariant == "Traditional" ? "zh-tw" : "zh-cn" : x).ToArray();
            transcription["prompt"] = "Email addresses may be dictated letter by letter. Keep every letter and digit, including repeats. In a clearly dictated address, at/艾特 means @ and " +
                "dot/点 means a dot; preserve plus tags, hyphens and underscores. Gmail is the provider name. Never guess missing characters or an unspoken " +
                "domain. Chinese writing: " + settings.ChineseVariant +
                ". Preserve languages as spoken.";
            transcription["keywords"] = Settings.RecognitionKeywords(settings.KeywordHints);
            if (settings.Engine == RecognitionEngine.OpenAILive) transcription["delay"] = settings.LiveDelay;
        }
        return SendJsonAsync(new
        {
            type = "session.update",
            session = new { type = "transcription", audio = new { input = new { format = new { type = "audio/pcm", rate = 24000 },
                transcription, turn_detection = (object?)null, noise_reduction = new { type = "near_field" } } } }
        }, token);
    }

    public async Task AppendAsync(byte[] pcm, CancellationToken token)
    {
        // Samples are two bytes each, as the byte-to-second conversion in FinishAsync also
        // assumes, so an odd length cannot be valid audio.
        if (pcm.Length % 2 != 0) throw new InvalidDataException("PCM frames must be aligned.");
        var offset = 0;
        while (offset < pcm.Length)
        {
            // Splits the audio into messages of at most 48000 bytes; 100000 bytes go out as 48000,
            // 48000 and 4000.
            var part = pcm.AsSpan(offset, Math.Min(48000, pcm.Length - offset)).ToArray();
            await (assembly ? SendAsync(part, WebSocketMessageType.Binary, token)
                : SendJsonAsync(new { type = "input_audio_buffer.append", audio = Convert.ToBase64String(part) }, token));
            offset += 48000;
        }
        // Counted only after every chunk is sent, so a failed send leaves the total unchanged.
        Interlocked.Add(ref audioBytes, pcm.Length);
    }

    private async Task CommitAsync(CancellationToken token)
    {
        // The commit is recorded before it is sent, so the server's committed event, handled under
        // the same lock, cannot be processed before RealtimeItems knows about the commit.
        lock (itemGate)
        {
            items.SentCommit();
            commits++;
        }
        await SendJsonAsync(new { type = "input_audio_buffer.commit" }, token);
    }

    public Task SoftCommitAsync(CancellationToken token) =>
        SupportsSoftCommit ? CommitAsync(token) : Task.CompletedTask;

    public async Task<string> FinishAsync(CancellationToken token, bool padded = true, bool covered = false)
    {
        // With no commits and under 0.15 seconds of audio, the finish returns empty without
        // contacting the server; with a sample rate of 24000, that limit is 7200 bytes.
        if (!assembly && commits == 0 && Interlocked.Read(ref audioBytes) < settings.SampleRate * 0.15 * 2) return "";
        if (assembly)
            await SendJsonAsync(new { type = "Terminate" }, token);
        else
        {
            lock (itemGate)
            {
                // Never strand an uncommitted partial at the finish.
                if (!padded && !covered && items.HasUncommittedPartial) padded = true;
                finishing = true;
                finishingSince = DateTimeOffset.UtcNow;
                items.BeginFinish();
                if (padded)
                {
                    items.SentCommit();
                    commits++;
                }
            }
            if (padded) await SendJsonAsync(new { type = "input_audio_buffer.commit" }, token);
            // Publishes only stable text. It can already complete the result if RealtimeItems
            // reports a complete transcript once BeginFinish has run.
            PublishItems(false);
        }
        var audioSeconds = Interlocked.Read(ref audioBytes) / (settings.SampleRate * 2d);
        // Allows 0.75 of the audio length, clamped to between 30 and 120 seconds, plus the audio
        // length capped at 120. Sixty seconds of audio waits 45 + 60 = 105 seconds, ten seconds
        // waits 30 + 10 = 40, and the longest wait is 240.
        var timeout = TimeSpan.FromSeconds(Math.Min(120, Math.Max(30, audioSeconds * 0.75)) + Math.Min(120, audioSeconds));
        return await complete.Task.WaitAsync(timeout, token);
    }

    private void PublishItems(bool publishPartial = true)
    {
        // Snapshot and callbacks under one lock, so a soft-committed
        // sentence is published stable before any later partial can display.
        lock (publishGate)
        {
            string partial, stableText, final;
            lock (itemGate)
            {
                partial = items.Partial;
                stableText = SupportsSoftCommit ? items.Stable : "";
                final = items.Complete;
            }
            // False publishes stable text only, with no transient partial.
            if (publishPartial) changed(partial);
            // An empty stable text never replaces the last one published.
            if (stableText.Length > 0 && stableText != lastStable)
            {
                lastStable = stableText;
                stable?.Invoke(stableText);
            }
            // TrySetResult keeps the first final text, so later publishes cannot change an answer
            // already returned.
            if (final != null) complete.TrySetResult(final);
        }
    }

    private async Task GraceAsync(string id)
    {
        try
        {
            // Cancelled by DisposeAsync through lifetime; the cancellation is swallowed, so
            // disposal's wait on these tasks does not throw.
            await Task.Delay(gracePeriod, lifetime.Token);
            lock (itemGate) items.FinishGrace(id);
            PublishItems();
        }
        catch (OperationCanceledException) { }
    }

    private Task SendJsonAsync(object value, CancellationToken token) =>
        SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, token);

    private async Task SendAsync(byte[] bytes, WebSocketMessageType kind, CancellationToken token)
    {
        // ClientWebSocket allows only one send at a time, and audio, commits and configuration can
        // be sent from different tasks, so every send goes through this semaphore.
        await sendLock.WaitAsync(token);
        try { await socket.SendAsync(bytes, kind, true, token); }
        finally { sendLock.Release(); }
    }

    private async Task ReceiveAsync(CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                // A message may arrive in several frames. They are gathered here until
                // EndOfMessage, and a message over 2 MiB is rejected before it is written.
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        throw new IOException("The transcription connection closed. The recording is saved for retry.");
                    if (message.Length + result.Count > 2 * 1024 * 1024)
                        throw new InvalidDataException("Transcription response is too large.");
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // Updated for any complete message, which is what SeemsUnresponsive measures.
                lastHeard = DateTimeOffset.UtcNow;

                using var doc = JsonDocument.Parse(message.ToArray());
                var root = doc.RootElement;
                var kind = root.TryGetProperty("type", out var typeProperty) ? typeProperty.GetString() ?? "" : "";
                if (kind is "session.updated" or "transcription_session.updated")
                    ready.TrySetResult();
                else if (kind == "Begin")
                {
                    // The assembly session becomes ready only after this configuration is sent, so
                    // it is in place before ConnectAsync returns.
                    await SendJsonAsync(new
                    {
                        type = "UpdateConfiguration",
                        languages = settings.Languages.Select(x => x.StartsWith("zh") ? "zh" : x).Distinct().ToArray(),
                        keyterms_prompt = Settings.RecognitionKeywords(settings.KeywordHints)
                    }, token);
                    ready.TrySetResult();
                }
                else if (kind == "input_audio_buffer.committed")
                {
                    if (SupportsSoftCommit)
                    {
                        // previous_item_id is passed only when it is a JSON string; otherwise null
                        // is passed.
                        lock (itemGate) items.Acknowledge(root.GetProperty("item_id").GetString(),
                            root.TryGetProperty("previous_item_id", out var previous) && previous.ValueKind == JsonValueKind.String ? previous.GetString() : null);
                        PublishItems();
                    }
                }
                else if (kind == "conversation.item.input_audio_transcription.delta")
                {
                    lock (itemGate) items.Delta(root.TryGetProperty("item_id", out var id) ? id.GetString() : null,
                        root.GetProperty("delta").GetString() ?? "");
                    PublishItems();
                }
                else if (kind == "conversation.item.input_audio_transcription.completed")
                {
                    string? id;
                    lock (itemGate) id = items.Completed(
                        root.TryGetProperty("item_id", out var itemId) ? itemId.GetString() : null,
                        root.TryGetProperty("transcript", out var transcript) ? transcript.GetString() : null);
                    // A completed item gets a delayed grace step that lets RealtimeItems settle it
                    // after gracePeriod and publish again.
                    if (id != null) graceTasks.Add(GraceAsync(id));
                    PublishItems(SupportsSoftCommit); // Overlap: Do not flash an unstable empty line.
                }
                else if (kind == "Turn")
                {
                    // Events without turn_order take the next free slot. An event that repeats an
                    // order replaces that turn's text; turns 0 "hi" and 1 "there" give "hi there",
                    // and a later turn 1 "there now" gives "hi there now".
                    var order = root.TryGetProperty("turn_order", out var value) ? value.GetInt32() : assemblyTurns.Count;
                    var turn = root.TryGetProperty("transcript", out var transcript) ? transcript.GetString() ?? "" : "";
                    assemblyTurns[order] = turn;
                    changed(string.Join(" ", assemblyTurns.Values));
                }
                else if (kind == "Termination")
                {
                    complete.TrySetResult(string.Join(" ", assemblyTurns.Values));
                    return;
                }
                else if (kind is "error" or "conversation.item.input_audio_transcription.failed" ||
                         root.TryGetProperty("error", out _))
                {
                    // Error fields may be nested under error or sit on the root; a code or message
                    // that is not a string becomes empty.
                    var error = root.TryGetProperty("error", out var nested) ? nested : root;
                    var code = error.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String
                        ? codeValue.GetString() ?? "" : "";
                    var errorMessage = error.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String
                        ? messageValue.GetString() ?? "" : "";
                    // An empty commit after no speech counts as a committed empty line.
                    if (!assembly && code == "input_audio_buffer_commit_empty")
                    {
                        lock (itemGate) items.EmptyCommit();
                        PublishItems();
                    }
                    else
                    {
                        // Never retry after a content rejection.
                        var refusal = TranscriptionErrors.Refusal(code + " " + errorMessage);
                        // Only before the session is ready, only once, and only on the realtime
                        // path, the session is configured again with the model alone and the loop
                        // keeps receiving.
                        if (!assembly && !ready.Task.IsCompleted && !minimalRetried && !refusal)
                        {
                            minimalRetried = true;
                            await ConfigureAsync(true, token);
                            continue;
                        }
                        throw new TranscriptionProviderException(refusal);
                    }
                }
            }
            // Reached when the socket leaves the Open state without a Termination event, which
            // sends the loop into the failure handler below.
            throw new IOException("The transcription session ended before a final transcript arrived.");
        }
        catch (Exception ex)
        {
            // While finishing, the last streamed text becomes the final instead of failing.
            string? fallback;
            lock (itemGate) fallback = finishing ? items.StreamedFallback : null;
            if (fallback != null) complete.TrySetResult(fallback);
            else complete.TrySetException(ex);
            // Faulting ready ends a ConnectAsync still waiting, and failure tells watchers that
            // the connection is unusable.
            ready.TrySetException(ex);
            failure.TrySetResult(ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Order matters: cancelling lifetime stops pending grace delays, and aborting the socket
        // unblocks the pending receive. Awaiting the receiver then makes sure no new grace task is
        // added before the list is awaited and the resources are disposed.
        lifetime.Cancel();
        socket.Abort();
        if (receiver != null) try { await receiver; } catch (OperationCanceledException) { }
        if (graceTasks.Count > 0) await Task.WhenAll(graceTasks.ToArray());
        socket.Dispose();
        transport?.Dispose();
        sendLock.Dispose();
        lifetime.Dispose();
    }
}
