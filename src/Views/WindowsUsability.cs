/*
 * Keeps windows usable at large text sizes and on small screens, and supplies the shortcut choices
 * and microphone error text. Attach fits a window at once, applies the system text scale as a
 * layout transform when the window loads, and fits it again on every resize. Fit clamps the
 * minimum and actual size to the work area, then keeps the window on screen.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ValriNor.Core;

namespace ValriNor.Views;

internal static class WindowsUsability
{
    public static double TextScale
    {
        get
        {
            // Any failure to read the system setting gives 1; otherwise the factor is held to the
            // range 1..2.25.
            try { return Math.Clamp(new Windows.UI.ViewManagement.UISettings().TextScaleFactor, 1, 2.25); }
            catch { return 1; }
        }
    }
    public static void Fit(Window window, Rect? workArea = null)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // The window's own monitor is used only when no area is given and the window already has a
        // handle. Otherwise the given area, or the system work area, is used.
        var useScreen = workArea is null && handle != nint.Zero;
        var area = workArea ?? SystemParameters.WorkArea;
        if (useScreen)
        {
            var bounds = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(window);
            // Screen bounds are in device pixels, and dividing by the DPI scale converts them. At
            // 150%, a width of 1920 becomes 1280. Only the size is kept, and placement is left to
            // OverlayPlacement.
            area = new(0, 0, bounds.Width / dpi.DpiScaleX, bounds.Height / dpi.DpiScaleY);
        }
        // The minimums shrink on small screens: a width of 1280 keeps MinWidth at 720, while 600
        // makes it 600. This way the clamps below never get a minimum above the maximum.
        window.MinWidth = Math.Min(720, area.Width);
        window.MinHeight = Math.Min(560, area.Height);
        window.Width = Math.Clamp(window.Width, window.MinWidth, area.Width);
        window.Height = Math.Clamp(window.Height, window.MinHeight, area.Height);
        if (useScreen) Platform.OverlayPlacement.KeepVisible(window, false);
        else
        {
            // A NaN position means the window hasn't been placed yet, so it is left alone.
            // Math.Max keeps the upper bound at or above the left edge when the window is wider
            // than the area.
            if (!double.IsNaN(window.Left)) window.Left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - window.Width));
            if (!double.IsNaN(window.Top)) window.Top = Math.Clamp(window.Top, area.Top, Math.Max(area.Top, area.Bottom - window.Height));
        }
    }
    public static void Attach(Window window)
    {
        Fit(window);
        window.Loaded += (_, _) => Refresh(window);
        window.SizeChanged += (_, _) => Fit(window);
    }
    public static void Refresh(Window window)
    {
        if (window.Content is FrameworkElement content) content.LayoutTransform = new ScaleTransform(TextScale, TextScale);
        Fit(window);
    }
    /// <summary>
    /// Lists the current label first, then the fixed choices, with duplicates removed so the
    /// current label appears once.
    /// </summary>
    public static string[] Shortcuts(Settings cfg) => new[] { cfg.ShortcutLabel, "Ctrl + Windows", "Ctrl + Space", "Alt + F9" }
        .Distinct().ToArray();
    public static void SetShortcut(Settings cfg, string label)
    {
        // Returning early for the current label means a custom shortcut can be kept even though it
        // isn't in the fixed list.
        if (label == cfg.ShortcutLabel) return;
        if (label is not ("Ctrl + Windows" or "Ctrl + Space" or "Alt + F9"))
            throw new InvalidDataException("Choose one of the listed speaking keys.");
        cfg.ShortcutControl = label.StartsWith("Ctrl", StringComparison.Ordinal);
        // Shift is always cleared, and every flag and the key code come from the label alone.
        cfg.ShortcutShift = false;
        cfg.ShortcutAlt = label.StartsWith("Alt", StringComparison.Ordinal);
        cfg.ShortcutWindows = label == "Ctrl + Windows";
        cfg.ShortcutKey = cfg.ShortcutWindows ? 0x5B : label == "Ctrl + Space" ? 0x20 : 0x78;
    }
    /// <summary>
    /// The font size has a floor of 14, whatever size is passed.
    /// </summary>
    public static TextBlock Text(string text, double size = 16, bool bold = false) => new()
    {
        Text = text, FontSize = Math.Max(14, size), TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 12)
    };
    /// <summary>
    /// Matches either on the exception type or on the HResult value.
    /// </summary>
    public static bool MicrophoneBlocked(Exception ex) => ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);
    public static string MicrophoneError(Exception ex) => MicrophoneBlocked(ex) ? "Windows is blocking the microphone. Turn it on in Windows Settings, then try again."
        : ex is TimeoutException ? "We couldn’t hear this microphone. Check that it is plugged in, then try again."
        : "The microphone is unavailable. Check that it is connected and not being used by another app, then try again.";
}
