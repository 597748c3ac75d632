using System.Windows;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>A two-child row that stays inline, the right child flush to the right, when both
/// children fit, and otherwise stacks them into two left-aligned lines without either one
/// splitting across lines.</summary>
internal sealed class HomeFitRow : Panel
{
    public double Gap { get; set; } = 12;
    public double StackedGap { get; set; } = 8;

    private bool Fits(double width) =>
        InternalChildren.Count == 2 &&
        InternalChildren[0].DesiredSize.Width + Gap + InternalChildren[1].DesiredSize.Width <= width + 0.5;

    protected override Size MeasureOverride(Size available)
    {
        foreach (UIElement child in InternalChildren)
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Any other child count lays out nothing and takes no space.
        if (InternalChildren.Count != 2) return default;
        var left = InternalChildren[0].DesiredSize;
        var right = InternalChildren[1].DesiredSize;
        if (double.IsInfinity(available.Width) || Fits(available.Width))
            return new(double.IsInfinity(available.Width) ? left.Width + Gap + right.Width : available.Width,
                       Math.Max(left.Height, right.Height));
        // The wider line decides the width, never more than is available.
        return new(Math.Min(available.Width, Math.Max(left.Width, right.Width)),
                   left.Height + StackedGap + right.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (InternalChildren.Count != 2) return final;
        var left = InternalChildren[0];
        var right = InternalChildren[1];
        var leftSize = left.DesiredSize;
        var rightSize = right.DesiredSize;
        if (Fits(final.Width))
        {
            var height = Math.Max(leftSize.Height, rightSize.Height);
            left.Arrange(new(0, (height - leftSize.Height) / 2, leftSize.Width, leftSize.Height));
            // Placed against the right edge of the final width, each child centred on the taller
            // height.
            right.Arrange(new(final.Width - rightSize.Width, (height - rightSize.Height) / 2, rightSize.Width, rightSize.Height));
        }
        else
        {
            left.Arrange(new(0, 0, leftSize.Width, leftSize.Height));
            right.Arrange(new(0, leftSize.Height + StackedGap, rightSize.Width, rightSize.Height));
        }
        return final;
    }
}
