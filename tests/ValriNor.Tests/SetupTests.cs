/*
 * Checks SetupChecks: Ready needs the sound, shortcut and practice checks all recorded against the
 * same settings, and a check reads as failed again once the settings it depends on change.
 */
using ValriNor.Core;

namespace ValriNor.Tests;

/// <summary>The checks the setup wizard records and reads back before it lets the user finish.</summary>
public class SetupTests
{
    [Fact]
    public void ReadyNeedsEveryCheckAndASettingsChangeForgetsWhatItBreaks()
    {
        var cfg = new Settings();
        var setup = new SetupChecks();
        setup.HeardSound(cfg);
        setup.UsedShortcut(cfg);
        Assert.False(setup.Ready(cfg));
        setup.TypedPractice(cfg);
        Assert.True(setup.Ready(cfg));

        // A copy differing only in microphone fails the microphone and practice checks but keeps
        // the shortcut one.
        var otherMicrophone = cfg.Snapshot();
        otherMicrophone.MicrophoneId = "usb";
        Assert.False(setup.MicrophonePassed(otherMicrophone));
        Assert.False(setup.PracticePassed(otherMicrophone));
        Assert.True(setup.ShortcutPassed(otherMicrophone));

        // Interrupting the shortcut clears both the shortcut and practice checks, leaving only the
        // microphone passed.
        setup.InterruptShortcut();
        Assert.True(setup.MicrophonePassed(cfg));
        Assert.False(setup.ShortcutPassed(cfg));
        Assert.False(setup.PracticePassed(cfg));
    }
}
