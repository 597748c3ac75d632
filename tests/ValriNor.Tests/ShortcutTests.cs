/*
 * Drives the keyboard-hook state machines with virtual-key codes: ShortcutChordState for the
 * configured chord, TranslationKeyState for number keys, ModifierShortcut for a Ctrl + Windows
 * pair, ShortcutCapture for recording a new shortcut and ShortcutCheck for the setup test. Each
 * Handle call takes a key, whether it went down and whether it went up, and the asserted tuples
 * spell out what the hook does with that event. ShortcutService's tap and hold timing is checked
 * on raw tick counts, including counts that wrapped.
 */
using ValriNor.Core;
using ValriNor.Platform;

namespace ValriNor.Tests;

public class ShortcutTests
{
    /// <summary>
    /// Windows virtual-key codes for the left modifiers, the Windows key, Space and two letters.
    /// </summary>
    const uint LCtrl = 0xA2, LShift = 0xA0, LAlt = 0xA4, LWin = 0x5B, Space = 0x20, A = 0x41, K = 0x4B;

    [Fact]
    public void ChordStartsOnceSwallowsRepeatsAndStopsOnRelease()
    {
        var cfg = new Settings(); // Ctrl + Shift + Space
        var chord = new ShortcutChordState();
        // The first two fields are start and stop; Ctrl alone sets no field at all.
        Assert.Equal((false, false, false, false), chord.Handle(LCtrl, true, false, cfg));
        chord.Handle(LShift, true, false, cfg);
        // Space completes Ctrl + Shift + Space, so it starts the chord, and the third field marks
        // the press as swallowed.
        Assert.Equal((true, false, true, false), chord.Handle(Space, true, false, cfg));
        Assert.Equal((false, false, true, false), chord.Handle(Space, true, false, cfg)); // auto-repeat
        Assert.Equal((false, true, true, false), chord.Handle(Space, false, true, cfg));
        // Once released, the same chord starts again.
        Assert.True(chord.Handle(Space, true, false, cfg).start);
    }

    [Fact]
    public void ChordRefusesExtraModifiersHeldTriggerAndOtherKeys()
    {
        var cfg = new Settings();
        var chord = new ShortcutChordState();
        foreach (var key in new[] { LCtrl, LShift, LAlt }) chord.Handle(key, true, false, cfg);
        // With Alt held as well, the Space press neither starts the chord nor is swallowed.
        Assert.Equal((false, false, false, false), chord.Handle(Space, true, false, cfg));
        // A trigger already down when the hook connected can't start until it is released.
        chord.Synchronize([LCtrl, LShift, Space], Space);
        // Synchronize replaced the remembered keys with the listed ones, so the earlier Alt no
        // longer blocks; only the held Space does.
        Assert.False(chord.Handle(LShift, true, false, cfg).start);
        chord.Handle(Space, false, true, cfg);
        Assert.True(chord.Handle(Space, true, false, cfg).start);
        // Another key during the chord fails the gesture; an extra modifier doesn't stop it.
        Assert.Equal((false, false, false, true), chord.Handle(A, true, false, cfg));
        Assert.False(chord.Handle(LAlt, true, false, cfg).stop);
        // With enabled false, even another Space press ends the running chord with a stop.
        Assert.True(chord.Handle(Space, true, false, cfg, enabled: false).stop); // disconnected
    }

    [Fact]
    public void TranslationKeysTakeConfiguredSlotsAndBalanceReleases()
    {
        var keys = new TranslationKeyState();
        // The tuple is whether to swallow and which slot the key picked: digit 2 picks slot 2 when
        // 3 slots are configured, and 0 means no new slot.
        Assert.Equal((true, 2), keys.Handle(0x32, true, false, true, 3));
        Assert.Equal((true, 0), keys.Handle(0x32, true, false, true, 3)); // repeat stays swallowed
        // The release of a swallowed key is swallowed too, keeping presses and releases balanced.
        Assert.Equal((true, 0), keys.Handle(0x32, false, true, true, 3));
        Assert.Equal((true, 3), keys.Handle(0x63, true, false, true, 3)); // keypad 3
        // Digit 4 lies beyond the three slots, so both its press and its release pass through.
        Assert.Equal((false, 0), keys.Handle(0x34, true, false, true, 3)); // beyond the slots
        Assert.Equal((false, 0), keys.Handle(0x34, false, true, true, 3));
        Assert.Equal((false, 0), keys.Handle(0x31, true, false, false, 3)); // not eligible
        Assert.Equal((false, 0), keys.Handle(A, true, false, true, 3));
    }

    [Fact]
    public void ModifierOnlyShortcutSwallowsWinAndReplaysItWhenCancelled()
    {
        var win = new ModifierShortcut();
        Assert.False(win.Handle(LCtrl, true, false).Opened);
        // Win pressed while Ctrl is down opens the pair and is swallowed; its release then closes
        // it.
        Assert.Equal((true, false, true, false), win.Handle(LWin, true, false));
        Assert.Equal((false, true, true, false), win.Handle(LWin, false, true));
        win.Handle(LCtrl, false, true);

        // Ctrl completing the pair while Win is held masks the Start menu.
        win.Handle(LWin, true, false);
        Assert.True(win.Handle(LCtrl, true, false).Opened);
        Assert.True(win.MaskStart);
        win.Handle(LCtrl, false, true);
        win.Handle(LWin, false, true);

        // A letter while the pair is held cancels it, hands the swallowed Win back and blocks a
        // new opening until every key is up.
        win.Handle(LCtrl, true, false);
        win.Handle(LWin, true, false);
        Assert.Equal((false, false, false, true), win.Handle(A, true, false));
        Assert.True(win.Cancelled);
        Assert.Equal(LWin, win.ReplayWindows);
        win.Handle(LWin, false, true);
        Assert.False(win.Handle(LWin, true, false).Opened);
    }

    [Fact]
    public void CaptureReportsTheChordOnceAllKeysAreUp()
    {
        var capture = new ShortcutCapture();
        // Capture returns null while any key is still down; the chord is reported on the last
        // release, with K as the key and Ctrl as its only modifier.
        Assert.Null(capture.Handle(LCtrl, true, false));
        Assert.Null(capture.Handle(K, true, false));
        Assert.Null(capture.Handle(K, false, true));
        var (settings, error, cancelled) = capture.Handle(LCtrl, false, true)!.Value;
        Assert.Equal((K, true, false, (string?)null, false), ((uint)settings!.ShortcutKey, settings.ShortcutControl, settings.ShortcutShift, error, cancelled));

        // Ctrl with Windows alone is accepted as a modifier-only shortcut whose key is the Windows
        // key, 0x5B.
        var (modifierOnly, _, _) = Press(capture, LCtrl, LWin)!.Value;
        Assert.Equal(0x5B, modifierOnly!.ShortcutKey);
    }

    [Theory]
    [InlineData("shortcutReserved", LWin, K)]            // Windows chords belong to the system
    [InlineData("shortcutReserved", LCtrl, 0x7Bu)]       // F12
    [InlineData("shortcutOneKey", LCtrl, A, K)]          // two keys
    [InlineData("Hold Ctrl or Alt with this key, or use a function key.", LShift, A)]
    [InlineData("Use Ctrl + Windows, or add a letter or function key.", LCtrl, LShift)]
    public void CaptureRefusesUnusableChords(string error, params uint[] keys)
    {
        var (settings, message, cancelled) = Press(new ShortcutCapture(), keys)!.Value;
        Assert.Null(settings);
        Assert.False(cancelled);
        // Errors starting with "shortcut" are message ids looked up through ProductDesign.Copy;
        // the others are compared as literal text.
        Assert.Equal(error.StartsWith("shortcut") ? ProductDesign.Copy(error) : error, message);
    }

    [Fact]
    public void EscapeCancelsCaptureAndCheckMatchesOnlyTheSameShortcut()
    {
        // Escape cancels with neither settings nor error, even when another key is pressed after
        // it.
        var (settings, error, cancelled) = Press(new ShortcutCapture(), LCtrl, Native.VK_ESCAPE, K)!.Value;
        Assert.True(settings is null && error is null && cancelled);
        var check = new ShortcutCheck();
        // ShortcutCheck matches a release against the shortcut text of the press before it.
        check.Down("Ctrl + Shift + Space");
        Assert.False(check.Up("Ctrl + Space"));
        Assert.False(check.Up("Ctrl + Shift + Space")); // the mismatch cleared the press
    }

    [Theory]
    [InlineData(1000u, 1300u, true, false)]
    [InlineData(1000u, 1350u, true, true)]
    [InlineData(1000u, 1000u, false, false)]
    [InlineData(uint.MaxValue - 100, 200u, true, false)]  // tick count wrapped
    [InlineData(1400u, 1000u, false, false)]               // end before start
    public void TapAndHoldTimingSurvivesWraparound(uint first, uint second, bool doubleTap, bool hold)
    {
        // With first and second as tick counts, 300 apart is a double tap, 350 apart is also a
        // hold, and equal ticks or an end before the start are neither; uint.MaxValue − 100 to 200
        // is 301 ticks once wrapped, still a second tap.
        Assert.Equal(doubleTap, ShortcutService.SecondTap(first, second));
        Assert.Equal(hold, ShortcutService.HeldToTalk(first, second));
    }

    /// <summary>Presses the keys in order, then releases them in reverse.</summary>
    static (Settings?, string?, bool)? Press(ShortcutCapture capture, params uint[] keys)
    {
        // Every key goes down first, then the releases run in reverse; a later null result never
        // overwrites an earlier capture result.
        foreach (var key in keys) capture.Handle(key, true, false);
        (Settings?, string?, bool)? result = null;
        foreach (var key in keys.Reverse()) result = capture.Handle(key, false, true) ?? result;
        return result;
    }
}
