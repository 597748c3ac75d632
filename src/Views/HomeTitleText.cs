using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>A page title that keeps its letter-tracking while the width affords every
/// letter, and lets the text wrap only when it must.</summary>
internal sealed class HomeTitleText : ContentControl
{
    private readonly FrameworkElement tracked;
    private readonly TextBlock wrapped;

    public HomeTitleText(string text, Portal.TextStyle style, string token = "ink1",
                         AutomationHeadingLevel heading = AutomationHeadingLevel.None)
    {
        tracked = Portal.Text(text, style, token, false);
        wrapped = Portal.Block(text, style, token, true);
        // Both versions carry the heading level, so switching does not lose it for screen readers.
        AutomationProperties.SetHeadingLevel(tracked, heading);
        AutomationProperties.SetHeadingLevel(wrapped, heading);
        Focusable = false; IsTabStop = false;
        Content = tracked;
        // Rechecked on every resize, since only the actual width shows whether the tracked line
        // fits.
        SizeChanged += (_, _) => Fit();
    }

    private void Fit()
    {
        // Measured unbounded to get its full single-line width, which is compared with the actual
        // width.
        tracked.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        var next = tracked.DesiredSize.Width <= ActualWidth + 0.5 ? tracked : wrapped;
        // Content is reassigned only on a real change, so resizes that keep the same version do
        // not trigger extra layout.
        if (!ReferenceEquals(Content, next)) Content = next;
    }
}
