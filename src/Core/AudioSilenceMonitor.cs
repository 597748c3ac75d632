/*
 * Tracks one session at a time and decides when its audio has gone quiet long enough to end. Reset
 * binds a session id and a start time. Observe folds 16-bit little-endian PCM into 20 ms blocks
 * kept in a trailing window, and advances the last-activity time when that window reads as speech.
 * NoteTranscript advances the same time when new transcript text arrives. ShouldFinish compares
 * the gap since that time with SilenceSeconds. All state sits behind one lock, and calls carrying
 * another session id are ignored.
 */
using System.Windows;

namespace ValriNor.Core;

/// <summary>
/// Thread-safe session-scoped silence detector.
///
/// Audio is measured in 20 ms blocks.  A block is a speech candidate when it is
/// loud enough and not too peaky; speech is recognized when the trailing 0.6 s
/// window ends on a candidate, holds at least 6 candidates, and its loud blocks
/// stand clearly above the window's noise floor.  A changed non-empty
/// transcript also restarts the wait.
/// </summary>
public sealed class AudioSilenceMonitor
{
    public static double SilenceSeconds => ProductDesign.NumberDefault("silenceSeconds");
    readonly object gate = new();
    Guid? session;
    double started, lastActivity, lastObservation;
    string transcript = "";
    double rate, sum, squares, peak, speechSeconds, sessionPeak;
    readonly List<Frame> frames = [];
    int frameSamples;

    /// <summary>Starts with the current sample, preventing inherited silence.</summary>
    public void Reset(Guid id, double now)
    {
        lock (gate)
        {
            // A non-finite clock leaves no session bound, so every later call for any id is
            // ignored until Reset is called again with a finite time.
            session = double.IsFinite(now) ? id : null;
            started = lastActivity = lastObservation = now;
            transcript = "";
            rate = 0d;
            speechSeconds = sessionPeak = 0d;
            ClearWindow();
        }
    }

    public void Observe(byte[] pcm, double sampleRate, Guid id, double now)
    {
        if (!double.IsFinite(now) || !double.IsFinite(sampleRate) || sampleRate is < 8000 or > 192000 || pcm.Length == 0 || pcm.Length % 2 != 0) return;
        lock (gate)
        {
            if (session != id || now < lastObservation) return;
            lastObservation = now;
            if (rate != sampleRate) { rate = sampleRate; ClearWindow(); }
            // At 48000 Hz a block is 960 samples. The buffer is taken to end at now, so its first
            // sample sits count / sampleRate seconds earlier.
            int count = pcm.Length / 2, block = Math.Max(1, (int)Math.Round(sampleRate * 0.02, MidpointRounding.AwayFromZero));
            double first = now - count / sampleRate;
            for (int i = 0; i < count; i++)
            {
                double v = (short)(pcm[i * 2] | pcm[i * 2 + 1] << 8) / 32768.0;
                sum += v; squares += v * v; peak = Math.Max(peak, Math.Abs(v));
                sessionPeak = Math.Max(sessionPeak, Math.Abs(v));
                if (++frameSamples != block) continue;
                // RMS is measured about the block mean, so a DC offset on its own does not count
                // as loudness.
                double mean = sum / frameSamples, rms = Math.Sqrt(Math.Max(0, squares / frameSamples - mean * mean));
                double time = Math.Max(started, first + (i + 1) / sampleRate);
                // A candidate needs an RMS of at least 0.002 and a peak under 12 times the RMS. A
                // lone 0.5 click in a quiet 960-sample block gives an RMS near 0.016 and a ratio
                // near 31, so that block fails.
                frames.Add(new(time, rms, rms >= .002 && peak / Math.Max(rms, 1e-6) < 12));
                frames.RemoveAll(frame => time - frame.Time > .6);
                if (frames.Count > 31) frames.RemoveRange(0, frames.Count - 31);
                if (AudibleWindow(time)) speechSeconds += frameSamples / sampleRate;
                frameSamples = 0; sum = squares = peak = 0;
            }
        }
    }

    void ClearWindow() { frameSamples = 0; sum = squares = peak = 0; frames.Clear(); }

    bool AudibleWindow(double time)
    {
        if (!frames[^1].Audible || frames.Count(frame => frame.Audible) < 6) return false;
        double[] values = [.. frames.Select(frame => frame.Rms).Order()];
        // Percentiles are taken by index. With 31 blocks the noise floor is the 4th-smallest RMS
        // and the loud level is the 28th. The loud level must reach 1.8 times the floor and at
        // least 0.002.
        double noise = values[(int)((values.Length - 1) * .1)];
        if (values[(int)((values.Length - 1) * .9)] < Math.Max(.002, noise * 1.8)) return false;
        lastActivity = Math.Max(lastActivity, time);
        return true;
    }

    public void NoteTranscript(string value, Guid id, double now)
    {
        string normalized = string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length == 0) return;
        lock (gate)
        {
            if (session != id || !double.IsFinite(now) || now < started || normalized == transcript) return;
            transcript = normalized;
            lastActivity = Math.Max(lastActivity, now);
        }
    }

    public bool ShouldFinish(Guid id, double now)
    {
        lock (gate) return session == id && double.IsFinite(now) && now >= started && now - lastActivity >= SilenceSeconds;
    }

    public readonly record struct SpeechStatistics(int AudibleMilliseconds, double PeakDbfs)
    {
        public static SpeechStatistics None => new(0, double.NegativeInfinity);
    }

    public SpeechStatistics Statistics(Guid id)
    {
        // The peak is reported in dBFS, so a session peak of 0.5 gives about -6.02.
        lock (gate) return session == id
            ? new((int)Math.Round(speechSeconds * 1000, MidpointRounding.AwayFromZero),
                sessionPeak > 0 ? 20 * Math.Log10(sessionPeak) : double.NegativeInfinity)
            : SpeechStatistics.None;
    }

    readonly record struct Frame(double Time, double Rms, bool Audible);
}
