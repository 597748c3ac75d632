/*
 * Streams recorded audio, already saved to the archive's audio file, to a speech provider in
 * sections, and joins the per-section transcripts the archive commits. RunAsync reads the live
 * channel and tracks energy to cut sections early at pauses, place soft commits and start shadow
 * connections that transcribe the tail ahead of the section's finish. Each section and shadow has
 * a worker that re-reads the file from its own start offset. All shared state is guarded by one
 * lock object, and workers are woken through per-object semaphores. Sections that fail are
 * replayed from the file after the stream ends. RecoverAsync seals any unsegmented audio and
 * transcribes every segment that has no saved transcript.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Channels;
using ValriNor.Core;

namespace ValriNor.Providers;

/// <summary>
/// A non-null sessionFactory takes precedence over the built-in session types. segmentSeconds sets
/// the full section length, which RunAsync turns into bytes as SampleRate * 2 * segmentSeconds.
/// </summary>
public sealed class Transcriber(
    KeyStore keys,
    Func<Settings, Action<string>, Action<string>, ITranscriptionSession>? sessionFactory = null,
    double segmentSeconds = 60) : IAsyncDisposable
{
    private readonly KeyStore _keys = keys;
    private readonly Func<Settings, Action<string>, Action<string>, ITranscriptionSession>? _sessionFactory =
        sessionFactory;
    private readonly double _segmentSeconds = segmentSeconds;
    /// <summary>
    /// Created only on the first read of Warm. Until then it stays null, so the network, reset and
    /// dispose members skip it.
    /// </summary>
    private WarmSessionPool? warm;
    /// <summary>
    /// Stored even before the pool exists, so that WarmUpAsync can pass the latest state to a newly
    /// created pool.
    /// </summary>
    private volatile bool networkAvailable = true;

    /// <summary>
    /// Pooled sessions get no-op callbacks; RunSectionAsync installs the real ones with
    /// SetCallbacks after taking a session.
    /// </summary>
    private WarmSessionPool Warm => warm ??= new(
        cfg => Create(cfg, _ => { }, _ => { }));

    /// <summary>Keeps the next personal-key session connected while dictation is idle.</summary>
    public async Task WarmUpAsync(Settings cfg)
    {
        // Only personal-key sessions are pooled; the account-session path never warms.
        if (!cfg.UsePersonalKeys) return;
        var pool = Warm;
        // The current network state is pushed first, so that a pool created by this call does not
        // warm while the network is down.
        await pool.SetNetworkAvailableAsync(networkAvailable);
        // Await the first connect so a quick press usually reuses that session.
        await pool.WarmAsync(
            cfg,
            _keys.Get(cfg.Engine == RecognitionEngine.AssemblyAI ? "assemblyai" : "openai"));
    }

    public async Task SetNetworkAvailableAsync(bool available)
    {
        networkAvailable = available;
        if (warm != null) await warm.SetNetworkAvailableAsync(available);
    }

    /// <summary>
    /// Returns a completed task when no pool was ever created.
    /// </summary>
    public Task ResetWarmAsync() => warm?.ResetAsync() ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        if (warm != null) await warm.DisposeAsync();
    }

    private ITranscriptionSession Create(
        Settings cfg,
        Action<string> partial,
        Action<string> stable)
    {
        // The factory's result wins unless it is null. The fallback picks RealtimeConnection for
        // personal keys and ExpertiseTranscription, which receives the key store, otherwise.
        return _sessionFactory?.Invoke(cfg, partial, stable) ?? (cfg.UsePersonalKeys
            ? new RealtimeConnection(cfg, partial, stable)
            : new ExpertiseTranscription(_keys, cfg, partial, stable));
    }

    /// <summary>
    /// Refusals are excluded before the type test. Only IO, WebSocket, timeout and HTTP request
    /// errors are retried.
    /// </summary>
    private static bool Retryable(Exception ex) =>
        !TranscriptionErrors.Refusal(ex) && ex is IOException or System.Net.WebSockets.WebSocketException
            or TimeoutException or HttpRequestException;

    /// <summary>
    /// Callers hold stateGate. Clearing Guess before cancelling means a shadow that fails because
    /// of this cancel no longer matches section.Guess, so it does not set shadowFailed. A second
    /// call finds null and does nothing.
    /// </summary>
    private static void Release(Section section)
    {
        var guess = section.Guess;
        section.Guess = null;
        if (guess is not null)
        {
            guess.Cancellation.Cancel();
            // Wakes a shadow blocked on its semaphore so it observes the cancellation.
            guess.Pulse();
        }
    }

    /// <summary>
    /// Live state of one section, as byte offsets into the audio file. Limit is the number of bytes
    /// received so far, End is set once the section is sealed, and Commits lists the soft-commit
    /// offsets in order. Generation lets stale session callbacks be dropped.
    /// </summary>
    private sealed class Section(int index, long start)
    {
        public readonly int Index = index;
        public readonly long Start = start;
        public long Limit = start;
        public long? End;
        public readonly List<long> Commits = [];
        public readonly SemaphoreSlim Wake = new(0, 1);
        public Task<string> Task = null!;
        public ITranscriptionSession? Session;
        public int Generation;
        public string Partial = "", Stable = "";
        public Exception? Error;
        public bool PauseStarted;
        public bool PauseOnly;
        public bool QuietTail;
        public bool CatchingUp;
        public int SilentSamples;
        public Shadow? Guess;

        public void Pulse()
        {
            // The semaphore's maximum count is 1, so repeated pulses merge into one wake, and the
            // woken worker re-reads all state under the lock.
            try { Wake.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// A speculative second connection over the audio from Start, the section start or its last
    /// soft commit. Limit grows with the recording until the shadow is committed. At that point
    /// Covered fixes its end, and the shadow's result becomes the section's suffix.
    /// </summary>
    private sealed class Shadow(
        long start,
        long initial,
        int generation,
        CancellationToken parent)
    {
        public readonly long Start = start;
        public readonly long Initial = initial;
        public readonly int Generation = generation;
        public long Limit = start;
        public long Offset = start;
        public long Covered;
        /// <summary>Window count of the section voice at commit time; a later window means more voice.</summary>
        public int WindowMark;
        public bool Committed;
        public DateTimeOffset CommittedAt;
        public Task<string> Task = null!;
        public readonly CancellationTokenSource Cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(parent);
        public readonly SemaphoreSlim Wake = new(0, 1);

        public void Pulse()
        {
            try { Wake.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    public async Task<string> RunAsync(
        RecordingArchive archive, ChannelReader<byte[]> audio, Action<string> partial,
        CancellationToken token, Action<string>? stable = null, Action<string>? progress = null,
        TranscriptionRunState? runState = null)
    {
        var cfg = archive.Manifest.Settings;
        // The account path uses a fixed non-empty marker, so the empty-key check below can only
        // fail for personal keys.
        var key = cfg.UsePersonalKeys
            ? _keys.Get(cfg.Engine == RecognitionEngine.AssemblyAI ? "assemblyai" : "openai")
            : "account-session";
        if (key.Length == 0)
            throw new InvalidOperationException("Add a transcription provider key in Settings → Account.");
        // Cancelled in the finally block, so any worker or shadow still running stops when
        // RunAsync leaves.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        var sections = new List<Section>();
        var stateGate = new object();
        var workers = new List<Task>();
        var shadows = new List<Shadow>();
        var energy = new SegmentEnergy(cfg.SampleRate);
        var offset = 0L;
        // The total unpadded bytes handed to frozen shadows. Starting or freezing a shadow
        // requires this total plus the new span to stay within three times the recorded bytes.
        var guessedCoverage = 0L;
        var recording = true;
        var replaying = false;
        var shadowFailed = false;
        // Set when the previous section was cut early at a pause. The next section is then created
        // with PauseStarted.
        var delayedCut = false;
        var lastStable = "";
        // Zero, negative, NaN or infinite lengths would make the per-section byte limit
        // (`SampleRate * 2 * _segmentSeconds`) zero or meaningless.
        if (!double.IsFinite(_segmentSeconds) || _segmentSeconds <= 0)
            throw new ArgumentOutOfRangeException("segmentSeconds");

        // Reported to runState. Returns false while recording. Afterwards it returns true while
        // replaying, while any sealed unfinished section is catching up after a reconnect, or when
        // every such section's session seems unresponsive. The length check keeps an empty set
        // from counting as all unresponsive.
        bool Draining()
        {
            lock (stateGate)
            {
                if (recording) return false;
                var open = sections
                    .Where(s => s.End is { } && s.Task is { IsCompleted: false }).ToArray();
                return replaying || open.Any(s => s.CatchingUp)
                    || (open.Length > 0 && open.All(s => s.Session?.SeemsUnresponsive == true));
            }
        }

        Section NewSection(bool pause)
        {
            Section section;
            lock (stateGate)
            {
                // The index equals the list position, and the section starts at the current total
                // offset.
                section = new(sections.Count, offset) { PauseStarted = pause };
                sections.Add(section);
            }
            // Started after the section is in the list, so that Publish and Draining already see
            // it.
            section.Task = RunSectionAsync(section, false);
            workers.Add(section.Task);
            return section;
        }

        void Publish()
        {
            string current, delta;
            lock (stateGate)
            {
                // For each section, the current text is the committed transcript if saved, else
                // the live partial.
                var saved = archive.TranscriptsSnapshot();
                current = TranscriptText.Join(sections.Select(s =>
                    saved.GetValueOrDefault(s.Index, s.Partial)));
                var completed = new List<string>();
                // The stable delta is the run of committed sections up to the first uncommitted
                // one, plus that section's Stable text if non-empty. For example, with saved
                // {0:"a", 1:"b"} and section 2 Stable "c", the delta is the join of a, b and c,
                // and section 3 is never reached.
                foreach (var section in sections)
                {
                    if (saved.TryGetValue(section.Index, out var committed))
                    {
                        completed.Add(committed);
                        continue;
                    }
                    if (section.Stable.Length > 0) completed.Add(section.Stable);
                    break;
                }
                delta = TranscriptText.Join(completed);
                // The stable callback fires only when the delta changes. An empty delta leaves
                // lastStable unchanged.
                if (delta == lastStable) delta = "";
                else if (delta.Length > 0) lastStable = delta;
            }
            // Callbacks run outside the lock.
            partial(current);
            if (delta.Length > 0) stable?.Invoke(delta);
        }

        // Sends the shadow's audio from its own start up to Limit on a fresh, unpooled connection.
        // Once committed and fully sent, it pads and finishes the connection. A failure that is
        // not a cancellation marks shadowFailed, which stops new shadows.
        async Task<string> GuessAsync(Section section, Shadow shadow)
        {
            try
            {
                ITranscriptionSession connection = Create(cfg, _ => { }, _ => { });
                try
                {
                    await connection.ConnectAsync(key, shadow.Cancellation.Token);
                    using var input = new FileStream(archive.AudioPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    input.Position = shadow.Start;
                    while (true)
                    {
                        long limit;
                        bool committed;
                        lock (stateGate)
                        {
                            limit = shadow.Limit;
                            committed = shadow.Committed;
                        }
                        if (input.Position < limit)
                        {
                            // Chunks are at most SampleRate bytes, half a second at two bytes per
                            // sample.
                            var count = (int)Math.Min(cfg.SampleRate, limit - input.Position);
                            var bytes = new byte[count];
                            await input.ReadExactlyAsync(bytes, shadow.Cancellation.Token);
                            await connection.AppendAsync(bytes, shadow.Cancellation.Token);
                            lock (stateGate) shadow.Offset = input.Position;
                            await Task.Delay(10, shadow.Cancellation.Token);
                            continue;
                        }
                        if (committed)
                        {
                            // This shadow owns its own connection; the commit fixed the end of its audio.
                            var padding = TranscriptText.Padding(cfg.SampleRate, section.Index,
                                shadow.Covered - shadow.Start, section.SilentSamples, includeOpen: true);
                            if (padding > 0)
                                await connection.AppendAsync(new byte[padding], shadow.Cancellation.Token);
                            return await connection.FinishAsync(shadow.Cancellation.Token, true, false);
                        }
                        var wake = shadow.Wake.WaitAsync(shadow.Cancellation.Token);
                        // Racing the wake against Failure lets a dropped connection surface even
                        // while no audio is arriving.
                        if (ReferenceEquals(await Task.WhenAny(wake, connection.Failure), connection.Failure))
                            throw await connection.Failure;
                        await wake;
                    }
                }
                finally
                {
                    if (connection is not null) await connection.DisposeAsync();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Only the section's current guess counts. Released shadows were cancelled on
                // purpose.
                lock (stateGate) if (section.Guess == shadow) shadowFailed = true;
                throw;
            }
        }

        async Task<string> FinishWithGuessAsync(
            Section section, ITranscriptionSession connection, CancellationToken attempt)
        {
            Shadow? shadow;
            bool quiet, pauseOnly;
            int silence;
            // The flags are read once under the lock, so the whole finish works from one
            // consistent snapshot.
            lock (stateGate)
            {
                shadow = section.Guess;
                quiet = section.QuietTail;
                pauseOnly = section.PauseOnly;
                silence = section.SilentSamples;
            }

            async Task<string> PaddedFinish(bool covered = false)
            {
                // A reply that covered the tail needs no padding: the covering shadow already added
                // its own.
                var skip = section.Commits.Count > 0 && (quiet || covered);
                // Padding is sized from the whole section length, not from the span after the last
                // soft commit.
                var unpadded = section.End!.Value - section.Start;
                if (!skip)
                {
                    var padding = TranscriptText.Padding(cfg.SampleRate, section.Index, unpadded,
                        silence, includeOpen: cfg.Engine != RecognitionEngine.AssemblyAI);
                    if (padding > 0)
                        await connection.AppendAsync(new byte[padding], attempt);
                }
                return await connection.FinishAsync(attempt, padded: !skip, covered: covered);
            }

            if (pauseOnly) return ""; // no support: the provider yields the same filler for noise
            // Without a committed shadow, the finish is the ordinary padded one.
            if (shadow is null || !shadow.Committed || shadow.Task is null)
                return await PaddedFinish();
            if (section.Commits.Count > 0)
            {
                // Continued speech: the shadow covers the tail; a guess still in flight is spliced
                // right after this window's reply.
                string? draft = null;
                try
                {
                    // Waits until one second after the commit, with a minimum of 0.1 s. Committed
                    // 0.3 s ago gives 0.7 s; committed 2 s ago gives 0.1 s.
                    var wait = Math.Max(0.1, 1.0 - (DateTimeOffset.UtcNow - shadow.CommittedAt).TotalSeconds);
                    draft = await shadow.Task.WaitAsync(TimeSpan.FromSeconds(wait), attempt);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !attempt.IsCancellationRequested) { }
                return draft is null
                    ? await PaddedFinish()
                    : TranscriptText.JoinPieces([
                        await PaddedFinish(covered: true), draft]);
            }
            // Without soft commits, the shadow spans the whole section, so both finishes answer
            // for the same audio, and the first to complete is used.
            var main = PaddedFinish();
            var speculative = shadow.Task;
            var first = await Task.WhenAny(main, speculative);
            try
            {
                return await first;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !attempt.IsCancellationRequested)
            {
                // One model's API error is not an answer: the other model is on the same never-lost
                // audio. Whichever result errored adopts the survivor.
                return first == main
                    ? await speculative.WaitAsync(TimeSpan.FromSeconds(3), attempt)
                    : await main;
            }
            finally
            {
                // Observes a fault of the main finish if the shadow's answer won, so that the
                // abandoned task's exception is not left unobserved.
                _ = main.ContinueWith(
                    static t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        // Each loop pass is one connection attempt that re-reads the section from the file. Live
        // runs retry up to two transient errors while recording continues; replays get one
        // attempt.
        async Task<string> RunSectionAsync(Section section, bool replay)
        {
            var transientAttempts = 0;
            while (true)
            {
                lifetime.Token.ThrowIfCancellationRequested();
                int generation;
                // A new generation per attempt makes callbacks from earlier attempts return
                // without touching the section.
                lock (stateGate) generation = ++section.Generation;
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                ITranscriptionSession? warmed = null;
                // A warm session is taken only for the first live attempt of section 0. TakeAsync
                // may yield null, and then a new session is created.
                if (!replay && section.Index == 0 && transientAttempts == 0 && warm != null)
                    warmed = await warm.TakeAsync(cfg, key, attempt.Token);
                var connection = warmed ?? Create(cfg, _ => { }, _ => { });
                try
                {
                    connection.SetCallbacks(text =>
                    {
                        lock (stateGate)
                        {
                            if (generation != section.Generation) return;
                            section.Partial = text;
                        }
                        Publish();
                    }, text =>
                    {
                        lock (stateGate)
                        {
                            if (generation != section.Generation) return;
                            section.Stable = text;
                        }
                        Publish();
                    });
                    // CatchingUp is true on reconnect attempts, and Draining reads it. It is
                    // cleared once the file has been re-sent up to Limit.
                    lock (stateGate) { section.Session = connection; section.CatchingUp = transientAttempts > 0; }
                    try
                    {
                        if (warmed is null)
                            await connection.ConnectAsync(key, attempt.Token);
                        using var input = new FileStream(archive.AudioPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        input.Position = section.Start;
                        var committed = 0;
                        if (transientAttempts > 0) progress?.Invoke("Reconnecting…");

                        while (true)
                        {
                            long limit;
                            long? end, boundary;
                            lock (stateGate)
                            {
                                limit = section.Limit;
                                end = section.End;
                                // The next soft-commit offset not yet sent, or null.
                                boundary = committed < section.Commits.Count ? section.Commits[committed] : null;
                            }
                            if (input.Position < limit)
                            {
                                // Batches stop at the boundary, so SoftCommitAsync fires exactly
                                // at the recorded offset. AssemblyAI batches are SampleRate / 5
                                // bytes, 0.1 s; others are SampleRate bytes, 0.5 s. At 16000 Hz
                                // that is 3,200 or 16,000 bytes.
                                var limitOfBatch = Math.Min(limit, boundary ?? limit);
                                var batchBytes = cfg.Engine == RecognitionEngine.AssemblyAI
                                    ? cfg.SampleRate / 5 : cfg.SampleRate;
                                var count = (int)Math.Min(batchBytes, limitOfBatch - input.Position);
                                var bytes = new byte[count];
                                await input.ReadExactlyAsync(bytes, attempt.Token);
                                await connection.AppendAsync(bytes, attempt.Token);
                                if (boundary is { } cut && input.Position == cut)
                                {
                                    await connection.SoftCommitAsync(attempt.Token);
                                    committed++;
                                }
                                // The pacing delay applies only while buffered audio remains or on
                                // replay. At the live edge the loop waits on Wake instead.
                                if (input.Position < limit || replay)
                                    await Task.Delay(
                                        cfg.Engine == RecognitionEngine.AssemblyAI ? 100 : (replay ? 25 : 10),
                                        attempt.Token);

                                // A connection failure is surfaced between batches instead of
                                // after the whole backlog.
                                if (connection.Failure.IsCompleted)
                                    throw await connection.Failure;
                                continue;
                            }

                            lock (stateGate) section.CatchingUp = false;

                            // The section is not sealed yet: sleep until a pulse (new audio, a
                            // commit, the seal or a release) or a connection failure.
                            if (!end.HasValue)
                            {
                                var work = section.Wake.WaitAsync(attempt.Token);
                                if (ReferenceEquals(await Task.WhenAny(work, connection.Failure),
                                    connection.Failure))
                                    throw await connection.Failure;
                                await work;
                                continue;
                            }

                            var result = await FinishWithGuessAsync(section, connection, attempt.Token);
                            // Commits before updating the live text, so Publish already reads the
                            // saved transcript.
                            archive.CommitSegment(section.Index, section.End!.Value, result);
                            lock (stateGate)
                            {
                                section.Partial = section.Stable = result;
                                section.Error = null;
                                // The bumped generation stops late callbacks from this connection
                                // from overwriting the final text.
                                section.Generation++;
                                Release(section);
                            }
                            Publish();
                            return result;
                        }
                    }
                    catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        attempt.Cancel();
                        lock (stateGate)
                        {
                            section.Generation++;
                            section.Partial = section.Stable = "";
                            Release(section);
                            section.Error = ex;
                            // A retry needs a live run that is still recording, a section not yet
                            // sealed, and a retryable error. The counter allows two retries; the
                            // third failure rethrows from inside the lock. Error stays set for the
                            // refusal check and for the replay after the stream ends.
                            if (!replay && recording && section.End is null && Retryable(ex)
                                && ++transientAttempts <= 2)
                                shadowFailed = false; // healthy audio: one glitch must not cost the shadow
                            else throw;
                        }
                        progress?.Invoke("Reconnecting — recording continues locally…");
                    }
                    finally
                    {
                        // No part of the attempt that produced a failure may emit into the
                        // replacement's caption.
                        attempt.Cancel();
                    }
                }
                finally
                {
                    // Every attempt's connection is disposed, including a warmed one.
                    if (connection is not null) await connection.DisposeAsync();
                }
            }
        }

        runState?.Observe(Draining);
        Section? section = null;
        try
        {
            // A section is created only when audio arrives after a cut, so a stream ending exactly
            // at a cut leaves no empty section.
            await foreach (var bytes in audio.ReadAllAsync(lifetime.Token))
            {
                if (section is null)
                    section = NewSection(pause: delayedCut);
                var consumed = 0;
                while (consumed < bytes.Length)
                {
                    var current = section!;
                    // A chunk never crosses the full section length; the remainder goes to the
                    // next section. At 16000 Hz and 60 s, full is 1,920,000 bytes. With 1,919,000
                    // held and a 3,200-byte chunk, 1,000 bytes go here and 2,200 go to the new
                    // section.
                    var count = (int)Math.Min(
                        bytes.Length - consumed,
                        (long)(cfg.SampleRate * 2 * _segmentSeconds) - (offset - current.Start));
                    var batch = bytes.AsSpan(consumed, count).ToArray();
                    consumed += count;
                    lock (stateGate)
                    {
                        energy.Observe(batch);
                        offset += count;
                        current.Limit = offset;
                        current.SilentSamples = energy.SilentSamples;
                        current.Pulse();
                        // Measures from the last soft commit, or from the section start. Coverage
                        // is in samples, two bytes each.
                        var previousCut = current.Commits.LastOrDefault(current.Start);
                        var unpadded = offset - previousCut;
                        var coverage = unpadded / 2L;

                        var pause = Math.Min(energy.PauseSamples, coverage);
                        // The tail is quiet when the last window is quiet, low-energy plus pending
                        // samples span everything since the cut, and no speech was seen since the
                        // mark.
                        current.QuietTail = energy.LastWindowQuiet
                            && energy.LowEnergySamples + energy.PendingSamples >= coverage
                            && energy.SpeechSamplesSinceMark == 0;

                        var guess = current.Guess;
                        if (guess is not null)
                        {
                            var samplesAfterCut = (offset - guess.Covered) / 2L;
                            // By precedence, a committed guess is dropped when voice follows its
                            // cut, and any guess is dropped once 20 s of bytes follow the last
                            // cut. An uncommitted guess that survives just follows the recording.
                            if (guess.Committed && samplesAfterCut > 0 && (!energy.LastWindowQuiet
                                || energy.LowEnergySamples + energy.PendingSamples < samplesAfterCut
                                || energy.SpeechSamples(guess.WindowMark) > 0)
                                || unpadded > cfg.SampleRate * 2L * 20)
                                Release(current);
                            else if (!guess.Committed)
                            {
                                guess.Limit = offset;
                                guess.Pulse();
                            }
                        }

                        // A soft commit needs OpenAILive with soft commits on, at least 12 s of
                        // samples since the last cut, a pause of at least 1 s, and 0.6 s of speech
                        // since the mark.
                        if (cfg.Engine == RecognitionEngine.OpenAILive && cfg.SoftCommits
                            && coverage >= cfg.SampleRate * 12L
                            && pause >= cfg.SampleRate
                            && energy.SpeechSamplesSinceMark >= cfg.SampleRate * 0.6)
                        {
                            // The torn-off guess would otherwise keep billing and feed its
                            // finish onto a section that scrapped it.
                            Release(current);
                            current.Commits.Add(offset);
                            // Recorded in the archive so that RecoverAsync replays the same cuts.
                            archive.RecordSoftCommit(current.Index, offset);
                            current.Pulse();
                            energy.Mark();
                            current.QuietTail = true;
                            // Resetting these makes the shadow-start check below see a zero-length
                            // span, so no new shadow starts at the commit point itself.
                            previousCut = offset;
                            unpadded = 0;
                        }
                        else if (current.Guess is { Committed: false } frozen
                            && pause >= cfg.SampleRate * 0.6
                            && energy.SpeechSamplesSinceMark >= cfg.SampleRate * 0.6
                            && (offset - frozen.Initial) / 2.0
                                >= Math.Max(cfg.SampleRate * 0.5, 0.2 * (frozen.Initial - frozen.Start) / 2)
                            && guessedCoverage + unpadded <= 3L * offset)
                        {
                            // The frozen guess covers through this same quiet point; its result
                            // is the suffix.
                            frozen.Committed = true;
                            // Limit equals Covered, so GuessAsync sends up to here and then
                            // finishes.
                            frozen.Covered = offset;
                            frozen.Limit = offset;
                            // Later voice is detected by counting speech windows after this mark.
                            frozen.WindowMark = energy.WindowsSinceMark;
                            frozen.CommittedAt = DateTimeOffset.UtcNow;
                            guessedCoverage += unpadded;
                            frozen.Pulse();
                        }

                        // A new shadow needs no current guess, no earlier shadow failure, a
                        // provider other than AssemblyAI, SpeculativeFinish on, between SampleRate
                        // bytes (0.5 s) and 20 s since the cut, room in the budget, and no error
                        // on the section.
                        if (current.Guess is null && !shadowFailed
                            && cfg.Engine != RecognitionEngine.AssemblyAI
                            && cfg.SpeculativeFinish
                            && unpadded >= cfg.SampleRate
                            && unpadded <= cfg.SampleRate * 2L * 20
                            && guessedCoverage + unpadded <= 3L * offset
                            && current.Error is null)
                        {
                            var shadow = new Shadow(previousCut, offset, current.Generation, lifetime.Token) { Limit = offset };
                            current.Guess = shadow;
                            shadows.Add(shadow);
                            shadow.Task = Task.Run(() => GuessAsync(current, shadow));
                            workers.Add(shadow.Task);
                        }

                        var length = offset - current.Start;
                        var full = (long)(cfg.SampleRate * 2 * _segmentSeconds);
                        // The section is cut at exactly full length, or early once past three
                        // quarters of it with a pause of at least 0.3 s.
                        if (length == full
                            || length >= full * 3 / 4
                            && energy.PauseSamples >= cfg.SampleRate * 0.3)
                        {
                            archive.SealSegment(current.Index, offset);
                            current.End = offset;
                            delayedCut = length != full;
                            // Windows already behind the cut are moot; stopped-for-good
                            // guesses release their connections now, not at stream end.
                            Release(current);
                            current.Pulse();
                            // Clearing section lets the next section be created from the cut
                            // offset, while the sealed section's worker finishes on its own.
                            section = null;
                            energy.BeginTurn();
                        }
                    }
                    // Created here only if bytes of this chunk remain; otherwise it is created
                    // when the next chunk arrives.
                    if (section is null && consumed < bytes.Length) section = NewSection(pause: delayedCut);
                }
            }

            lock (stateGate)
            {
                recording = false;
                // The last section ends with the stream.
                if (section is not null)
                {
                    archive.SealSegment(section.Index, offset);
                    section.End = offset;
                    // A section that began after a pause-cut, has no soft commits and holds only
                    // quiet audio is marked pause-only, which finishes it with an empty
                    // transcript.
                    section.PauseOnly = section.PauseStarted && section.Commits.Count == 0
                        && energy.SpeechSamplesSinceMark == 0 && energy.LastWindowQuiet
                        && energy.LowEnergySamples + energy.PendingSamples >= (offset - section.Start) / 2L;
                    // A committed guess is kept unless more voice followed its cut.
                    var guess = section.Guess;
                    // The same voice-after-cut test as during recording applies. An uncommitted
                    // guess is always released, since it would never reach a commit.
                    if (guess is { Committed: true })
                    {
                        var samplesAfterCut = (offset - guess.Covered) / 2L;
                        if (samplesAfterCut > 0 && (!energy.LastWindowQuiet
                            || energy.LowEnergySamples + energy.PendingSamples < samplesAfterCut
                            || energy.SpeechSamples(guess.WindowMark) > 0))
                            Release(section);
                    }
                    else Release(section);
                    // Wakes the worker so it sees End and finishes.
                    section.Pulse();
                }
            }

            foreach (var pending in sections)
            {
                // Errors are swallowed here. Failed sections lack a saved transcript and are
                // handled below, unless the caller cancelled.
                try { await pending.Task; }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch { }
            }

            // Recovery is provider-independent and reads the same local files.
            var unfinished = sections.Where(s =>
                !archive.TranscriptsSnapshot().ContainsKey(s.Index)).ToArray();
            // A refusal ends the run immediately with the first refused section's error; other
            // failures are replayed.
            if (unfinished.Any(s => s.Error is { } ex && TranscriptionErrors.Refusal(ex)))
                throw new IncompleteTranscriptionException(
                    unfinished.First(s => s.Error is { } ex && TranscriptionErrors.Refusal(ex)).Error!);
            // Replays run one at a time and in order, using replay mode: no warm session, no
            // in-loop retry, and paced sends.
            foreach (var retry in unfinished)
            {
                // Makes Draining report true for the rest of the run.
                lock (stateGate) replaying = true;
                progress?.Invoke("Restoring the connection from saved audio…");
                retry.Task = RunSectionAsync(retry, true);
                workers.Add(retry.Task);
                try { await retry.Task; }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex) { throw new IncompleteTranscriptionException(ex); }
            }
            archive.Manifest.TranscriptionComplete = true;
            archive.Manifest.Error = null;
            archive.Checkpoint();
            // Joins all saved transcripts, including the replayed ones.
            return TranscriptText.Join(archive.TranscriptsSnapshot().Values);
        }
        finally
        {
            runState?.Finished();
            // Cancelled before releasing and pulsing, so every waiting loop wakes into a cancelled
            // token and exits.
            lifetime.Cancel();
            lock (stateGate)
                foreach (var target in sections)
                {
                    Release(target);
                    target.Pulse();
                }
            // All workers are awaited before their semaphores and token sources are disposed, so
            // none touches a disposed object.
            foreach (var worker in workers)
                try { await worker; } catch { }
            foreach (var shadow in shadows)
            {
                shadow.Cancellation.Dispose();
                shadow.Wake.Dispose();
            }
            foreach (var target in sections) target.Wake.Dispose();
        }
    }

    /// <summary>
    /// Resumes an archive from its files alone. Segments that already have a saved transcript are
    /// skipped, so it can be run again after a partial failure.
    /// </summary>
    public async Task<string> RecoverAsync(
        RecordingArchive archive, Action<string> partial, CancellationToken token)
    {
        var cfg = archive.Manifest.Settings;
        var key = cfg.UsePersonalKeys
            ? _keys.Get(cfg.Engine == RecognitionEngine.AssemblyAI ? "assemblyai" : "openai")
            : "account-session";
        if (key.Length == 0)
            throw new InvalidOperationException("Save the recording's provider key before retrying.");
        using var input = new FileStream(archive.AudioPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var sealedEnd = archive.Manifest.SegmentEnds.LastOrDefault();
        // Audio past the last sealed end is sealed in fixed 60 s slices, whatever segmentSeconds
        // is. At 16000 Hz, with no sealed ends and a file of 2,500,000 bytes, the segments end at
        // 1,920,000 and 2,500,000.
        while (sealedEnd < input.Length)
        {
            sealedEnd = Math.Min(input.Length, sealedEnd + cfg.SampleRate * 2L * 60L);
            archive.SealSegment(archive.Manifest.SegmentEnds.Count, sealedEnd);
        }
        for (var index = 0; index < archive.Manifest.SegmentEnds.Count; index++)
        {
            if (archive.TranscriptsSnapshot().ContainsKey(index)) continue;
            var start = index == 0 ? 0L : archive.Manifest.SegmentEnds[index - 1];
            var end = archive.Manifest.SegmentEnds[index];
            input.Position = start;
            var energy = new SegmentEnergy(cfg.SampleRate);
            // Live text shows the saved transcripts with this segment's partial text appended.
            // Stable text is ignored.
            ITranscriptionSession connection = Create(cfg,
                text => partial(TranscriptText.Join(archive.TranscriptsSnapshot().Values.Append(text))),
                _ => { });
            try
            {
                await connection.ConnectAsync(key, token);
                // Soft commits made during recording are replayed at the same byte offsets.
                var offsets = archive.Manifest.SoftCommitOffsets.GetValueOrDefault(index) ?? new List<long>();
                var commit = 0;
                while (input.Position < end)
                {
                    var boundary = Math.Min(end, commit < offsets.Count ? offsets[commit] : end);
                    // Chunks are SampleRate / 5 samples of two bytes, 0.2 s, and stop at the next
                    // boundary. At 16000 Hz that is 6,400 bytes.
                    var count = (int)Math.Min(cfg.SampleRate / 5 * 2, boundary - input.Position);
                    var bytes = new byte[count];
                    await input.ReadExactlyAsync(bytes, token);
                    energy.Observe(bytes);
                    await connection.AppendAsync(bytes, token);
                    if (commit < offsets.Count && input.Position == offsets[commit])
                    {
                        await connection.SoftCommitAsync(token);
                        energy.Mark();
                        commit++;
                    }
                    await Task.Delay(cfg.Engine == RecognitionEngine.AssemblyAI ? 100 : 25, token);
                }
                // This mirrors QuietTail. With soft commits and only quiet audio after the last
                // one, the finish is sent unpadded.
                var quiet = offsets.Count > 0 && energy.LastWindowQuiet
                    && energy.LowEnergySamples + energy.PendingSamples >= (end - offsets[^1]) / 2L
                    && energy.SpeechSamplesSinceMark == 0;
                var padding = quiet ? 0 : TranscriptText.Padding(cfg.SampleRate, index, end - start,
                    energy.SilentSamples, cfg.Engine != RecognitionEngine.AssemblyAI);
                if (padding > 0)
                    await connection.AppendAsync(new byte[padding], token);
                // Committing per segment lets a later run skip the segments finished here.
                archive.CommitSegment(index, end, await connection.FinishAsync(token, !quiet, false));
                partial(TranscriptText.Join(archive.TranscriptsSnapshot().Values));
            }
            finally
            {
                if (connection is not null) await connection.DisposeAsync();
            }
        }
        // Marked complete only after every segment has a transcript.
        archive.Manifest.TranscriptionComplete = true;
        archive.Manifest.Error = null;
        archive.Checkpoint();
        return TranscriptText.Join(archive.TranscriptsSnapshot().Values);
    }
}
