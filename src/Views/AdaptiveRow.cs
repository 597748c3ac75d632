using System.Windows;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>
/// Lays a label + trailing button across a form row without depending on the
/// viewport: SIDE BY SIDE when there's room, STACKED INSIDE THE ROW when not.
/// This replaces the whole family of "@300% it worked at 100%" failures —
/// fixed widths, window-width triggers, font-dependent thresholds.
///
/// - Width-only propagation, so no cycle with the window.
/// - Infinite width (a measure that hasn't pinned the row yet) → side by side.
/// - Tolerance: entering stacked mode never reflows a pixel for nothing.
/// </summary>
public sealed class AdaptiveRow : Panel
{
    public double Gap { get; set; } = 24;
    public double StackedGap { get; set; } = 10;

    /// <summary>
    /// The leading (label) part must keep at least this much room before going
    /// stacked — below it the row is degenerate either way.
    /// Nothing like MaxWidth: AT THIS zoom there's lots of unused space to the
    /// right of the button; the window floor can't reach that far because the
    /// 800px form column IS the window's width — the only fix is going stacked.
    /// </summary>
    public double MinimumLeadingWidth { get; set; } = 120;

    /// <summary>
    /// The 0.5 slack keeps a row whose width rounds to exactly the threshold side by side instead
    /// of flipping to stacked.
    /// </summary>
    private bool SideBySide(double width) =>
        width - Gap - _trailIdeal.Width >= MinimumLeadingWidth - 0.5;

    /// <summary>
    /// Written by MeasureOverride and reused by ArrangeOverride, so arrange decides the mode from
    /// the same trailing size that measure used.
    /// </summary>
    private Size _trailIdeal;

    protected override Size MeasureOverride(Size available)
    {
        if (InternalChildren.Count != 2)
        {
            foreach (UIElement child in InternalChildren) child.Measure(available);
            return default;
        }
        var lead = InternalChildren[0]; var trail = InternalChildren[1];
        // The trailing button is measured unconstrained first; its natural size decides the mode,
        // so it never wraps to fit the leftover width.
        trail.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _trailIdeal = trail.DesiredSize;

        var width = available.Width;
        // With infinite width the row reports the lead's natural width (at least MinimumLeadingWidth)
        // plus gap plus button, which always passes SideBySide when that sum is finite.
        if (double.IsInfinity(width))
        {
            lead.Measure(available);
            width = System.Math.Max(lead.DesiredSize.Width, MinimumLeadingWidth) + Gap + _trailIdeal.Width;
        }

        if (SideBySide(width))
        {
            // Clamped at zero because a wide button can leave negative room for the label.
            lead.Measure(new Size(System.Math.Max(0, width - Gap - _trailIdeal.Width),
                                  double.PositiveInfinity));
            return new Size(width,
                System.Math.Max(lead.DesiredSize.Height, _trailIdeal.Height));
        }
        // Stacked: both parts get the full row width, each on its own line.
        lead.Measure(new Size(width, double.PositiveInfinity));
        trail.Measure(new Size(width, double.PositiveInfinity));
        return new Size(width, lead.DesiredSize.Height + StackedGap + trail.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (InternalChildren.Count != 2)
        {
            foreach (UIElement child in InternalChildren) child.Arrange(new Rect(final));
            return final;
        }
        var lead = InternalChildren[0]; var trail = InternalChildren[1];
        var width = final.Width;

        if (SideBySide(width))
        {
            var leadWidth = System.Math.Max(0, width - Gap - _trailIdeal.Width);
            var height = final.Height;
            // Both children are centred vertically in whatever height the parent gives.
            lead.Arrange(new Rect(0, (height - lead.DesiredSize.Height) / 2,
                                  leadWidth, lead.DesiredSize.Height));
            trail.Arrange(new Rect(width - _trailIdeal.Width,
                                   (height - _trailIdeal.Height) / 2,
                                   _trailIdeal.Width, _trailIdeal.Height));
        }
        else
        {
            lead.Arrange(new Rect(0, 0, width, lead.DesiredSize.Height));
            // The button keeps its own width but never exceeds the row, and sits StackedGap below
            // the label.
            trail.Arrange(new Rect(0, lead.DesiredSize.Height + StackedGap,
                                   System.Math.Min(trail.DesiredSize.Width, width),
                                   trail.DesiredSize.Height));
        }
        return final;
    }
}
