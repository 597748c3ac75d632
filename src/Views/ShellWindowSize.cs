using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace ValriNor.Views;

/// <summary>A fraction of the screen instead of fixed device units:
/// 1040 × 720 requires more working area than small screens offer.
/// The size never drops below 720 × 560 unless the work area itself is smaller.</summary>
static class ShellWindowSize
{
    public const double Width = 1040, Height = 720, MinimumWidth = 720, MinimumHeight = 560;
    public const double WidthShare = 0.71, HeightShare = 0.75;

    /// <summary>
    /// e.g. a 1280 × 800 work area gives 908.8 × 600; a 1920 × 1080 one caps at 1040 × 720; a
    /// 700-wide one gives 700, since the work area bounds the minimum.
    /// </summary>
    public static Size Default(Size workArea) => new(
        Math.Min(Math.Max(MinimumWidth, Math.Min(Width, workArea.Width * WidthShare)), workArea.Width),
        Math.Min(Math.Max(MinimumHeight, Math.Min(Height, workArea.Height * HeightShare)), workArea.Height));

    /// <summary>Work area of the monitor the pointer is on, in WPF units.</summary>
    public static Rect WorkArea(Window window)
    {
        // The pointer's monitor, as that is where the window is expected to open.
        System.Drawing.Rectangle area = Screen.FromPoint(Control.MousePosition).WorkingArea;
        DpiScale dpi = VisualTreeHelper.GetDpi(window);
        // Screen gives device pixels; dividing by the window's DPI scale converts, e.g. 2560
        // pixels at 200 % is 1280 units.
        return new(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY, area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
    }
}
