/*
 * Watches keyboard and mouse input through low-level hooks on a dedicated input thread and turns
 * it into push-to-talk, translation, paste-last, cancel and setup-test events raised on the UI
 * dispatcher. The hook thread owns the press state. A key event goes first through browser-test
 * capture, then through the modifier-only or chord state machine, then translation slots, the
 * shortcut press itself, Escape and paste-last. The chosen shortcut is also registered as a system
 * hotkey from that thread. Work is queued to the UI through Dispatch with a connection version, so
 * Dispose and Reconnect drop events that belong to an old connection.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using ValriNor.Core;
using static ValriNor.Platform.Native;

namespace ValriNor.Platform;

public sealed class ShortcutService : IDisposable
{
  private readonly Dispatcher ui;
  private readonly Func<Settings> settings;
  private readonly Func<bool> recording;
  private readonly Func<bool> dismissible;
  private readonly Func<bool> canPasteLast;
  private readonly Func<int> translationSlots;
  /// <summary>
  /// Kept in fields so the delegates handed to SetWindowsHookEx stay reachable for as long as the
  /// native hooks call them.
  /// </summary>
  private readonly HookProc keyboardProc, mouseProc;
  private Dispatcher? hookDispatcher;
  private Thread? hookThread;
  private nint keyboard;
  private nint mouse;
  /// <summary>
  /// held is true from an accepted start until its stop. pasteHeld marks a paste-last press whose
  /// release still has to be swallowed. stopOnRelease records that the press itself already stopped
  /// a recording, so its release must not stop it again.
  /// </summary>
  private bool held, pasteHeld, recordingAtPress, stopOnRelease, shortcutRegistered;
  private const int RegistrationId = 21593;
  private const int ProbeId = 21594;
  private int setupMode;                    // Stored as int for atomic thread handoff.
  private ShortcutSetupMode setupPressMode; // Mode that owns the current physical key press.
  private uint pressed;
  private uint? lastTap;
  /// <summary>
  /// pendingStops counts stops that are queued but not yet raised. actionVersion is bumped by
  /// clicks, typed keys, resets and disposal. connectionVersion is bumped by Dispose, and
  /// hookConnectionVersion is the value the running hook thread was started with.
  /// </summary>
  private int pendingStops, actionVersion, connectionVersion, hookConnectionVersion;
  private Action<uint, bool, bool>? captureKeys;
  private Action<bool>? captureNavigation;
  private nint captureWindow;
  public volatile bool CaptureKeyboard;
  private readonly TranslationKeyState translationKeys = new();
  private readonly ShortcutChordState chordKeys = new();
  private readonly ModifierShortcut modifierKeys = new();
  private readonly ShortcutCheck setupCheck = new();
  /// <summary>
  /// Keys whose down went to the capture callback. Their releases are always swallowed, and so are
  /// their other events once capture ends or stops wanting keys, so the foreground window never
  /// sees a lone release.
  /// </summary>
  private readonly HashSet<uint> captureOwned = new();
  public bool IsConnected => keyboard != 0 && mouse != 0 && shortcutRegistered;
  public bool IsHeld => Volatile.Read(ref held);
  public ShortcutSetupMode SetupMode
  {
    get => (ShortcutSetupMode)Volatile.Read(ref setupMode);
    set
    {
      // Reset re-registers the shortcut on the hook thread and drops any press that was in
      // progress under the old mode.
      Volatile.Write(ref setupMode, (int)value);
      Reset();
    }
  }
  public bool ChoosingShortcut => Volatile.Read(ref captureKeys) is not null;
  public void BeginCapture(nint window, Action<uint, bool, bool> receive,
                           Action<bool> navigate)
  {
    ui.VerifyAccess();
    Volatile.Write(ref captureWindow, window);
    captureNavigation = navigate;
    // captureKeys is written last because the hook treats a non-null value as capture being on, so
    // the window and navigation must already be in place.
    Volatile.Write(ref captureKeys, receive);
    Reset();
  }
  public void EndCapture(Action<uint, bool, bool> receive)
  {
    ui.VerifyAccess();
    // Only the receiver that began the current capture can end it. A call with an older receiver
    // is ignored.
    if (Volatile.Read(ref captureKeys) != receive) return;
    CaptureKeyboard = false;
    Volatile.Write(ref captureKeys, null);
    captureNavigation = null;
    Volatile.Write(ref captureWindow, 0);
    Reset();
  }
  public bool ShortcutAvailable(Settings choice)
  {
    ui.VerifyAccess();
    choice.Validate();
    // The assignment that is already registered is available to itself.
    if (choice.SameShortcutAs(settings()) && Volatile.Read(ref shortcutRegistered))
      return true;
    // A modifier-only assignment cannot be registered; the low-level hook watches it instead.
    if (choice.ShortcutWindows && choice.ShortcutKey is VK_LWIN or VK_RWIN)
      return true;
    // 0x4000 is MOD_NOREPEAT, and the other bits follow the modifier flags named in
    // RegisterShortcut. The probe registers under its own id and unregisters at once, so the live
    // registration is untouched. A failure means the combination is taken.
    uint modifiers = 0x4000;
    if (choice.ShortcutControl) modifiers |= 0x0002;
    if (choice.ShortcutShift) modifiers |= 0x0004;
    if (choice.ShortcutAlt) modifiers |= 0x0001;
    if (choice.ShortcutWindows) modifiers |= 0x0008;
    if (!RegisterHotKey(0, ProbeId, modifiers, (uint)choice.ShortcutKey)) return false;
    UnregisterHotKey(0, ProbeId);
    return true;
  }
  public int ActionVersion => Volatile.Read(ref actionVersion);
  public event Action<bool>? Start;
  public event Action? Stop, Cancel, CancelGesture, PasteLast, GestureChecked;
  public event Action<bool>? SetupKeyChanged;
  public event Action<int>? SwitchTranslation;
  public event Action<uint>? TextKeyPressed;
  public event Action<string>? Error;
  // The boolean says whether a release or stop was still owed when the connection was dropped.
  public event Action<bool>? Interrupted;
  public ShortcutService(Func<Settings> settings, Func<bool> recording,
                         Func<bool> dismissible,
                         Func<bool>? canPasteLast = null,
                         Func<int>? translationSlots = null)
  {
    this.settings = settings;
    this.recording = recording;
    this.dismissible = dismissible;
    this.canPasteLast = canPasteLast ?? (() => false);
    this.translationSlots = translationSlots ?? (() => 0);
    ui = Dispatcher.CurrentDispatcher;
    keyboardProc = OnKeyboard;
    mouseProc = OnMouse;
  }
  public void Connect()
  {
    // A second call does nothing. hookDispatcher is assigned on the new thread, and started.Wait
    // keeps Connect from returning before that assignment and the hook setup have happened.
    if (hookDispatcher != null) return;
    int version = Volatile.Read(ref connectionVersion);
    using var started = new ManualResetEventSlim();
    var thread = new Thread(() =>
    {
      hookConnectionVersion = version;
      hookDispatcher = Dispatcher.CurrentDispatcher;
      // Both low-level hooks must live on this thread's dispatcher queue, which is
      // deliberately independent from WPF's UI dispatcher.
#pragma warning disable CA1416
      keyboard = SetWindowsHookEx(WH_KEYBOARD_LL, keyboardProc, GetModuleHandle(null), 0);
      mouse = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, GetModuleHandle(null), 0);
#pragma warning restore CA1416
      // A hotkey registered with no window belongs to the thread that registered it, so
      // registration happens here, and Reset later re-registers on this same thread.
      RegisterShortcut();
      // A half-made connection is undone, which leaves IsConnected false.
      if (keyboard == 0 || mouse == 0)
      {
        UnregisterHotKey(0, RegistrationId);
        shortcutRegistered = false;
        if (keyboard != 0) UnhookWindowsHookEx(keyboard);
        if (mouse != 0) UnhookWindowsHookEx(mouse);
        keyboard = mouse = 0;
      }
      started.Set();
      if (keyboard == 0 || mouse == 0)
      {
        Dispatch(() => Error?.Invoke(SetupMode != ShortcutSetupMode.None
          ? "Typer couldn’t connect to the keys. Try connecting them again below."
          : "Typer couldn’t connect to the keys. Open Help to check them."));
      }
      // Pumps messages for the hooks until Dispose shuts the dispatcher down. After that, the
      // hotkey and the hooks are released on the thread that created them.
      Dispatcher.Run();
      UnregisterHotKey(0, RegistrationId);
      shortcutRegistered = false;
      if (keyboard != 0) UnhookWindowsHookEx(keyboard);
      if (mouse != 0) UnhookWindowsHookEx(mouse);
      keyboard = mouse = 0;
    })
    { IsBackground = true, Name = "Typer input" };
    hookThread = thread;
    thread.SetApartmentState(ApartmentState.MTA);
    thread.Start();
    started.Wait();
  }
  private void Dispatch(Action action)
  {
    // A disposed service may still have queued hook work, but its stale version must
    // not run on the UI dispatcher.
    int version = hookConnectionVersion;
    ui.BeginInvoke(() =>
    {
      if (version == Volatile.Read(ref connectionVersion)) action();
    });
  }
  // Count shortcut stops as soon as the hook sees them. They are decremented when the
  // UI event is executed, or cleared when the service is disposed.
  private void DispatchStop()
  {
    Interlocked.Increment(ref pendingStops);
    Dispatch(() =>
    {
      Interlocked.Decrement(ref pendingStops);
      Stop?.Invoke();
    });
  }
  // Must be called from the UI thread.
  public void Reconnect()
  {
    ui.VerifyAccess();
    // && binds tighter than ||. A release is owed when a normal, non-setup press is held, or when
    // a stop was queued but has not yet been raised.
    bool deliverRelease = IsHeld && setupPressMode == ShortcutSetupMode.None
                          || Volatile.Read(ref pendingStops) > 0;
    // Treat a dead connection exactly as a disabled one: clear the shared press state and
    // every event already queued for the old connection, so a key released while offline
    // cannot start recording or continue stale setup-test timing.
    Dispose();
    Interrupted?.Invoke(deliverRelease);
    SetupKeyChanged?.Invoke(false);
    Connect();
  }
  private nint OnMouse(int code, nint message, nint data)
  {
    // Any ordinary click starts a fresh small gesture.
    if (code >= 0 && message is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN or WM_XBUTTONDOWN)
    {
      // Clearing lastTap and the setup check means a double tap or a setup test cannot span a
      // click.
      Interlocked.Increment(ref actionVersion);
      lastTap = null;
      setupCheck.Reset();
    }
    return CallNextHookEx(mouse, code, message, data);
  }
  private nint OnKeyboard(int code, nint message, nint data)
  {
    if (code < 0) return CallNextHookEx(keyboard, code, message, data);
    var key = Marshal.PtrToStructure<KEYDATA>(data);
    // Input carrying InputMarker or the injected flag passes on untouched, so the replays sent
    // below are not handled a second time.
    if (key.Extra == InputMarker || (key.Flags & KeyInjectedFlag) != 0)
      return CallNextHookEx(keyboard, code, message, data);
    bool down = message is WM_KEYDOWN or WM_SYSKEYDOWN;
    bool up = message is WM_KEYUP or WM_SYSKEYUP;
    var capture = Volatile.Read(ref captureKeys);
    bool captureActive = Volatile.Read(ref captureWindow) != 0
                         && GetForegroundWindow() == Volatile.Read(ref captureWindow);
    bool wantKeys = CaptureKeyboard && captureActive;
    // Finish explicitly owned keys without consulting the current modifier state.
    if (captureOwned.Contains(key.Key) && (up || capture is null || !wantKeys))
    {
      if (up) captureOwned.Remove(key.Key);
      if (capture is not null && wantKeys)
        Dispatch(() =>
        {
          if (Volatile.Read(ref captureKeys) == capture && CaptureKeyboard)
            capture(key.Key, down, up);
        });
      return 1;
    }
    // The browser test window owns navigation while active, but out-of-window presses still
    // pass through so the setup panel and other Typer windows remain reachable.
    if (capture is not null)
    {
      // Tab navigates only while the capture window is in the foreground and no Control, Alt or
      // Windows key is held or owned. Shift makes it move backwards. Tab becomes owned on its
      // down, so its release is handled by the owned-key branch above.
      if (key.Key == VK_TAB && !captureOwned.Overlaps([VK_CONTROL, VK_LCONTROL, VK_RCONTROL,
                         VK_MENU, VK_LMENU, VK_RMENU, VK_LWIN, VK_RWIN])
          && captureActive && !Down(VK_CONTROL)
          && !Down(VK_MENU) && !Down(VK_LWIN) && !Down(VK_RWIN))
      {
        if (down)
        {
          bool backwards = captureOwned.Overlaps([VK_SHIFT, VK_LSHIFT, VK_RSHIFT])
                           || Down(VK_SHIFT);
          captureOwned.Add(key.Key);
          Dispatch(() =>
          {
            if (Volatile.Read(ref captureKeys) == capture
                && GetForegroundWindow() == Volatile.Read(ref captureWindow))
              captureNavigation?.Invoke(backwards);
          });
        }
        return 1;
      }
      // Releases of unowned keys, and downs of keys that Down already reports as held, pass
      // through, so a key pressed before capture began is not cut off mid-press.
      if (!wantKeys || up
          || (down && !captureOwned.Contains(key.Key) && Down((int)key.Key)))
        return CallNextHookEx(keyboard, code, message, data);
      if (down) captureOwned.Add(key.Key);
      Dispatch(() =>
      {
        if (Volatile.Read(ref captureKeys) == capture && CaptureKeyboard)
          capture(key.Key, down, up);
      });
      return 1;
    }
    var cfg = settings();
    // A Windows key as the trigger, with ShortcutWindows set, is the modifier-only shortcut.
    // modifierKeys drives it instead of chordKeys.
    bool modifierOnly = cfg.ShortcutWindows && cfg.ShortcutKey is VK_LWIN or VK_RWIN;
    if (modifierOnly && held)
    {
      (bool translation, int heldSlot) = translationKeys.Handle(
        key.Key, down, up, true, translationSlots());
      if (translation)
      {
        if (heldSlot > 0) Dispatch(() => SwitchTranslation?.Invoke(heldSlot));
        return 1;
      }
    }
    var (start, stop, consume, failed) = modifierOnly
      ? modifierKeys.Handle(key.Key, down, up)
      : chordKeys.Handle(key.Key, down, up, cfg, shortcutRegistered);
    if (modifierOnly)
    {
      if (modifierKeys.ReplayWindows != 0)
      {
        // Replay the withheld Windows key together with the current key so both
        // arrive in order.
        var replay = new Native.INPUT[2];
        replay[0].Type = Native.InputKeyboard;
        replay[0].Data.Keyboard.Key = (ushort)modifierKeys.ReplayWindows;
        replay[0].Data.Keyboard.Flags = Native.KeyeventfExtended;
        replay[0].Data.Keyboard.Extra = Native.InputMarker;
        replay[1].Type = Native.InputKeyboard;
        replay[1].Data.Keyboard.Key = (ushort)key.Key;
        replay[1].Data.Keyboard.Scan = (ushort)key.Scan;
        replay[1].Data.Keyboard.Flags = key.Flags & Native.KeyeventfExtended;
        replay[1].Data.Keyboard.Extra = Native.InputMarker;
        // Both replays carry InputMarker, so the hook skips them when they come back. consume is
        // forced true only when both were injected.
        if (Native.SendInput(2, replay, Marshal.SizeOf<Native.INPUT>()) == 2)
          consume = true;
      }
      if (modifierKeys.MaskStart)
      {
        SendModifier(0xE8, false);
        SendModifier(0xE8, true);
      }
      if (modifierKeys.Cancelled)
      {
        // A cancelled modifier-only press ends without a stop. The UI is told the setup key is up
        // and the gesture is cancelled.
        held = false;
        lastTap = null;
        setupCheck.Reset();
        Dispatch(() =>
        {
          SetupKeyChanged?.Invoke(false);
          CancelGesture?.Invoke();
        });
      }
    }
    bool matched = modifierOnly ? held : chordKeys.ModifiersMatch(cfg);
    bool hotKey = start || stop || consume;
    bool plain = modifierOnly
      ? !Down(VK_CONTROL) && !Down(VK_LWIN) && !Down(VK_RWIN) : chordKeys.Plain;
    // Slot keys act only when the event took no part in the shortcut and either no modifier is
    // held or the shortcut is held with matching modifiers. In the modifier-only case, only
    // Control and Windows are checked.
    var (translationKey, slot) = translationKeys.Handle(key.Key, down, up,
      !hotKey && (plain || (held && matched)), translationSlots());
    if (translationKey)
    {
      if (slot > 0) Dispatch(() => SwitchTranslation?.Invoke(slot));
      return 1;
    }
    if (hotKey)
    {
      // A modifier-only shortcut can produce both press and success. Keep whichever
      // test mode owns the physical press so a click at the same moment cannot change
      // mid-event; report that press only after its release.
      if (start && !held)
      {
        setupPressMode = SetupMode;
        if (setupPressMode != ShortcutSetupMode.None)
        {
          held = true;
          setupCheck.Down(cfg.ShortcutLabel);
          Dispatch(() => SetupKeyChanged?.Invoke(true));
          return consume ? 1 : CallNextHookEx(keyboard, code, message, data);
        }
        held = true;
        pressed = key.Time;
        recordingAtPress = recording();
        // Example: a tap at 1000 ms followed by a press at 1250 ms is 250 ms apart, within 350, so
        // Start(true) asks for translation even while a recording is running.
        bool translate = !cfg.HoldToTalkOnly && cfg.DoubleTapTranslates
                         && SecondTap(lastTap, pressed);
        // A plain press during recording stops it at once, and stopOnRelease keeps the release
        // from stopping it a second time.
        stopOnRelease = recordingAtPress && !translate;
        if (recordingAtPress && !translate)
        {
          lastTap = null;
          DispatchStop();
        }
        else
        {
          lastTap = pressed;
          Dispatch(() => Start?.Invoke(translate));
        }
      }
      if (stop && held)
      {
        if (setupPressMode != ShortcutSetupMode.None)
        {
          held = false;
          // A setup test counts only when the press began and ended in Check mode and setupCheck
          // accepts the release. The mode is checked again when the event runs on the UI thread.
          bool validTest = setupPressMode == ShortcutSetupMode.Check
                           && SetupMode == ShortcutSetupMode.Check
                           && setupCheck.Up(cfg.ShortcutLabel);
          setupCheck.Reset();
          Dispatch(() =>
          {
            SetupKeyChanged?.Invoke(false);
            if (validTest && SetupMode == ShortcutSetupMode.Check) GestureChecked?.Invoke();
          });
          return consume ? 1 : CallNextHookEx(keyboard, code, message, data);
        }
        held = false;
        Dispatch(() => GestureChecked?.Invoke());
        // Example: a press at 1000 ms released at 1600 ms is held 600 ms and stops. A release at
        // 1200 ms is held only 200 ms, so recording continues.
        if (!stopOnRelease)
        {
          // Hold-to-talk stops on release; a short tap keeps recording until the next press.
          if (cfg.HoldToTalkOnly || HeldToTalk(pressed, key.Time))
            DispatchStop();
        }
      }
      if (consume) return 1;
    }
    // Escape is swallowed on both down and up while dismissible, but Cancel fires only on the
    // down.
    if (key.Key == VK_ESCAPE && dismissible())
    {
      if (down) Dispatch(() => Cancel?.Invoke());
      return 1;
    }
    // Swallows the release of a paste-last press even when its modifiers were let go first.
    if (key.Key == 0x56 && up && pasteHeld)
    {
      pasteHeld = false;
      return 1;
    }
    // Paste-last needs Control and Alt, without Shift or right Alt, in a foreground app that
    // allows it. pasteHeld keeps auto-repeat from raising PasteLast more than once per press.
    if (key.Key == 0x56 && cfg.PasteLastEnabled && canPasteLast()
      && AllowsPasteLastInForeground()
      && Down(VK_CONTROL) && Down(VK_MENU) && !Down(VK_SHIFT)
      && !Down(VK_RMENU))
    {
      if (down && !pasteHeld)
      {
        pasteHeld = true;
        Dispatch(() => PasteLast?.Invoke());
      }
      return 1;
    }
    bool modifierKey = key.Key is VK_MENU or VK_SHIFT or VK_CONTROL 
                       or VK_LMENU or VK_RMENU or VK_LSHIFT or VK_RSHIFT or VK_LCONTROL
                       or VK_RCONTROL or VK_LWIN or VK_RWIN;
    bool activationInput = key.Key == VK_TAB && Down(VK_MENU);
    // Failed shortcut input clears the remembered tap, so a double tap must consist of two clean
    // presses.
    if (failed) lastTap = null;
    if (down && !modifierKey && !activationInput)
    {
      Interlocked.Increment(ref actionVersion);
      // The foreground process id is read on the hook thread at key time, not later when the event
      // runs.
      GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
      Dispatch(() => TextKeyPressed?.Invoke(pid));
    }
    // Any other key press cancels a pending setup test without hiding the key.
    if (down && !modifierKey) setupCheck.Reset();
    return CallNextHookEx(keyboard, code, message, data);
  }
  public static int TranslationTargetSlot(uint virtualKey) => virtualKey switch
  {
    >= 0x31 and <= 0x34 => (int)virtualKey - 0x30,
    >= 0x61 and <= 0x64 => (int)virtualKey - 0x60,
    _ => 0
  };
  /// <summary>
  /// Compared case-insensitively against a fixed list of process names, and names on the list are
  /// refused.
  /// </summary>
  public static bool AllowsPasteLast(string app) =>
    app.ToLowerInvariant() is not ("winword" or "excel" or "powerpnt");
  /// <summary>
  /// Event times are unsigned milliseconds, so the subtraction survives counter wrap. An equal or
  /// earlier current time gives 0 or a huge delta and is rejected. For example, 1000 then 1300
  /// gives 300 and counts as a second tap, while 1000 then 1400 gives 400 and does not.
  /// </summary>
  public static bool SecondTap(uint? previous, uint current)
  {
    if (!previous.HasValue) return false;
    uint delta = current - previous.Value;
    return delta > 0 && delta <= 350;
  }
  /// <summary>
  /// A delta of 0x80000000 or more means the end came before the start after unsigned wrap, as with
  /// a start of 1000 and an end of 900. Such a release never counts as held.
  /// </summary>
  public static bool HeldToTalk(uint start, uint end)
  {
    uint delta = end - start;
    return delta >= 350 && delta < 0x80000000;
  }
  /// <summary>
  /// The process may exit or be inaccessible between the id lookup and reading its name. Those
  /// failures refuse paste-last.
  /// </summary>
  static bool AllowsPasteLastInForeground()
  {
    GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
    try { using var process = Process.GetProcessById((int)pid); return AllowsPasteLast(process.ProcessName); }
    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
  }
  static void SendModifier(ushort key, bool up)
  {
    var input = new Native.INPUT { Type = Native.InputKeyboard };
    input.Data.Keyboard.Key = key;
    input.Data.Keyboard.Flags = up ? Native.KeyeventfKeyup : 0;
    input.Data.Keyboard.Extra = Native.InputMarker;
    Native.SendInput(1, [input], Marshal.SizeOf<Native.INPUT>());
  }
  private void RegisterShortcut()
  {
    UnregisterHotKey(0, RegistrationId);
    var cfg = settings();
    var prekeys = new List<uint>();
    // Snapshots the keys held right now. Generic Shift, Control and Alt are skipped so only left
    // and right codes enter the state, and a trigger already down cannot start until it is pressed
    // again.
    for (uint k = 8; k <= 254; k++)
      if (k is not (VK_SHIFT or VK_CONTROL or VK_MENU) && Down((int)k)) prekeys.Add(k);
    chordKeys.Synchronize(prekeys, (uint)cfg.ShortcutKey);
    modifierKeys.Reset();
    translationKeys.Synchronize(prekeys);
    uint modifiers = 0x4000;
    if (cfg.ShortcutControl) modifiers |= 0x0002; // MOD_CONTROL
    if (cfg.ShortcutShift) modifiers |= 0x0004;   // MOD_SHIFT
    if (cfg.ShortcutAlt) modifiers |= 0x0001;     // MOD_ALT
    // Windows legacy hotkeys cannot register left/right Windows as the trigger;
    // the low-level hook still observes their legitimate win+win gesture.
    shortcutRegistered = cfg.ShortcutWindows && cfg.ShortcutKey is VK_LWIN or VK_RWIN
      || RegisterHotKey(0, RegistrationId, modifiers | (cfg.ShortcutWindows ? 0x0008u : 0), (uint)cfg.ShortcutKey);
    if (!shortcutRegistered)
      Dispatch(() => Error?.Invoke("These keys are already in use. Choose different speaking keys."));
  }
  public void Reset()
  {
    // Bumped at once on the caller's thread. The rest runs on the hook thread, which owns the
    // press state and the hotkey, and nothing more happens while disconnected.
    Interlocked.Increment(ref actionVersion);
    if (hookDispatcher is null) return;
    hookDispatcher.BeginInvoke(() =>
    {
      held = pasteHeld = false;
      lastTap = null;
      translationKeys.Reset();
      setupCheck.Reset();
      Dispatch(() => SetupKeyChanged?.Invoke(false));
      // Re-registering also resynchronizes the key states, so a change of settings or mode takes
      // effect here.
      RegisterShortcut();
    });
  }
  public void Dispose()
  {
    // Bumped first, so anything already queued through Dispatch is dropped when it reaches the UI
    // thread.
    Interlocked.Increment(ref connectionVersion);
    Interlocked.Increment(ref actionVersion);
    hookDispatcher?.BeginInvokeShutdown(DispatcherPriority.Send);
    // Never wait for the hook thread when this is called on that thread.
    if (hookThread is not null && Thread.CurrentThread != hookThread) hookThread.Join();
    hookDispatcher = null;
    hookThread = null;
    // pendingStops is zeroed because the stops it counted were queued under the old version and
    // will now be dropped.
    held = pasteHeld = recordingAtPress = stopOnRelease = false;
    lastTap = null;
    Interlocked.Exchange(ref pendingStops, 0);
    setupCheck.Reset();
  }
}
