using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ValriNor.Core;
using ValriNor.Providers;

namespace ValriNor.Tests;

/// <summary>
/// The realtime transcription service's side on 127.0.0.1: acknowledges session.update, counts the
/// appended PCM, and answers each commit with committed, delta and completed events carrying the
/// connection's next of <see cref="Transcripts"/>. Per connection it can instead refuse or drop the connection,
/// or reject its upgrade with 401.
/// Other HTTP requests go to <see cref="Http"/>. Stops itself after a minute.
/// </summary>
public sealed class RealtimeServer : IDisposable
{
    /// <summary>
    /// Refuse answers the first audio append with an invalid-key error, Drop aborts the connection
    /// at the first append, and Reject answers the upgrade with 401.
    /// </summary>
    public enum Behaviour { Transcribe, Refuse, Drop, Reject }

    private readonly HttpListener listener = new();
    /// <summary>
    /// After a minute the token stops the listener through the callback registered in the
    /// constructor, ending the accept loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new(TimeSpan.FromMinutes(1));
    private int connections;
    /// <summary>
    /// Audio bytes over every connection, added atomically from concurrent connection tasks and
    /// read through Interlocked.Read.
    /// </summary>
    private long bytes;
    public readonly string Url;
    /// <summary>
    /// Receives the 1-based connection number, since it is called with the incremented count.
    /// </summary>
    public Func<int, Behaviour> Connection = _ => Behaviour.Transcribe;
    /// <summary>
    /// Commit n gets Transcripts[n] and later commits reuse the last entry; the streaming protocol
    /// instead sends them all as turns.
    /// </summary>
    public string[] Transcripts = ["hello world"];
    public Func<HttpListenerContext, Task>? Http;
    /// <summary>
    /// Each entry is the method, path with query and the Authorization header, which tests match by
    /// prefix.
    /// </summary>
    public readonly ConcurrentQueue<string> Requests = new();
    public int Connections => connections;
    public long Bytes => Interlocked.Read(ref bytes);

    public RealtimeServer()
    {
        Url = Loopback.Listen(listener);
        lifetime.Token.Register(listener.Stop);
        _ = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                // Logged before anything else, so rejected upgrades and plain HTTP requests are
                // recorded too.
                Requests.Enqueue(context.Request.HttpMethod + " " + context.Request.Url!.PathAndQuery + " " + context.Request.Headers["Authorization"]);
                if (!context.Request.IsWebSocketRequest)
                {
                    if (Http is not null) await Http(context);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                // Only WebSocket requests count as connections, so Connections ignores plain HTTP.
                var behaviour = Connection(Interlocked.Increment(ref connections));
                if (behaviour == Behaviour.Reject) { context.Response.StatusCode = 401; context.Response.Close(); return; }
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                try
                {
                    // The /v3/ws path selects the streaming protocol, every other path the
                    // realtime event protocol with the chosen behaviour; an exception in either
                    // aborts the response.
                    await (context.Request.Url.AbsolutePath == "/v3/ws" ? ServeStreamingAsync(socket) : ServeAsync(socket, behaviour, context.Response.Abort));
                }
                catch (Exception) { context.Response.Abort(); }
            });
        }
    }

    private async Task ServeAsync(WebSocket socket, Behaviour behaviour, Action drop)
    {
        // 1 MiB must hold a whole JSON message, since frames are gathered until EndOfMessage
        // before parsing.
        var buffer = new byte[1 << 20];
        var commits = 0;
        // The last committed item id, sent as previous_item_id so the client can order the items.
        string? previous = null;
        Task Send(object value) => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, lifetime.Token);
        while (socket.State == WebSocketState.Open)
        {
            var length = 0;
            WebSocketReceiveResult result;
            do
            {
                // Each receive continues at the current length, so a message split over frames
                // lands contiguously.
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), lifetime.Token);
                length += result.Count;
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close) return;
            using var message = JsonDocument.Parse(buffer.AsMemory(0, length));
            switch (message.RootElement.GetProperty("type").GetString())
            {
                case "session.update":
                    await Send(new { type = "session.updated" });
                    break;
                // The case guards are tried in order, so Refuse and Drop act on the first append
                // and never count its bytes.
                case "input_audio_buffer.append" when behaviour == Behaviour.Refuse:
                    await Send(new { type = "error", error = new { code = "invalid_api_key", message = "Incorrect API key provided." } });
                    break;
                case "input_audio_buffer.append" when behaviour == Behaviour.Drop:
                    drop();
                    return;
                case "input_audio_buffer.append":
                    // Counts the decoded PCM bytes, not the length of the base64 text.
                    Interlocked.Add(ref bytes, Convert.FromBase64String(message.RootElement.GetProperty("audio").GetString()!).Length);
                    break;
                case "input_audio_buffer.commit":
                    var index = commits++;
                    var id = "item_" + index;
                    var text = Transcripts[Math.Min(index, Transcripts.Length - 1)];
                    // committed, delta and completed go out in that order for each commit, with
                    // the whole text as the only delta.
                    await Send(new { type = "input_audio_buffer.committed", item_id = id, previous_item_id = previous });
                    await Send(new { type = "conversation.item.input_audio_transcription.delta", item_id = id, delta = text });
                    await Send(new { type = "conversation.item.input_audio_transcription.completed", item_id = id, transcript = text });
                    previous = id;
                    break;
            }
        }
    }

    /// <summary>The other engine's protocol: Begin, binary PCM frames, Terminate → Turn and Termination.</summary>
    private async Task ServeStreamingAsync(WebSocket socket)
    {
        // 64 KiB per receive; binary frames are counted one receive at a time without gathering
        // whole messages.
        var buffer = new byte[1 << 16];
        Task Send(object value) => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, lifetime.Token);
        await Send(new { type = "Begin" });
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, lifetime.Token);
            if (result.MessageType == WebSocketMessageType.Binary) Interlocked.Add(ref bytes, result.Count);
            else if (result.MessageType == WebSocketMessageType.Close) return;
            else if (Encoding.UTF8.GetString(buffer, 0, result.Count).Contains("\"Terminate\""))
            {
                for (var turn = 0; turn < Transcripts.Length; turn++)
                    await Send(new { type = "Turn", turn_order = turn, transcript = Transcripts[turn] });
                await Send(new { type = "Termination" });
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the listener through the registered callback; Close then releases
        // it.
        lifetime.Cancel();
        listener.Close();
    }
}

public class TranscriptionTests : IDisposable
{
    /// <summary>
    /// A unique temporary folder per test instance, so parallel tests keep separate storage.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "valrinor-tests-" + Guid.NewGuid().ToString("N"));
    private readonly RealtimeServer server = new();
    private readonly Storage storage;
    private readonly KeyStore keys;

    public TranscriptionTests()
    {
        storage = new Storage(root);
        keys = new KeyStore(storage);
        // The key the realtime request's Bearer header must carry.
        keys.Set("openai", "sk-test");
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// KeepConnectionWarm is off by default so each recording opens its own connection; tests that
    /// need a warm session turn it on.
    /// </summary>
    private Settings Cfg(RecognitionEngine engine = RecognitionEngine.OpenAIPost) => new()
    {
        Engine = engine, OpenAIBaseUrl = server.Url, KeepConnectionWarm = false
    };

    /// <summary>100 ms of 24 kHz PCM16: a tone for 80 ms then 20 ms of silence, so the noise
    /// floor stays low and the tone counts as speech; or silence throughout.</summary>
    internal static byte[] Chunk(bool speech)
    {
        // 4800 bytes are 2400 samples, 100 ms at 24 kHz; the first 1920 samples, 80 ms, alternate
        // between 3000 and −3000 every 24 samples, a 500 Hz square wave.
        var pcm = new byte[4800];
        for (var i = 0; speech && i < 1920; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(i % 48 < 24 ? 3000 : -3000));
        return pcm;
    }

    /// <summary>As DictationController streams a recording: archive first, then the channel.</summary>
    private static async Task<string> DictateAsync(Transcriber transcriber, RecordingArchive archive, IEnumerable<byte[]> chunks,
        List<string>? stable = null, List<string>? progress = null)
    {
        // Bounded at 500 chunks, 50 s of audio, more than any test writes.
        var audio = Channel.CreateBounded<byte[]>(500);
        var state = new TranscriptionRunState();
        // Progress notes carry whether the run counted as recovering (DeliveryOrder's wait) then.
        var run = transcriber.RunAsync(archive, audio.Reader, _ => { }, CancellationToken.None,
            text => stable?.Add(text), text => progress?.Add(text + " " + state.IsRecovering), state);
        foreach (var pcm in chunks)
        {
            archive.Append(pcm);
            await audio.Writer.WriteAsync(pcm);
        }
        // The archive is closed off before the channel, keeping the archive-first order at the end
        // too.
        archive.FinishCapture();
        audio.Writer.Complete();
        // A 30-second limit turns a stuck run into a failure.
        return await run.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task RecordingStreamsToTheServiceAndItsTranscriptComesBack()
    {
        await using var transcriber = new Transcriber(keys);
        using var archive = new RecordingArchive(storage, Cfg(), false);
        // Ten 100 ms speech chunks are 1 s, 48000 bytes, which is why the server must have counted
        // at least that many.
        var text = await DictateAsync(transcriber, archive, Enumerable.Range(0, 10).Select(_ => Chunk(true)));
        Assert.Equal("hello world", text);
        Assert.True(archive.Manifest.TranscriptionComplete);
        Assert.True(server.Bytes >= 48000);
        // The client connects on /v1/realtime with intent=transcription and the stored key as a
        // Bearer token.
        Assert.Contains(server.Requests, r => r.StartsWith("GET /v1/realtime?intent=transcription Bearer sk-test"));
    }

    /// <summary>Sends the fixed streaming address to the loopback server instead. That server has no
    /// HTTP/2, so the HTTP/2 upgrade the connection asks for first falls back to HTTP/1.1.</summary>
    private sealed class Redirect(string url) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Refusing the CONNECT makes the client fall back to HTTP/1.1; every other request
            // keeps its path and query but goes to the local server.
            if (request.Method == HttpMethod.Connect)
                throw new HttpRequestException(HttpRequestError.ExtendedConnectNotSupported, "No HTTP/2 here.");
            request.RequestUri = new Uri(new Uri(url), request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, token);
        }
    }

    [Fact]
    public async Task StreamingEngineReachesTheServerThroughAssemblyTransport()
    {
        keys.Set("assemblyai", "aai-test");
        server.Transcripts = ["one", "two"];
        using var redirect = new Redirect(server.Url);
        // The factory sets AssemblyTransport on the settings before each connection is built.
        await using var transcriber = new Transcriber(keys, (cfg, partial, stable) =>
        {
            cfg.AssemblyTransport = redirect;
            return new RealtimeConnection(cfg, partial, stable);
        });
        using var archive = new RecordingArchive(storage, Cfg(RecognitionEngine.AssemblyAI), false);
        // The two turns are joined with a single space.
        Assert.Equal("one two", await DictateAsync(transcriber, archive, Enumerable.Range(0, 5).Select(_ => Chunk(true))));
        // Five chunks are 24000 bytes.
        Assert.True(server.Bytes >= 24000);
        // The request carries the speech_model query and the AssemblyAI key as the whole
        // Authorization header, without Bearer.
        Assert.Contains(server.Requests, r => r.StartsWith("GET /v3/ws?speech_model=u3-rt-pro aai-test"));
    }

    [Fact]
    public async Task WarmSessionCarriesASoftCommittedRecording()
    {
        server.Transcripts = ["First sentence.", "Second sentence."];
        var cfg = Cfg(RecognitionEngine.OpenAILive);
        cfg.SoftCommits = true;
        cfg.KeepConnectionWarm = true;
        // No speculative guesses, so the one connection is the warm one.
        cfg.SpeculativeFinish = false;
        await using var transcriber = new Transcriber(keys);
        // Warming up opens the single connection before recording starts.
        await transcriber.WarmUpAsync(cfg);
        Assert.Equal(1, server.Connections);
        using var archive = new RecordingArchive(storage, cfg, false);
        var stable = new List<string>();
        // 13 s of speech, a 1.2 s pause (the soft commit), then 2 s more speech.
        var chunks = Enumerable.Repeat(true, 130).Concat(Enumerable.Repeat(false, 12)).Concat(Enumerable.Repeat(true, 20));
        // 130 speech chunks, 12 silent ones, then 20 more speech chunks: 162 chunks in all.
        var text = await DictateAsync(transcriber, archive, chunks.Select(Chunk), stable);
        Assert.Equal("First sentence. Second sentence.", text);
        // Still one connection: the recording ran on the warm session, and the soft commit did not
        // reconnect.
        Assert.Equal(1, server.Connections);
        // The first entry of SoftCommitOffsets holds exactly one offset, from the pause.
        Assert.Single(archive.Manifest.SoftCommitOffsets[0]);
        // The first sentence is reported as stable text before the recording ends.
        Assert.Contains("First sentence.", stable);
    }

    [Fact]
    public async Task AFailedWarmUpWaitsUntilTheNetworkComesBack()
    {
        server.Connection = _ => RealtimeServer.Behaviour.Reject;
        var cfg = Cfg(RecognitionEngine.OpenAILive);
        cfg.KeepConnectionWarm = true;
        await using var transcriber = new Transcriber(keys);
        // The controller warms up on every idle tick.
        for (var tick = 0; tick < 4; tick++) await transcriber.WarmUpAsync(cfg);
        // Four warm-ups after a rejected upgrade made only one connection attempt, so the failure
        // is remembered.
        Assert.Equal(1, server.Connections);
        await transcriber.SetNetworkAvailableAsync(false);
        // Going offline and back online clears that memory, so the next warm-up tries again.
        await transcriber.SetNetworkAvailableAsync(true);
        await transcriber.WarmUpAsync(cfg);
        Assert.Equal(2, server.Connections);
    }

    [Theory]
    [InlineData(RealtimeServer.Behaviour.Refuse, true)]
    [InlineData(RealtimeServer.Behaviour.Drop, false)]
    public async Task FailedServiceLeavesTheRecordingForRetry(RealtimeServer.Behaviour behaviour, bool refusal)
    {
        server.Connection = _ => behaviour;
        await using var transcriber = new Transcriber(keys);
        using var archive = new RecordingArchive(storage, Cfg(), false);
        var progress = new List<string>();
        // Both behaviours end in IncompleteTranscriptionException; Refusal tells the refused key
        // apart from the dropped connection.
        var failure = await Assert.ThrowsAsync<IncompleteTranscriptionException>(() =>
            DictateAsync(transcriber, archive, Enumerable.Range(0, 10).Select(_ => Chunk(true)), progress: progress));
        Assert.Equal(refusal, TranscriptionErrors.Refusal(failure));
        // A refusal is neither reconnected nor replayed; a dropped connection is replayed, and the
        // replay counts as recovering.
        Assert.Equal(refusal, progress.Count == 0);
        Assert.Equal(!refusal, progress.Contains("Restoring the connection from saved audio… True"));
        Assert.False(archive.Manifest.TranscriptionComplete);
        // All ten chunks, 48000 bytes, are still in the archive's audio file for a retry.
        Assert.Equal(48000, new FileInfo(archive.AudioPath).Length);

        server.Connection = _ => RealtimeServer.Behaviour.Transcribe;
        // With the server transcribing again, RecoverAsync transcribes the saved audio and marks
        // the archive complete.
        Assert.Equal("hello world", await transcriber.RecoverAsync(archive, _ => { }, CancellationToken.None));
        Assert.True(archive.Manifest.TranscriptionComplete);
    }

    [Fact]
    public void ATruncatedFinalIsHeldOnceThenFallsBackToItsPartial()
    {
        var items = new RealtimeItems(pieces: true);
        items.SentCommit();
        items.Acknowledge("a");
        items.Delta("a", "two three four");
        items.BeginFinish();
        // Only the first suspicious completion asks for a grace wait.
        Assert.Equal("a", items.Completed("a", "two"));
        Assert.Null(items.Completed("a", "two"));
        Assert.Null(items.Complete);
        // During the wait StreamedFallback already holds the partial, and FinishGrace on that id
        // settles on it.
        Assert.Equal("two three four", items.StreamedFallback);
        items.FinishGrace("a");
        Assert.Equal("two three four", items.Complete);
    }

    /// <summary>
    /// An ellipsis counts as an omission only when the partial has real words in its place; "dot
    /// dot dot", "sorry" or nothing at the end don't count.
    /// </summary>
    [Theory]
    [InlineData("we should meet … at noon today", "we should meet on the roof at noon today", true)]
    [InlineData("we should meet … at noon today", "we should meet dot dot dot at noon today", false)]
    [InlineData("we should meet … at noon today", "we should meet sorry at noon today", false)]
    [InlineData("we should meet at noon …", "we should meet at noon on the roof", true)]
    [InlineData("we should meet at noon …", "we should meet at noon", false)]
    public void EllipsisOmissionNeedsWordsMissingFromTheGap(string final, string partial, bool omission) =>
        Assert.Equal(omission, RealtimeItems.HasEllipsisOmission(final, partial));

    [Fact]
    public void EnergyMeasuresPauseAndSpeechAgainstTheNoiseFloor()
    {
        // At 24000 Hz SegmentEnergy works in windows of 240 samples, 10 ms each.
        var energy = new SegmentEnergy(24000);
        foreach (var speech in Enumerable.Repeat(true, 20).Concat(Enumerable.Repeat(false, 10)))
            energy.Observe(Chunk(speech));
        Assert.Equal(240, energy.WindowSamples);
        Assert.True(energy.LastWindowQuiet);
        // The pause is the 1 s of silence and the 20 ms gap that ended the last tone chunk.
        Assert.Equal(24480, energy.PauseSamples);
        Assert.Equal(24480, energy.SilentSamples);
        // 80 of every 100 ms held the tone.
        Assert.Equal(20 * 8 * 240, energy.SpeechSamplesSinceMark);
        // Mark restarts the speech count for a new segment.
        energy.Mark();
        Assert.Equal(0, energy.SpeechSamplesSinceMark);

        // A steady tone sets its own floor, so it is not speech above it.
        var steady = new SegmentEnergy(24000);
        // 2400 samples of a constant 3000, 100 ms per call.
        var tone = Enumerable.Range(0, 2400).SelectMany(_ => BitConverter.GetBytes((short)3000)).ToArray();
        for (var i = 0; i < 20; i++) steady.Observe(tone);
        Assert.Equal(0, steady.SpeechSamplesSinceMark);
        // Three bytes are not a whole number of 16-bit samples, so Observe throws.
        Assert.Throws<InvalidDataException>(() => steady.Observe(new byte[3]));
        // A clipped sample at full negative scale is the loudest there is, not an overflow.
        steady.Observe(Enumerable.Range(0, 240).SelectMany(_ => BitConverter.GetBytes(short.MinValue)).ToArray());
        // The clipped window reads as loud, not quiet.
        Assert.False(steady.LastWindowQuiet);
    }
}
