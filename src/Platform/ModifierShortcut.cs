using static ValriNor.Platform.Native;

namespace ValriNor.Platform;

// Detects the modifier-only Ctrl+Win shortcut.
// Cancelled: an ordinary key was pressed while the shortcut was active; further shortcuts stay
// blocked until every key has been released.
// ReplayWindows: the Win key that was being swallowed when that ordinary key arrived.
// MaskStart: the shortcut was completed by Ctrl while Win was already held.
// A Win key that completes the shortcut is swallowed until its key-up.
internal sealed class ModifierShortcut
{
    readonly HashSet<uint> down = [];
    uint swallowedWindows;
    bool active;
    bool blocked;
    bool cycle;

    public bool Cancelled { get; private set; }
    public uint ReplayWindows { get; private set; }
    public bool MaskStart { get; private set; }
    public void Reset() { down.Clear(); swallowedWindows = 0; active = blocked = cycle = false; }

    public (bool Opened, bool Closed, bool Swallow, bool Failed) Handle(uint key, bool keyDown, bool keyUp)
    {
        Cancelled = false; ReplayWindows = 0; MaskStart = false;
        // Auto-repeat key-downs are not first presses, so they never open or cancel the shortcut.
        bool first = keyDown && down.Add(key);
        if (keyUp) down.Remove(key);
        bool ctrl = down.Contains(VK_LCONTROL) || down.Contains(VK_RCONTROL) || down.Contains(VK_CONTROL);
        bool win = down.Contains(VK_LWIN) || down.Contains(VK_RWIN);
        bool modifier = key is VK_CONTROL or >= VK_LWIN and <= VK_RWIN or >= VK_LCONTROL and <= VK_RCONTROL;
        // Swallow stays true for the key-up of the Win key that was swallowed, so its release is
        // hidden too.
        bool owned = key == swallowedWindows && swallowedWindows != 0;
        if (keyUp && owned) swallowedWindows = 0;

        // An ordinary key cancels an open shortcut and blocks new ones; the swallowed Win key is
        // handed back for replay.
        if (first && !modifier) { Cancelled = active; active = false; blocked = true; ReplayWindows = swallowedWindows; swallowedWindows = 0; }
        // The cycle flag allows one opening per hold, until both Ctrl and Win have been released.
        bool opened = first && modifier && ctrl && win && !active && !blocked && !cycle;
        if (opened)
        {
            cycle = active = true;
            if (key is VK_LWIN or VK_RWIN) { swallowedWindows = key; owned = true; }
            else MaskStart = true;
        }

        bool closed = active && (!ctrl || !win);
        if (closed) active = false;
        // Releasing both modifier groups ends the cycle so the next press can open the shortcut
        // again.
        if (!ctrl && !win) cycle = false;
        // After the shortcut is over and all modifiers have been released (typically by the closing
        // keystroke), drop any cancel-block so the next legitimate modifier press arms normally.
        if (down.Count == 0) blocked = false;
        return (opened, closed, owned, !modifier);
    }
}
