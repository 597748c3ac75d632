/*
 * Turns raw low-level key events into push-to-talk decisions. ShortcutChordState tracks the
 * physical keys that are held. For each event it reports whether a chord press starts, an active
 * press stops, the event must be swallowed, or the input counts as failed. TranslationKeyState
 * maps slot keys to slots through ShortcutService.TranslationTargetSlot and swallows the presses
 * it acts on, together with their repeats and releases. Both are rebuilt from a snapshot of held
 * keys through Synchronize, and events are then fed to Handle.
 */
using ValriNor.Core;
using static ValriNor.Platform.Native;

namespace ValriNor.Platform;

// Tracks the physical keys of a push-to-talk chord: modifier state,
// trigger swallowing and repeat suppression.
internal sealed class ShortcutChordState
{
  /// <summary>
  /// down holds the physical keys now pressed. consumed holds keys whose down was swallowed, so
  /// their release is swallowed too. suppressRepeats holds a started trigger whose auto-repeat
  /// downs are swallowed.
  /// </summary>
  private readonly HashSet<uint> down = new(), consumed = new(), suppressRepeats = new();
  /// <summary>
  /// activeKey is the trigger while a started press is live. cycleKey stays set from the start, or
  /// from a trigger already held at Synchronize, until that key is released, so one physical press
  /// can start at most once.
  /// </summary>
  private uint? activeKey, cycleKey;
  public bool Control => down.Contains(VK_LCONTROL) || down.Contains(VK_RCONTROL);
  public bool Shift => down.Contains(VK_LSHIFT) || down.Contains(VK_RSHIFT);
  public bool Alt => down.Contains(VK_LMENU) || down.Contains(VK_RMENU);
  public bool Windows => down.Contains(VK_LWIN) || down.Contains(VK_RWIN);
  public bool Plain => !Control && !Shift && !Alt && !Windows;
  private static uint Physical(uint key) => key switch
  {
    VK_SHIFT   => VK_LSHIFT,   // Some toolkits use the generic virtual key;
    VK_CONTROL => VK_LCONTROL, // the low-level hook supplies the physical side.
    VK_MENU    => VK_LMENU,
    _ => key
  };
  public bool ModifiersMatch(Settings cfg)
    => Control == cfg.ShortcutControl && Shift == cfg.ShortcutShift
       && Alt == cfg.ShortcutAlt && Windows == cfg.ShortcutWindows;
  /// <summary>
  /// A trigger that is already held here opens a cycle, so it must be released and pressed again
  /// before it can start.
  /// </summary>
  public void Synchronize(IEnumerable<uint> pressed, uint trigger)
  {
    down.Clear();
    foreach (uint key in pressed) down.Add(Physical(key));
    consumed.IntersectWith(down);
    suppressRepeats.IntersectWith(down);
    activeKey = null;
    cycleKey = down.Contains(Physical(trigger)) ? Physical(trigger) : null;
  }
  public (bool start, bool stop, bool consume, bool failed) Handle(
    uint key, bool keyDown, bool keyUp, Settings cfg, bool enabled = true)
  {
    key = Physical(key);
    uint trigger = Physical((uint)cfg.ShortcutKey);
    bool cycleWasOpen = cycleKey == trigger;
    bool firstDown = keyDown && down.Add(key);
    if (keyUp) down.Remove(key);
    bool keyConsumed = consumed.Contains(key);
    if (keyUp)
    {
      consumed.Remove(key);
      suppressRepeats.Remove(key);
      if (cycleKey == key) cycleKey = null;
    }
    // Starting needs the exact modifier set, while staying held only needs the required ones. With
    // Control+Space, pressing Shift after the start keeps the press alive, but pressing Shift
    // before it blocks the start.
    bool eligible = enabled && down.Contains(trigger) && ModifiersMatch(cfg);
    bool chordHeld = enabled && down.Contains(trigger)
                     && (!cfg.ShortcutControl || Control) && (!cfg.ShortcutShift || Shift)
                     && (!cfg.ShortcutAlt || Alt) && (!cfg.ShortcutWindows || Windows);
    bool stop = activeKey.HasValue && (activeKey != trigger || !chordHeld);
    if (stop) activeKey = null;
    bool triggerInput = key == trigger
      || (cfg.ShortcutControl && key is >= VK_LCONTROL and <= VK_RCONTROL)
      || (cfg.ShortcutShift && key is >= VK_LSHIFT and <= VK_RSHIFT)
      || (cfg.ShortcutAlt && key is >= VK_LMENU and <= VK_RMENU)
      || (cfg.ShortcutWindows && key is VK_LWIN or VK_RWIN);
    // Start once per press cycle, on the first real down of a shortcut key.
    bool start = firstDown && triggerInput && eligible
                 && activeKey is null && cycleKey is null;
    if (start)
    {
      activeKey = trigger;
      cycleKey = trigger;
      suppressRepeats.Add(trigger);
      // Only the trigger, or any key of a chord that includes Windows, has its starting down
      // swallowed.
      if (key == trigger || cfg.ShortcutWindows)
      {
        consumed.Add(key);
        keyConsumed = true;
      }
    }
    // Repeats of the trigger are swallowed until its release.
    if (keyDown && suppressRepeats.Contains(key)) keyConsumed = true;
    // Downs while disabled, downs of unrelated keys, and a trigger release with no open cycle are
    // reported so the caller can break a pending double tap.
    bool failed = (keyDown && (!enabled || !triggerInput))
                  || (keyUp && key == trigger && !cycleWasOpen);
    return (start, stop, keyConsumed, failed);
  }
}

// Number keys and the keypad are alternative keys for the same slots 1...4.
internal sealed class TranslationKeyState
{
  private readonly HashSet<uint> down = [], consumed = [];
  public void Synchronize(IEnumerable<uint> pressed)
  {
    var translation = pressed.Where(key => ShortcutService.TranslationTargetSlot(key) > 0).ToHashSet();
    down.IntersectWith(translation);
    consumed.IntersectWith(translation);
    down.UnionWith(translation);
  }
  /// <summary>
  /// Keys outside the slots return (false, 0) untouched. A slot key acts only on its first down,
  /// when eligible and when its slot is within slots: 0x63 gives slot 3 and is ignored while slots
  /// is 2. Once it has acted, its repeats and its release are swallowed with slot 0.
  /// </summary>
  public (bool consume, int slot) Handle(uint key, bool keyDown, bool keyUp, bool eligible, int slots)
  {
    int slot = ShortcutService.TranslationTargetSlot(key);
    if (slot <= 0) return (false, 0);
    bool start = keyDown && down.Add(key);
    if (keyUp)
    {
      down.Remove(key);
      return (consumed.Remove(key), 0);
    }
    if (keyDown && consumed.Contains(key)) return (true, 0);
    if (start && eligible && slot <= slots)
    {
      consumed.Add(key);
      return (true, slot);
    }
    return (false, 0);
  }
  public void Reset() { }
}
