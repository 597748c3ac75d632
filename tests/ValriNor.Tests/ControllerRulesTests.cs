using ValriNor.Core;

namespace ValriNor.Tests;

/// The rules DictationController's delivery rests on: pasting a copy card on return, the silence
/// monitor that ends a recording, and the order in which finished dictations are typed.
public class ControllerRulesTests
{
    const uint Target = 10, Other = 20;
    static bool Foreign(uint _) => false;

    [Fact]
    public void ReturnDeliveryWaitsForTheTargetToSettleInFront()
    {
        var watch = new ReturnDelivery(Target, 5, 0);
        Assert.False(watch.Ready(Other, 5, 1, Foreign));
        Assert.False(watch.Ready(Target, 5, 2, Foreign));   // just came back
        Assert.False(watch.Ready(Other, 5, 2.4, Foreign));  // passed through on Alt+Tab
        Assert.False(watch.Ready(Target, 5, 3, Foreign));
        Assert.True(watch.Ready(Target, 5, 3 + ReturnDelivery.SettleSeconds, Foreign));
        // The program's own clipboard write is not the user's copy.
        Assert.True(watch.Ready(Target, 6, 4, sequence => sequence == 6));
        Assert.True(watch.Armed);
    }

    public static TheoryData<string, Action<ReturnDelivery>, bool> Disarming => new()
    {
        { "user copied something", w => w.Ready(Target, 6, 1, Foreign), false },
        { "typed into the target", w => w.KeyPressed(Target), false },
        { "typed elsewhere", w => w.KeyPressed(Other), true },
        { "paste submitted", w => w.Attempted(true, false, 1, 2, 9), false },
        { "app takes copies only", w => w.Attempted(false, true, 1, 2, 9), false },
        { "paste refused", w => w.Attempted(false, false, 1, 2, 9), true },
    };

    [Theory, MemberData(nameof(Disarming))]
    public void ReturnDeliveryDisarmsWhenTheUserMovesOn(string _, Action<ReturnDelivery> act, bool armed)
    {
        var watch = new ReturnDelivery(Target, 5, 0);
        act(watch);
        Assert.Equal(armed, watch.Armed);
        if (!armed) Assert.False(watch.Ready(Target, 5, 100, Foreign));
    }

    [Fact]
    public void AFailedReturnPasteWaitsAsLongAsItTookBeforeTheNext()
    {
        var watch = new ReturnDelivery(Target, 5, 0);
        Assert.True(watch.Ready(Target, 5, 0, Foreign) || watch.Ready(Target, 5, 1, Foreign));
        watch.Attempted(false, false, 1, 4, 8); // three seconds; the attempt's clipboard is the new baseline
        Assert.False(watch.Ready(Target, 8, 5, Foreign));
        Assert.False(watch.Ready(Target, 8, 6.9, Foreign));
        Assert.True(watch.Ready(Target, 8, 7, Foreign));
    }

    static byte[] Pcm(int rate, double seconds, Func<int, double> sample)
    {
        var count = (int)(rate * seconds);
        var bytes = new byte[count * 2];
        for (var i = 0; i < count; i++)
        {
            var value = (short)Math.Round(Math.Clamp(sample(i), -1, 1) * 32767);
            bytes[i * 2] = (byte)value; bytes[i * 2 + 1] = (byte)(value >> 8);
        }
        return bytes;
    }

    [Fact]
    public void SilenceMonitorHearsSpeechNotClicksAndFinishesAfterTheSilenceLimit()
    {
        var monitor = new AudioSilenceMonitor();
        var session = Guid.NewGuid();
        monitor.Reset(session, 0);
        // A lone click in silence is no speech.
        monitor.Observe(Pcm(16000, 0.3, i => i == 100 ? 0.9 : 0), 16000, session, 0.3);
        Assert.Equal(0, monitor.Statistics(session).AudibleMilliseconds);
        Assert.True(monitor.ShouldFinish(session, AudioSilenceMonitor.SilenceSeconds));
        // Half a second of voice after the quiet: speech from its sixth 20 ms block on.
        monitor.Observe(Pcm(16000, 0.5, i => 0.3 * Math.Sin(i * 2 * Math.PI * 220 / 16000)), 16000, session, 0.8);
        var statistics = monitor.Statistics(session);
        Assert.Equal(400, statistics.AudibleMilliseconds);
        Assert.Equal(20 * Math.Log10(0.9), statistics.PeakDbfs, 2);
        Assert.False(monitor.ShouldFinish(session, 0.8 + AudioSilenceMonitor.SilenceSeconds - 0.1));
        Assert.True(monitor.ShouldFinish(session, 0.8 + AudioSilenceMonitor.SilenceSeconds));
        // A new transcript also restarts the wait; another session's audio and queries count for nothing.
        monitor.NoteTranscript("hello", session, 30);
        Assert.False(monitor.ShouldFinish(session, 0.8 + AudioSilenceMonitor.SilenceSeconds));
        Assert.False(monitor.ShouldFinish(Guid.NewGuid(), 1000));
        Assert.Equal(AudioSilenceMonitor.SpeechStatistics.None, monitor.Statistics(Guid.NewGuid()));
    }

    static DeliveryOrder.Entry Job(long order, uint pid = Target, bool ready = true, bool card = false, bool recovering = false, bool overtaken = false) =>
        new(order, pid, ready, card, recovering, overtaken);

    [Fact]
    public void DeliveryOrderTypesInJobOrderWaitingOnlyBrieflyForARecoveringJob()
    {
        var order = new DeliveryOrder(8);
        var second = Job(2);
        Assert.False(order.CanInsert(second, [Job(1, ready: false), second], 0));
        Assert.True(order.CanInsert(second, [Job(1, card: true), second], 0));            // a copy card doesn't hold the queue
        Assert.True(order.CanInsert(second, [Job(1, Other, overtaken: true), second], 0)); // overtaken in another app
        Assert.False(order.CanInsert(second, [Job(1, recovering: true), second], 100));
        Assert.False(order.CanInsert(second, [Job(1, recovering: true), second], 107.9));
        Assert.True(order.CanInsert(second, [Job(1, recovering: true), second], 108));
        // An overtaken job in the same app holds later ones until something newer was typed there.
        var third = Job(3);
        Assert.False(order.CanInsert(third, [Job(1, overtaken: true), third], 0));
        order.Inserted(Target, 2);
        Assert.True(order.InsertedLater(Target, 1));
        Assert.False(order.InsertedLater(Target, 2));
        Assert.True(order.CanInsert(third, [Job(1, overtaken: true), third], 0));
    }

    [Theory]
    [InlineData(60, 1700, false, null)]
    [InlineData(1800, 1800, true, "Recording stops in 10 seconds.")]
    [InlineData(1859, 1700, false, null)]                  // audio stalled, still inside the grace minute
    [InlineData(1860, 1700, true, null)]                   // the microphone has been open too long
    [InlineData(1750, 1745, false, "Recording stops in 1 minute. Release to finish sooner.")]
    [InlineData(1791, 1790, false, "Recording stops in 10 seconds.")]
    public void RecordingLimitsStopAtThirtyMinutesAndWarnInTheLastMinute(double sinceOpened, double archived, bool reached, string? warning)
    {
        Assert.Equal(reached, RecordingLimits.Reached(sinceOpened, archived));
        Assert.Equal(warning, RecordingLimits.Warning(archived));
    }
}
