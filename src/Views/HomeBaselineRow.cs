using System.Windows;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>Lays children out on one shared text baseline (a horizontal StackPanel would
/// center them instead). Reads each child's baseline off its own text metrics, so trackers
/// and plain blocks line up together.</summary>
internal sealed class HomeBaselineRow : Panel
{
    private static double Baseline(UIElement child)
    {
        if (child is TrackedText tracked)
            return tracked.BaselineOffset + (child is FrameworkElement f ? f.Margin.Top : 0);
        if (child is TextBlock text)
            return text.FontFamily.Baseline * text.FontSize + text.Margin.Top;
        // Anything else is treated as sitting on its bottom edge.
        return child.DesiredSize.Height;
    }

    protected override Size MeasureOverride(Size available)
    {
        double width = 0, above = 0, below = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            width += child.DesiredSize.Width;
            var baseline = Baseline(child);
            above = Math.Max(above, baseline);
            // Height is the tallest ascent plus the deepest descent, so mixed sizes are not
            // clipped.
            below = Math.Max(below, child.DesiredSize.Height - baseline);
        }
        return new(width, above + below);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double above = 0;
        foreach (UIElement child in InternalChildren) above = Math.Max(above, Baseline(child));
        double x = 0;
        foreach (UIElement child in InternalChildren)
        {
            var size = child.DesiredSize;
            // Each child moves down by the gap between the shared baseline and its own.
            child.Arrange(new(x, above - Baseline(child), size.Width, size.Height));
            x += size.Width;
        }
        return final;
    }
}
