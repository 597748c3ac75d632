/*
 * Splits mono PCM16 audio into 10 ms windows and classifies each window as speech or pause.
 * Observe accumulates samples, and CloseWindow runs as each window fills. CloseWindow records the
 * window's decibel level in a 500-window ring with a matching histogram, from which the noise
 * floor is derived. It also appends the level to the mark list, which SpeechSamples reads, and
 * updates the pause and silence run lengths.
 */
namespace ValriNor.Providers;

/// <summary>Measures PCM16 energy against a noise floor taken from its most recent 500 windows.</summary>
public sealed class SegmentEnergy
{
    private int count, peak;
    private readonly List<int> history = [];
    private readonly List<int> marked = [];
    private readonly int[] levels = new int[100];
    private int historyHead, recentHead;
    private readonly List<double> recent = [];
    private double squares;
    /// <summary>
    /// Each window is a hundredth of a second, with a minimum of one sample; for example, 16000 Hz
    /// gives 160 samples.
    /// </summary>
    public SegmentEnergy(int sampleRate) => WindowSamples = Math.Max(1, (int)Math.Round(sampleRate / 100.0, MidpointRounding.AwayFromZero));
    public int WindowSamples { get; }
    public int LowEnergySamples { get; private set; }
    public int SilentSamples { get; private set; }
    public bool LastWindowQuiet { get; private set; }
    public int PendingSamples => count;
    public int PauseSamples => LastWindowQuiet ? LowEnergySamples : 0;
    private int? Floor
    {
        get
        {
            if (history.Count < 100) return null;
            // The floor is the 10th-percentile level, with no floor until 100 windows exist; for
            // example, a full 500-window history returns the bucket holding the 50th-lowest level.
            var needed = Math.Max(1, (int)Math.Ceiling(history.Count * .1));
            var cumulative = 0;
            for (var level = 0; level < 100; level++)
            {
                cumulative += levels[level];
                if (cumulative >= needed) return level;
            }
            return null;
        }
    }
    /// <summary>
    /// Converts the bucket's midpoint back to RMS amplitude; for example, level 60 gives about
    /// 1059.
    /// </summary>
    public double? NoiseFloor => Floor is { } level ? Math.Pow(10, (level + .5) / 20) : default;
    public int WindowsSinceMark => marked.Count;
    public int SpeechSamplesSinceMark => SpeechSamples(0);
    public void Mark() => marked.Clear();

    public void BeginTurn()
    {
        // History and histogram survive, so the noise floor carries across turns.
        SilentSamples = LowEnergySamples = count = peak = 0; squares = 0; LastWindowQuiet = false; Mark();
    }
    public int SpeechSamples(int start)
    {
        if (Floor is not { } floor || start >= marked.Count) return 0;
        // Speech must reach 10 dB above the floor, and at least 30; for example, a floor of 25
        // gives 35.
        var threshold = Math.Max(floor + 10, 30);
        return marked.Skip(Math.Max(0, start)).Count(level => level >= threshold) * WindowSamples;
    }

    /// <summary>Observes one mono PCM16 frame. Power is averaged over each 10 ms window.</summary>
    public void Observe(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length % sizeof(short) != 0) throw new InvalidDataException("PCM frames must be aligned.");
        for (var offset = 0; offset < bytes.Length; offset += sizeof(short))
        {
            // Samples are little-endian.
            var sample = (short)(bytes[offset] | bytes[offset + 1] << 8);
            squares += (double)sample * sample;
            peak = Math.Max(peak, Math.Abs((int)sample));
            if (++count == WindowSamples) CloseWindow();
        }
    }
    private void CloseWindow()
    {
        var powerAverage = squares / count;
        var power = Math.Sqrt(powerAverage);
        // Short words are interleaved with closures and breaths. Judge pauses by
        // the power of the last five windows so brief dips do not count as silence.
        if (recent.Count < 5) recent.Add(powerAverage);
        else
        {
            recent[recentHead] = powerAverage;
            recentHead = (recentHead + 1) % 5;
        }
        var recentPower = Math.Sqrt(recent.Sum() / recent.Count);
        // Before a floor exists, the limit is null, so only a peak below 128 counts as quiet.
        double? limit = NoiseFloor * 2;
        var quiet = peak < 128 || limit is { } threshold && recentPower <= threshold;
        LastWindowQuiet = peak < 128 || limit is { } absoluteThreshold && power <= absoluteThreshold;
        // For example, an RMS of 1000 gives level 60; Max avoids taking the log of zero.
        var level = Math.Clamp((int)(20 * Math.Log10(Math.Max(power, 1))), 0, 99);
        if (history.Count < 500) history.Add(level);
        else
        {
            // The evicted level leaves the histogram before it is overwritten, keeping the counts
            // equal to the ring.
            levels[history[historyHead]]--;
            history[historyHead] = level;
            historyHead = (historyHead + 1) % 500;
        }
        levels[level]++;
        marked.Add(level);
        // One loud window resets the pause run to zero.
        LowEnergySamples = quiet ? LowEnergySamples + count : 0;
        SilentSamples = peak < 128 ? SilentSamples + count : 0;
        count = 0;
        peak = 0;
        squares = 0;
    }
}
