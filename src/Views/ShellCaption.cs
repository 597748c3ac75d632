/*
 * Colours a window's caption bar from the palette's "bg" and "ink1" brushes, and supplies a
 * caption status dot that can pulse. Apply needs the window to already have a native handle; it
 * picks dark or light caption mode from the backdrop's luminance, then sets the caption and text
 * colours. If the palette is missing or high contrast is on, it writes the default colour value to
 * both instead. ShellStatusDot keeps its current token and pulse state so that repeated Set calls
 * change only what differs.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>Colours the window's caption bar to match its surface.</summary>
static class ShellCaption
{
    const int DarkMode = 20, CaptionColor = 35, TextColor = 36;
    const uint DefaultColor = 0xFFFFFFFF;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref uint value, int size);

    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // With no handle yet, nothing is applied, so this must be called once the window's source
        // exists.
        if (handle == IntPtr.Zero) return;
        try
        {
            if (!SystemParameters.HighContrast
                && window.TryFindResource(Portal.Key("bg")) is SolidColorBrush surface
                && window.TryFindResource(Portal.Key("ink1")) is SolidColorBrush ink)
            {
                var backdrop = surface.Color;
                // Alpha is forced opaque so the caption colour and the blend below use a solid
                // base.
                backdrop.A = 255;
                // Luminance uses Rec. 709 weights; below 128 selects dark mode. For example, a
                // backdrop of (30,30,30) gives 30, so dark = 1, and white gives 255, so dark = 0.
                var dark = (uint)(backdrop.R * 0.2126 + backdrop.G * 0.7152 + backdrop.B * 0.0722 < 128 ? 1 : 0);
                DwmSetWindowAttribute(handle, DarkMode, ref dark, sizeof(uint));
                var captionColor = ColorRef(backdrop);
                // The caption text takes no alpha, so ink is blended onto the backdrop first. For
                // example, white ink at alpha 128 over black gives 128 in each channel.
                var textColor = ColorRef(Over(ink.Color, backdrop));
                DwmSetWindowAttribute(handle, CaptionColor, ref captionColor, sizeof(uint));
                DwmSetWindowAttribute(handle, TextColor, ref textColor, sizeof(uint));
                // Returning here keeps the default-colour reset below from overwriting the palette
                // colours.
                return;
            }
            // Default caption colours under high contrast or a missing palette,
            // which the system supplies.
            var system = DefaultColor;
            DwmSetWindowAttribute(handle, CaptionColor, ref system, sizeof(uint));
            system = DefaultColor;
            DwmSetWindowAttribute(handle, TextColor, ref system, sizeof(uint));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// <summary>
    /// Packs red into the low byte, then green, then blue, with the top byte zero. For example,
    /// (0x12,0x34,0x56) becomes 0x00563412.
    /// </summary>
    static uint ColorRef(Color c) => (uint)(c.R | c.G << 8 | c.B << 16);

    static Color Over(Color top, Color under)
    {
        var a = top.A / 255.0;
        // Source-over blend of one channel, weighted by the top colour's alpha.
        byte Mix(byte t, byte u) => (byte)Math.Round(t * a + u * (1 - a));
        return Color.FromRgb(Mix(top.R, under.R), Mix(top.G, under.G), Mix(top.B, under.B));
    }
}

/// <summary>A caption light coloured by a palette token. When asked to
/// pulse, its halo grows and fades in a steady breath.</summary>
sealed class ShellStatusDot : Grid
{
    readonly Ellipse dot;
    readonly Ellipse halo;
    readonly ScaleTransform scale;
    /// <summary>
    /// The last applied token. Resources are re-referenced only when it changes, and the empty
    /// start value lets the first real token apply.
    /// </summary>
    string token;
    bool pulsing;

    public ShellStatusDot()
    {
        dot = new Ellipse { Width = 7, Height = 7, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        halo = new Ellipse { Width = 13, Height = 13, Opacity = 0.18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new System.Windows.Point(0.5, 0.5) };
        scale = new ScaleTransform(1, 1);
        token = "";
        halo.RenderTransform = scale;
        Width = 13; Height = 13; IsHitTestVisible = false;
        Children.Add(halo); Children.Add(dot);
        AutomationProperties.SetName(this, "");
    }

    public void Set(string colorToken, bool pulse)
    {
        if (colorToken != token)
        {
            token = colorToken;
            dot.SetResourceReference(Shape.FillProperty, Portal.Key(token));
            halo.SetResourceReference(Shape.FillProperty, Portal.Key(token));
        }
        // Reduced motion turns a pulse request into a stop. A later change to that setting shows
        // only on the next Set.
        pulse &= !Chrome.ReduceMotion;
        // An unchanged state returns early, so running animations are not restarted on every call.
        if (pulse == pulsing) return;
        pulsing = pulse;
        if (!pulse)
        {
            // Passing null removes the animation, so the local values 0.18 and 1 show again.
            halo.BeginAnimation(OpacityProperty, null);
            halo.Opacity = 0.18;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = scale.ScaleY = 1;
            return;
        }
        var period = TimeSpan.FromSeconds(Portal.Timing.StatusPulse);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var grow = new System.Windows.Media.Animation.DoubleAnimation(1, 1.5, period) { EasingFunction = ease, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0.18, 0, period) { EasingFunction = ease, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
        // One animation drives both axes, so the halo grows evenly from 1 to 1.5 while fading from
        // 0.18 to 0, then restarts.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        halo.BeginAnimation(OpacityProperty, fade);
    }
}
