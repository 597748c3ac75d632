/*
 * Positions an overlay window relative to the screen that holds the current foreground window.
 * FollowDestination moves the overlay onto the foreground window's virtual desktop when it is
 * elsewhere, then makes it topmost and centres it horizontally, 24 pixels above the bottom of that
 * screen's working area. KeepVisible pulls an already visible window back inside its own monitor's
 * working area. AvailableSize gives the foreground screen's working area in device-independent
 * units. The desktop-manager COM object is created on first use and shared across calls.
 */
#nullable enable
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace ValriNor.Platform;

internal static class OverlayPlacement {
  const nint HwndTopmost=-1, HwndTop=0;
  const uint SwpNoSize=0x1, SwpNoZOrder=0x4, SwpNoActivate=0x10;

  static IVirtualDesktopManager? desktopManager;

  public static Size AvailableSize(Window window) {
    var area = Forms.Screen.FromHandle(Native.GetForegroundWindow()).WorkingArea;
    var dpi = VisualTreeHelper.GetDpi(window);
    // The area is in physical pixels but the scale comes from the overlay window, so a
    // 2560-pixel-wide area at DpiScaleX 1.25 gives 2048 units.
    return new(area.Width/dpi.DpiScaleX, area.Height/dpi.DpiScaleY);
  }

  public static void FollowDestination(Window window) {
    var handle = new WindowInteropHelper(window).Handle;
    var focus = Native.GetForegroundWindow();
    // Without a handle there is nothing to move, and when the overlay itself has focus there is no
    // other window to follow.
    if(handle==0 || focus==0 || focus==handle) return;
    try {
      desktopManager??=(IVirtualDesktopManager)Activator.CreateInstance(Type.GetTypeFromCLSID(new("AA509086-5CA9-4C25-8F95-589D3C07B48A"), throwOnError: true)!)!;
      // PreserveSig methods return HRESULTs, so every call is checked against 0 and the move
      // happens only when both queries succeeded.
      if(desktopManager.IsWindowOnCurrentVirtualDesktop(handle, out var current)==0 && !current && desktopManager.GetWindowDesktopId(focus, out var id)==0)
        desktopManager.MoveWindowToDesktop(handle, ref id);
    } catch(COMException) {
      // Dropping the cached object makes the next call create a fresh one.
      desktopManager=null;
    }
    var area=Forms.Screen.FromHandle(focus).WorkingArea;
    if(!GetWindowRect(handle, out var rect)) return;
    var width=rect.Right-rect.Left;
    var height=rect.Bottom-rect.Top;
    // Example: working area Left 0, width 1920, window 600 wide gives x = 660. The Math.Max calls
    // keep a window larger than the area pinned to its left or top edge.
    SetWindowPos(handle, HwndTopmost, Math.Max(area.Left, area.Left+(area.Width-width)/2), Math.Max(area.Top, area.Bottom-height-24), 0, 0, SwpNoSize|SwpNoActivate);
  }

  public static void KeepVisible(Window window, bool topmost=true) {
    var handle=new WindowInteropHelper(window).Handle;
    if(handle==0 || !window.IsVisible || !GetWindowRect(handle, out var rect)) return;
    var area=Forms.Screen.FromHandle(handle).WorkingArea;
    // The Math.Max upper bound stops the maximum falling below the minimum, which Math.Clamp
    // rejects, when the window is wider than the area.
    var left=Math.Clamp(rect.Left, area.Left, Math.Max(area.Left, area.Right-(rect.Right-rect.Left)));
    var top=Math.Clamp(rect.Top, area.Top, Math.Max(area.Top, area.Bottom-(rect.Bottom-rect.Top)));
    // When topmost is false, SwpNoZOrder makes SetWindowPos ignore HwndTop, so the window's
    // stacking order is left unchanged.
    if(left!=rect.Left || top!=rect.Top)
      SetWindowPos(handle, topmost ? HwndTopmost : HwndTop, left, top, 0, 0, SwpNoSize|SwpNoActivate|(topmost ? 0 : SwpNoZOrder));
  }

  [ComImport, Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IVirtualDesktopManager {
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int IsWindowOnCurrentVirtualDesktop(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] out bool current);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetWindowDesktopId(IntPtr hwnd, out Guid id);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int MoveWindowToDesktop(IntPtr hwnd, ref Guid id);
  }

  [DllImport("user32.dll")]
  static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);

  [DllImport("user32.dll")]
  static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);

  /// <summary>
  /// Same field order as the Win32 RECT, in physical pixels.
  /// </summary>
  struct Rect { public int Left, Top, Right, Bottom; }
}
