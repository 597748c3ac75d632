/*
 * Captures microphone PCM through a replaceable input and forwards 16-bit chunks and a meter level
 * to subscribers. It also recovers when the device changes or goes silent. Start, StopAsync,
 * DisposeAsync and every recheck pass take the single transition semaphore, so opening, closing
 * and reopening never overlap. Each open builds a Run whose handlers check, under its Forwarding
 * lock, that it is still current and accepting before anything reaches subscribers. Change notices
 * and a two-second start probe queue rechecks that reopen the input, fall back once to another
 * microphone, or report failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

namespace ValriNor.Platform;

/// <summary>A capture microphone.</summary>
public sealed record Microphone(string Id, string Name);

/// <summary>
/// Notice has empty default accessors and the keepWarm overload defaults to a plain stop, so
/// implementers may ignore both.
/// </summary>
public interface IAudioCapture : IAsyncDisposable
{
    event Action<byte[]> Chunk;
    event Action<float> Level;
    event Action<string> Interrupted;
    event Action<string> Notice { add { } remove { } }
    event Action<Exception> Failed;
    void Start(string id, int sampleRate);
    Task StopAsync();
    Task StopAsync(bool keepWarm) => StopAsync();
}

/// <summary>Desktop microphone implementation behind the sole package-root native capture contract.</summary>
internal interface IAudioInput : IAsyncDisposable
{
    event Action<byte[]> Chunk;
    event Action ConfigurationChanged;
    /// <summary>
    /// Defaults to an empty id; Open copies it into failedEndpoint, so the fallback lookup may then
    /// receive an empty id.
    /// </summary>
    string EndpointId => "";
    bool IsCurrent { get; }
    void Start();
    Task StopAsync();
}

public sealed partial class AudioCapture : IAudioCapture
{
    /// <summary>
    /// Expressed on the 0 to 1 scale returned by MeterLevel.
    /// </summary>
    public const float AudibleLevel = .04f;
    /// <summary>
    /// One opened input with its own forwarding state. Accepting and Parked are only written under
    /// Forwarding, and the counters use Interlocked or Volatile because callbacks, probes and
    /// rechecks run on other threads.
    /// </summary>
    private sealed class Run(IAudioInput input)
    {
        public readonly IAudioInput Input = input;
        public readonly object Forwarding = new();
        public bool Accepting = true;
        public bool Parked;
        /// <summary>
        /// Set to 1 while a recheck is queued or running so notices coalesce into one pass; Notices
        /// counts every notice so a pass can tell whether more arrived.
        /// </summary>
        public int Rechecking;
        public int Notices;
        public int Frames;
        /// <summary>
        /// Set by the start probe when no frame arrived; makes the next recheck treat the run as
        /// failed even if the input reports it is current.
        /// </summary>
        public int Stalled;
        public readonly CancellationTokenSource Probe = new();
        public Action<byte[]> OnChunk = null!;
        public Action OnChange = null!;

        /// <summary>
        /// Needs the exact delegate instances stored in OnChunk and OnChange, since removing a
        /// newly created lambda would unhook nothing.
        /// </summary>
        public void Detach()
        {
            Input.Chunk -= OnChunk;
            Input.ConfigurationChanged -= OnChange;
        }
    }

    private readonly Func<string, int, IAudioInput> create;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Func<string, string?> fallback;
    private readonly SemaphoreSlim transition = new(1, 1);
    private Run? current;
    /// <summary>
    /// selected is the id the caller asked for, openedId the device actually opened, and
    /// failedEndpoint the endpoint reported by the last created input.
    /// </summary>
    private string selected = "";
    private string openedId = "";
    private string failedEndpoint = "";
    /// <summary>
    /// wanted is cleared by stops, disposal and failures without taking transition, so background
    /// work rereads it between steps.
    /// </summary>
    private bool wanted, disposed, fallbackUsed;
    private int capturedFrames, rate, recoveriesWithoutAudio;
    public event Action<byte[]>? Chunk;
    public event Action<float>? Level;
    public event Action<string>? Interrupted;
    public event Action<string>? Notice;
    public event Action<Exception>? Failed;
    public AudioCapture() : this(static (id, rate) => new WasapiAudioInput(id, rate), null, MicrophoneFallback.Find) { }

    /// <summary>
    /// Tests can inject the input factory, the delay used by the start probe, and the fallback
    /// lookup; without them delays use Task.Delay and no fallback device is ever offered.
    /// </summary>
    internal AudioCapture(Func<string, int, IAudioInput> create,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<string, string?>? fallback = null)
    {
        this.create = create;
        this.delay = delay ?? ((wait, token) => Task.Delay(wait, token));
        this.fallback = fallback ?? (_ => null);
    }

    /// <summary>
    /// Lists active capture endpoints, disposing each device after copying its id and name; a COM
    /// failure while enumerating yields an empty array.
    /// </summary>
    public static Microphone[] Devices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            var list = new List<Microphone>();
            foreach (var device in devices) using (device) list.Add(new Microphone(device.ID, device.FriendlyName));
            return list.ToArray();
        }
        catch (COMException) { return []; }
    }
    /// <summary>
    /// Any exception from IsCurrent counts as unhealthy, so a broken input is closed rather than
    /// ending the recheck.
    /// </summary>
    private static bool Healthy(Run run)
    {
        try { return run.Input.IsCurrent; }
        catch { return false; }
    }
    /// <summary>
    /// Callers hold transition. The run is published as current before events are hooked, because
    /// Forward and QueueRecheck drop anything from a run that is not current. A retained input is
    /// not started again. On failure the run is unpublished and disposed before the exception
    /// propagates.
    /// </summary>
    private void Open(IAudioInput? retained = null)
    {
        var run = new Run(retained ?? create(openedId, rate));
        failedEndpoint = run.Input.EndpointId;
        Volatile.Write(ref current, run);
        run.OnChunk = pcm => Forward(run, pcm);
        run.OnChange = () => QueueRecheck(run);
        run.Input.Chunk += run.OnChunk;
        run.Input.ConfigurationChanged += run.OnChange;
        try
        {
            if (retained == null) run.Input.Start();
            // The first recheck is queued right away so an input that is already stale is caught,
            // and the probe then watches for silence.
            QueueRecheck(run);
            _ = ProbeStartAsync(run);
        }
        catch
        {
            lock (run.Forwarding)
            {
                run.Accepting = false;
                run.Probe.Cancel();
                run.Detach();
                Volatile.Write(ref current, null);
            }
            run.Input.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }
    /// <summary>
    /// Runs on the input's callback thread. Holding Forwarding during delivery means a close cannot
    /// detach the run halfway through a chunk. An odd byte count stops the run and clears wanted,
    /// and Failed is raised only after the lock is released.
    /// </summary>
    private void Forward(Run run, byte[] pcm)
    {
        Exception? error = null;
        lock (run.Forwarding)
        {
            if (!run.Accepting || !ReferenceEquals(Volatile.Read(ref current), run)) return;
            try
            {
                if (pcm.Length % 2 != 0) throw new InvalidDataException("The microphone returned incomplete audio frames.");
                // Empty chunks are dropped without counting as frames, so they neither reset the
                // recovery budget nor satisfy the probe.
                if (pcm.Length == 0) return;
                float value = MeterLevel(pcm);
                Interlocked.Increment(ref run.Frames);
                Interlocked.Increment(ref capturedFrames);
                Chunk?.Invoke(pcm);
                // Reached only after Chunk subscribers return without throwing; delivered audio
                // resets the recovery budget used by rechecks.
                Volatile.Write(ref recoveriesWithoutAudio, 0);
                Level?.Invoke(value);
            }
            catch (Exception e)
            {
                run.Accepting = false;
                error = e;
                Volatile.Write(ref wanted, false);
            }
        }
        if (error != null) Failed?.Invoke(error);
    }
    /// <summary>
    /// Reads little-endian signed 16-bit samples and maps their RMS in dBFS linearly from -52 dB to
    /// -10 dB onto 0 to 1. An RMS of 0.01 is -40 dB, giving (-40+52)/42 ≈ 0.29; full scale gives 0
    /// dB and clamps to 1; silence is floored at 1e-7 (-140 dB) and clamps to 0.
    /// </summary>
    internal static float MeterLevel(byte[] pcm)
    {
        int sampleCount = pcm.Length / 2;
        if (sampleCount == 0) return 0;
        double sum = 0;
        for (int offset = 0; offset + 1 < pcm.Length; offset += 2)
        {
            double sample = (short)(pcm[offset] | (pcm[offset + 1] << 8)) / 32768.0;
            sum += sample * sample;
        }
        double root = Math.Sqrt(sum / sampleCount);
        return (float)Math.Clamp((20 * Math.Log10(Math.Max(root, .0000001)) + 52) / 42, 0, 1);
    }

    /// <summary>
    /// Switches at most once per session, only when no device id was given, capture is still
    /// wanted, and the suggestion differs from the failed endpoint ignoring case. Errors from Open
    /// propagate to the caller, and the message depends on whether any audio was already captured.
    /// </summary>
    private bool TryFallback()
    {
        // A connection-selected microphone is an explicit user choice. Do not replace or reorder it.
        if (selected.Length > 0 || fallbackUsed || !Volatile.Read(ref wanted)) return false;
        // wanted is read again after the lookup because StopAsync clears it without taking
        // transition.
        string? next = fallback(failedEndpoint);
        if (!Volatile.Read(ref wanted) || string.IsNullOrEmpty(next) || next.Equals(failedEndpoint, StringComparison.OrdinalIgnoreCase))
            return false;
        bool heardAudio = Volatile.Read(ref capturedFrames) > 0;
        fallbackUsed = true;
        openedId = next;
        recoveriesWithoutAudio = 0;
        Open();
        if (heardAudio) Interrupted?.Invoke("The selected microphone stopped — using the built-in microphone for the rest of this recording. A brief gap may be missing.");
        else Notice?.Invoke("The selected microphone didn’t start — using the built-in microphone for this recording.");
        return true;
    }
    /// <summary>
    /// Two seconds after open, a run that is still current and wanted but has forwarded no frame is
    /// marked stalled and rechecked. Cancelling Probe when the run is closed or parked ends this
    /// quietly.
    /// </summary>
    private async Task ProbeStartAsync(Run run)
    {
        try
        {
            await delay(TimeSpan.FromSeconds(2), run.Probe.Token).ConfigureAwait(false);
            if (run.Probe.IsCancellationRequested || !Volatile.Read(ref wanted) ||
                !ReferenceEquals(Volatile.Read(ref current), run) || Volatile.Read(ref run.Frames) > 0)
                return;
            Interlocked.Exchange(ref run.Stalled, 1);
            QueueRecheck(run);
        }
        catch (OperationCanceledException) when (run.Probe.IsCancellationRequested) { }
    }

    /// <summary>
    /// Every notice is counted, but only the caller that flips Rechecking from 0 to 1 starts a pass
    /// on the thread pool.
    /// </summary>
    private void QueueRecheck(Run run)
    {
        if (!Volatile.Read(ref wanted) || !ReferenceEquals(Volatile.Read(ref current), run)) return;
        Interlocked.Increment(ref run.Notices);
        if (Interlocked.Exchange(ref run.Rechecking, 1) != 0) return;
        _ = Task.Run(() => RecheckAsync(run));
    }
    /// <summary>
    /// A healthy, non-stalled run is left alone; otherwise it is closed and reopened on openedId.
    /// The recovery counter goes 1, 2 while reopening; reaching 3, or 2 after a stall, tries the
    /// fallback instead and otherwise raises Failed.
    /// </summary>
    private async Task RecheckAsync(Run run)
    {
        await transition.WaitAsync().ConfigureAwait(false);
        // Notices are snapshotted after the semaphore is acquired, so any later notice makes the
        // finally block queue another pass.
        int observed = Volatile.Read(ref run.Notices);
        try
        {
            if (!Volatile.Read(ref wanted) || !ReferenceEquals(Volatile.Read(ref current), run)) return;
            bool stalled = Interlocked.Exchange(ref run.Stalled, 0) != 0 && Volatile.Read(ref run.Frames) == 0;
            if (!stalled && Healthy(run)) return;
            await CloseAsync(run).ConfigureAwait(false);
            if (!Volatile.Read(ref wanted)) return;
            if (Interlocked.Increment(ref recoveriesWithoutAudio) > (stalled ? 1 : 2))
            {
                if (TryFallback() || !Volatile.Read(ref wanted)) return;
                throw new IOException("The microphone could not resume recording.");
            }
            try { Open(); }
            catch (Exception e) when (e is IOException or COMException)
            {
                if (TryFallback() || !Volatile.Read(ref wanted)) return;
                throw;
            }
            if (Volatile.Read(ref capturedFrames) > 0) Interrupted?.Invoke("Audio input restarted — recording resumed. A brief gap may be missing.");
            else Notice?.Invoke("Audio input restarted before capture — recording resumed.");
        }
        catch (Exception e)
        {
            // Any error ends the session: wanted is cleared so no further recheck acts, whatever
            // run is current is closed with its errors ignored, and subscribers learn through
            // Failed.
            Volatile.Write(ref wanted, false);
            var broken = Volatile.Read(ref current);
            if (broken != null) try { await CloseAsync(broken).ConfigureAwait(false); } catch { }
            Failed?.Invoke(e);
        }
        finally
        {
            // Cleared before the notice comparison so the follow-up can start a new pass; for a
            // run that was replaced, QueueRecheck drops it because the run is no longer current.
            Interlocked.Exchange(ref run.Rechecking, 0);
            transition.Release();
            // If more change notices arrived during this pass, start a fresh serialized pass
            // after the transition has been released.
            if (Volatile.Read(ref run.Notices) != observed) QueueRecheck(run);
        }
    }
    /// <summary>
    /// Stops the input first, then cancels the probe, detaches handlers and unpublishes the run
    /// under Forwarding so no chunk is forwarded afterwards, and disposes the input. A stop error
    /// is held until disposal finishes and then rethrown with its original stack.
    /// </summary>
    private async Task CloseAsync(Run run)
    {
        Exception? stopError = null;
        try { await run.Input.StopAsync().ConfigureAwait(false); }
        catch (Exception e) { stopError = e; }
        run.Probe.Cancel();
        lock (run.Forwarding)
        {
            run.Accepting = false;
            run.Parked = false;
            run.Detach();
            if (ReferenceEquals(Volatile.Read(ref current), run)) Volatile.Write(ref current, null);
        }
        await run.Input.DisposeAsync().ConfigureAwait(false);
        if (stopError != null) ExceptionDispatchInfo.Capture(stopError).Throw();
    }

    public void Start(string id, int sampleRate)
    {
        // Serialized with rechecks and stops, so a start never races a reopen of the same run.
        transition.Wait();
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Each start is a new capture session: its fallback, frame count and recovery budget
            // begin afresh.
            fallbackUsed = false;
            Volatile.Write(ref capturedFrames, 0);
            Volatile.Write(ref recoveriesWithoutAudio, 0);
            var run = Volatile.Read(ref current);
            // Resuming needs the same requested id and rate and a healthy input; StopAsync never
            // parks a fallback run.
            if (run != null && run.Parked && selected == id && rate == sampleRate && Healthy(run))
            {
                // The parked stream of the same device and rate is still capturing; only its
                // forwarding is switched back on.
                Volatile.Write(ref wanted, true);
                lock (run.Forwarding) { run.Parked = false; run.Accepting = true; }
                return;
            }
            // Any other existing run, parked or not, is closed by blocking while transition is
            // held.
            if (run != null) CloseAsync(run).GetAwaiter().GetResult();
            selected = openedId = id;
            rate = sampleRate;
            // Reset so that if creating the input throws, the fallback lookup receives an empty id
            // rather than one from an earlier session.
            failedEndpoint = "";
            Volatile.Write(ref wanted, true);
            try { Open(); }
            catch (Exception e) when (e is IOException or COMException)
            {
                // The fallback applies only when the given id is empty; otherwise, or when it
                // declines, the open error reaches the caller with wanted cleared.
                if (!TryFallback()) throw;
            }
        }
        catch
        {
            Volatile.Write(ref wanted, false);
            throw;
        }
        finally { transition.Release(); }
    }

    public Task StopAsync() => StopAsync(false);

    /// <summary>
    /// wanted is cleared before waiting for transition so a running recheck or fallback sees the
    /// stop and does not reopen. With keepWarm, a healthy run not opened by fallback is parked
    /// instead of closed.
    /// </summary>
    public async Task StopAsync(bool keepWarm)
    {
        Volatile.Write(ref wanted, false);
        await transition.WaitAsync().ConfigureAwait(false);
        try
        {
            var run = Volatile.Read(ref current);
            if (run == null) return;
            if (keepWarm && !fallbackUsed && (run.Accepting || run.Parked) && Healthy(run))
            {
                // Keep the acquired stream warm for the speaker's next burst while
                // ignoring its callbacks until it is used again.
                lock (run.Forwarding) { run.Accepting = false; run.Parked = true; run.Probe.Cancel(); }
                return;
            }
            await CloseAsync(run).ConfigureAwait(false);
        }
        finally { transition.Release(); }
    }

    /// <summary>
    /// After this, Start throws ObjectDisposedException; a run parked by StopAsync is closed here
    /// as well.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Volatile.Write(ref wanted, false);
        await transition.WaitAsync().ConfigureAwait(false);
        try
        {
            disposed = true;
            var run = Volatile.Read(ref current);
            if (run != null) await CloseAsync(run).ConfigureAwait(false);
        }
        finally { transition.Release(); }
    }
}
