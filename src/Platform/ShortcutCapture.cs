/*
 * Turns a series of key events into a shortcut Settings candidate and reports it once every key
 * has been released. Handle is called for each event: it tracks which keys are held, remembers the
 * latest non-modifier key and rebuilds the candidate on presses. On the final release it validates
 * the candidate, resets all state and returns the outcome. While keys are still held it returns
 * null.
 */
using System.Collections.Generic;
using ValriNor.Core;
using static ValriNor.Platform.Native;

namespace ValriNor.Platform;

sealed class ShortcutCapture {
  readonly HashSet<uint> pressed = new();
  uint? key;
  bool cancel;
  bool multiple;
  Settings? candidate;

  public (Settings? settings, string? error, bool cancelled)? Handle(uint code, bool down, bool up) {
    // A repeated down for a key that is already held is ignored.
    if(down && !pressed.Add(code)) return null;
    if(up) pressed.Remove(code);
    if(down) {
      if(code==VK_ESCAPE) cancel=true;
      else if(code is not (VK_SHIFT or VK_CONTROL or VK_MENU or VK_LWIN or VK_RWIN or VK_LSHIFT or VK_RSHIFT or VK_LCONTROL or VK_RCONTROL or VK_LMENU or VK_RMENU)) {
        // A second non-modifier pressed while the first is still held is flagged and reported as
        // an error on release.
        if(key is uint old && old!=code && pressed.Contains(old)) multiple=true;
        key=code;
      }
      // The candidate is rebuilt only while the main key is held, so releasing it before the
      // modifiers keeps the full chord. With no main key, VK_LWIN is stored as the key.
      if(key is not { } actual || pressed.Contains(actual))
        candidate=new() {
          ShortcutKey=(int)(key ?? VK_LWIN),
          ShortcutControl=pressed.Overlaps(new uint[] { VK_CONTROL, VK_LCONTROL, VK_RCONTROL }),
          ShortcutShift=pressed.Overlaps(new uint[] { VK_SHIFT, VK_LSHIFT, VK_RSHIFT }),
          ShortcutAlt=pressed.Overlaps(new uint[] { VK_MENU, VK_LMENU, VK_RMENU }),
          ShortcutWindows=pressed.Overlaps(new uint[] { VK_LWIN, VK_RWIN })
        };
    }
    if(pressed.Count!=0 || !up || candidate is null) return null;
    var error=multiple ? ProductDesign.Copy("shortcutOneKey") : Validate(candidate, key is null);
    var value=candidate;
    var wasCancelled=cancel;
    // The results are copied into locals first because Reset clears them.
    Reset();
    return (error is null && !wasCancelled ? value : null, error, wasCancelled);
  }

  public void Reset() {
    pressed.Clear();
    key=null;
    candidate=null;
    cancel=multiple=false;
  }

  static string? Validate(Settings cfg, bool modifierOnly) {
    // A shortcut with no main key is accepted only as exactly Ctrl plus Windows.
    if(modifierOnly)
      return cfg.ShortcutControl && cfg.ShortcutWindows && !cfg.ShortcutAlt && !cfg.ShortcutShift
        ? null
        : "Use Ctrl + Windows, or add a letter or function key.";
    var reserved=cfg.ShortcutWindows || cfg.ShortcutKey==0x7B
      || cfg.ShortcutAlt && cfg.ShortcutKey is VK_TAB or 0x73
      || cfg.ShortcutControl && cfg.ShortcutKey==VK_ESCAPE
      || cfg.ShortcutControl && cfg.ShortcutAlt && cfg.ShortcutKey is 0x2E or 0x56;
    if(reserved) return ProductDesign.Copy("shortcutReserved");
    var usable=cfg.ShortcutKey is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A or >= 0x60 and <= 0x87
      or >= 0xBA and <= 0xC0 or >= 0xDB and <= 0xDF or 0xE2 or 0x08 or 0x0D or >= 0x20 and <= 0x28 or >= 0x2D and <= 0x2E;
    if(!usable) return "Choose a letter, number, navigation key or function key.";
    // Without Ctrl or Alt, only keys in the 0x70–0x87 range are accepted.
    if(!cfg.ShortcutControl && !cfg.ShortcutAlt && cfg.ShortcutKey is < 0x70 or > 0x87) return "Hold Ctrl or Alt with this key, or use a function key.";
    return null;
  }
}
