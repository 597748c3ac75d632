/*
 * Remembers one pressed shortcut; Up reports whether it matches the last Down, then clears it.
 */
namespace ValriNor.Platform;

public sealed class ShortcutCheck {
  string? pressed;
  public bool IsDown => pressed != null;
  public void Down(string shortcut) => pressed = shortcut;
  public bool Up(string shortcut) { var value = pressed == shortcut; pressed = null; return value; }
  public void Reset() => pressed = null;
}
